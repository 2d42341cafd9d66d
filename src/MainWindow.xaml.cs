/*
 * Lists the Steam accounts saved in loginusers.vdf and switches the client to one of them.
 * VdfConfig parses that file once and caches the parse. Load_accounts turns nodes that remember
 * their password into AccountData items, appends a new-account placeholder and picks an initial
 * selection. Button_Start rewrites the whole file with the chosen account flagged for automatic
 * login, updates the registry, kills any running client and relaunches it with the leftover
 * arguments before exiting. The selection handlers stop the placeholder from being chosen by
 * keyboard and send a mouse pick of it to Button_NewAccount.
 */
using Gameloop.Vdf;
using Gameloop.Vdf.JsonConverter;
using Gameloop.Vdf.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AdonisUI.Controls;
using MessageBox = AdonisUI.Controls.MessageBox;
using MessageBoxButton = AdonisUI.Controls.MessageBoxButton;
using MessageBoxImage = AdonisUI.Controls.MessageBoxImage;

namespace Steam_Accounts_Switch
{
    public partial class MainWindow : AdonisWindow
    {
        /// <summary>
        /// Holds the parsed loginusers.vdf. The parse happens on the first Instance access and is
        /// never refreshed, so later reads see the file as it was then.
        /// </summary>
        public class VdfConfig
        {
            public VProperty DeserializedProperty
            {
                get; private set;
            }

            /// <summary>
            /// When SteamPath is absent, the process shows an error and exits. Reading and parsing
            /// happen in one step, so a missing file or bad syntax throws out of Instance into the
            /// caller's catch.
            /// </summary>
            private VdfConfig()
            {
                // 动态获取Steam路径
                string steamPath = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null);

                if (string.IsNullOrEmpty(steamPath))
                {
                    MessageBox.Show("Steam路径未找到，请确保Steam已安装。", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(0);
                }
                // 构建loginusers.vdf的完整路径
                string vdfPath = Path.Combine(steamPath, "config", "loginusers.vdf");
                DeserializedProperty = VdfConvert.Deserialize(File.ReadAllText(vdfPath));
            }

            // 单例类后的成员声明
            private static VdfConfig _instance;

            /// <summary>
            /// Creates the instance on first read without locking; both callers run on the UI
            /// thread.
            /// </summary>
            public static VdfConfig Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        _instance = new VdfConfig();
                    }
                    return _instance;
                }
            }

            /// <summary>
            /// Reads the registry again instead of reusing the constructor's path, with the same
            /// exit when SteamPath is missing.
            /// </summary>
            public string LoginUsersVdfPath()
            {
                string steamPath = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null);

                if (string.IsNullOrEmpty(steamPath))
                {
                    MessageBox.Show("Steam路径未找到，请确保Steam已安装。", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(0);
                }

                // 将loginusers.vdf的完整路径返回
                return Path.Combine(steamPath, "config", "loginusers.vdf");
            }
        }

        // 选择状态
        private AccountData lastSelectedAccount_;
        /// <summary>
        /// Set by the preview mouse handler for a click on the placeholder and cleared by the
        /// selection handler, so a mouse pick can be told apart from keyboard navigation.
        /// </summary>
        private bool isMouseClickSelection_;

        // 成员变量
        private string userid_ = "";
        /// <summary>
        /// Holds every argument except -user=, each followed by a space, passed as is to steam.exe.
        /// </summary>
        private string args_ = "";
        /// <summary>
        /// Holds the AccountName of a node flagged MostRecent; if several carry the flag, the last
        /// one in file order wins.
        /// </summary>
        private string MostRecent_ = "";
        private List<AccountData> accounts_ = new List<AccountData>();

        // 构造函数
        public MainWindow()
        {
            // Must run first because combobox1 and offline_ exist only after it. The preview
            // handler uses handledEventsToo so it still runs after the combo box has marked the
            // mouse event handled.
            InitializeComponent();

            // 事件绑定
            combobox1.AddHandler(
                ComboBox.PreviewMouseDownEvent,
                new MouseButtonEventHandler(ComboBox_PreviewMouseDown),
                handledEventsToo: true);

            // 参数处理
            var argsArray = Environment.GetCommandLineArgs();

            // Index 0 is the executable path, so the scan starts at 1. For example, -user=alice
            // -silent gives userid_ alice and args_ "-silent ".
            for (int i = 1; i < argsArray.Length; i++)
            {
                if (argsArray[i].Contains("-user="))
                {
                    userid_ = argsArray[i].Substring("-user=".Length);
                    Console.WriteLine("User ID: " + userid_);
                }
                else
                {
                    args_ = args_ + argsArray[i] + " ";
                }
            }
            Console.WriteLine("Other Arguments: " + args_.Trim());

            // 加载账户并自动登录
            Load_accounts();
            // Switches immediately with the selection Load_accounts made. If no listed account
            // matched the name, nothing is selected and Button_Start only shows its
            // choose-an-account error.
            if(userid_ != "")
            {
                Button_Start(null, new RoutedEventArgs(Button.ClickEvent));
            }
            
        }

        // 辅助方法：从 JToken 获取 VDF 值（支持大小写不敏感匹配）
        private static string GetVdfValue(JToken account, string fieldName, string defaultValue = "")
        {
            // The exact key is tried first and the case-insensitive scan only on a miss, so a node
            // keyed mostrecent still answers MostRecent. A present but empty value is returned as
            // is; the default covers only absent keys.
            if (account == null) return defaultValue;

            // 优先尝试直接键名访问
            var directValue = account[fieldName];
            if (directValue != null) return directValue.ToString();

            // 兜底：尝试大小写不敏感匹配
            var match = account.Children<JProperty>()
                .FirstOrDefault(x => string.Equals(x.Name, fieldName, StringComparison.OrdinalIgnoreCase));

            return match?.Value?.ToString() ?? defaultValue;
        }

        // 辅助方法：检查字段是否存在（支持大小写不敏感）
        private static bool HasVdfValue(JToken account, string fieldName)
        {
            // Uses the same two-step match as GetVdfValue, so the two agree on whether a field
            // exists, whatever the key casing.
            if (account == null) return false;

            // 1. 尝试直接键名访问（区分大小写）
            if (account[fieldName] != null) return true;

            // 2. 兜底：大小写不敏感匹配
            return account.Children<JProperty>()
                .Any(x => string.Equals(x.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        // 辅助方法：安全的时间转换（避免解析失败）
        private static long ParseTimestamp(string timestamp)
        {
            // Unparsable or null values become 0, which sorts them last in the newest-first
            // fallback.
            return long.TryParse(timestamp, out long ts) ? ts : 0;
        }

        /// <summary>
        /// Any exception is shown in a message box. ItemsSource is set only after the loop, so a
        /// failure there leaves the combo box empty.
        /// </summary>
        private void Load_accounts()
        {
            try
            {
                var Deserialized = VdfConfig.Instance.DeserializedProperty;

                // 构建头像目录路径
                string steamPath = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null);
                string avatarDir = Path.Combine(steamPath, "config", "avatarcache");

                var jsonObject = Deserialized.ToJson();
                foreach (JProperty p in jsonObject.Value)
                {
                    // Only nodes with RememberPassword exactly "1" are listed; the others are
                    // still rewritten by Button_Start.
                    if (GetVdfValue(p.Value, "RememberPassword", "0") == "1")
                    {
                        string steamId = p.Name;

                        // 时间戳转换
                        string timestamp = GetVdfValue(p.Value, "Timestamp", "0");
                        string formattedTimestamp = "";
                        // A timestamp that does not parse leaves the display date empty. A parsed
                        // one is shown in local time, year then month then day, without zero
                        // padding.
                        if (long.TryParse(timestamp, out long unixTimestamp))
                        {
                            // 转换为本地时间
                            DateTime localTime = DateTimeOffset
                                .FromUnixTimeSeconds(unixTimestamp).LocalDateTime;
                            formattedTimestamp = localTime.ToString("yyyy年M月d日");
                        }

                        // 查找对应的头像文件
                        string avatarPath = Path.Combine(avatarDir, $"{steamId}.png");
                        // 如果文件不存在，设置为空字符串（使用默认头像）
                        if (!File.Exists(avatarPath))
                        {
                            avatarPath = "";
                        }

                        var account = new AccountData
                        {
                            SteamID64 = steamId,
                            AccountName = GetVdfValue(p.Value, "AccountName", ""),
                            PersonaName = GetVdfValue(p.Value, "PersonaName", ""),
                            RememberPassword = GetVdfValue(p.Value, "RememberPassword", "0"),
                            WantsOfflineMode = GetVdfValue(p.Value, "WantsOfflineMode", "0"),
                            SkipOfflineModeWarning = GetVdfValue(p.Value, "SkipOfflineModeWarning", "0"),
                            AllowAutoLogin = GetVdfValue(p.Value, "AllowAutoLogin", "0"),
                            MostRecent = GetVdfValue(p.Value, "MostRecent", "0"),
                            Timestamp = timestamp,
                            FormattedTimestamp = formattedTimestamp,
                            AvatarPath = avatarPath
                        };

                        accounts_.Add(account);

                        if (account.MostRecent == "1")
                        {
                            MostRecent_ = account.AccountName;
                            Console.WriteLine("最近登录:" + MostRecent_);
                        }

                    }
                }
                // 添加"新建账户"项
                accounts_.Add(new AccountData 
                { 
                    AccountName = "新建账户",
                    PersonaName = "",
                    FormattedTimestamp = "",
                    AvatarPath = "",
                    IsNewAccountItem = true
                });

                // The placeholder is last in the list, and its SteamID64 and Timestamp stay null.
                // Each selection query below excludes it.
                combobox1.ItemsSource = accounts_;

                // —— 选中逻辑 ——
                AccountData toSelect = null;

                // 1. 优先使用命令行指定的账户
                if (userid_ != "")
                {
                    // A command-line user gets no fallback: if the name is not listed, nothing is
                    // selected.
                    toSelect = accounts_.FirstOrDefault(x =>
                        x.AccountName == userid_ &&
                        !x.IsNewAccountItem);
                }
                else
                {
                    // 2. 否则使用 Steam 的 AutoLoginUser
                    string autoLoginUser = (string)Registry.GetValue(
                        "HKEY_CURRENT_USER\\Software\\Valve\\Steam",
                        "AutoLoginUser",
                        null);

                    // AutoLoginUser, then MostRecent_, then the newest Timestamp are tried in
                    // turn, each only while toSelect is still null.
                    if (!string.IsNullOrEmpty(autoLoginUser))
                    {
                        toSelect = accounts_.FirstOrDefault(x =>
                            x.AccountName == autoLoginUser &&
                            !x.IsNewAccountItem);
                    }

                    // 3. 如果没找到，则使用 MostRecent = 1
                    if (toSelect == null && !string.IsNullOrEmpty(MostRecent_))
                    {
                        toSelect = accounts_.FirstOrDefault(x =>
                            x.AccountName == MostRecent_ &&
                            !x.IsNewAccountItem);
                    }

                    // 4. 还找不到？使用时间戳最新账户
                    if (toSelect == null)
                    {
                        // Ties on the timestamp keep list order, because OrderByDescending is
                        // stable.
                        toSelect = accounts_
                            .Where(x => !x.IsNewAccountItem)
                            .OrderByDescending(x => ParseTimestamp(x.Timestamp))
                            .FirstOrDefault();
                    }
                }

                if (toSelect != null)
                {
                    // Setting SelectedItem raises combobox1_SelectionChanged, which syncs the
                    // offline checkbox.
                    combobox1.SelectedItem = toSelect;
                    lastSelectedAccount_ = toSelect;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 按钮启动
        private void Button_Start(object sender, RoutedEventArgs e)
        {
            // The constructor also calls this with a null sender, so the selection is read from
            // combobox1 rather than from the arguments.
            if (combobox1.SelectedIndex == -1)
            {
                MessageBox.Show("请选择一个账户", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // "新建账户"项检查
            if (combobox1.SelectedItem is AccountData account && account.IsNewAccountItem)
            {
                MessageBox.Show("请选择一个已有账户", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // Every node written back comes from the cached parse, so any edit made to the
                // file since the first access is overwritten.
                var Deserialized = VdfConfig.Instance.DeserializedProperty;

                // 构建新的login（用于生成全新文件）
                StringBuilder sBuilder = new StringBuilder();
                sBuilder.AppendLine("\"users\"");
                sBuilder.AppendLine("{");
                var jsonObject = Deserialized.ToJson();

                // Every node is rewritten, including those not shown in the list, so the file
                // keeps all accounts. The selected account is found by an exact, case-sensitive
                // AccountName comparison.
                foreach (JProperty p in jsonObject.Value)
                {
                    List<AccountData> accounts = new List<AccountData>();

                    if (combobox1.SelectedItem is AccountData accountData)
                    {

                        // 修改steamlogin
                        string allowAutoLogin = "0";
                        // Unselected nodes get AllowAutoLogin, MostRecent, WantsOfflineMode and
                        // SkipOfflineModeWarning reset to 0 and keep their stored Timestamp.
                        string mostRecent = "0";
                        string wantsOfflineMode = "0";
                        string skipOfflineModeWarning = "0";
                        string timestamp = GetVdfValue(p.Value, "Timestamp", "0");

                        // 提前判定当前账户节点是否原生存在 MostRecent 字段
                        bool hasMostRecent = HasVdfValue(p.Value, "MostRecent");

                        // For the match, both login flags become 1, the offline flags follow the
                        // checkbox, and Timestamp becomes the current Unix time in seconds.
                        if (GetVdfValue(p.Value, "AccountName", "") == accountData.AccountName)
                        {
                            // 模拟Steam：设置最近登录账户相关属性

                            // 启用自动登录
                            allowAutoLogin = "1";
                            mostRecent = "1";

                            // 检查是否勾选离线模式
                            if (offline_.IsChecked.Value)
                            {
                                wantsOfflineMode = "1";
                                skipOfflineModeWarning = "1";
                            }

                            // 刷新登录时间
                            timestamp = DateTimeOffset
                                .UtcNow.ToUnixTimeSeconds()
                                .ToString();
                        }

                        // RememberPassword, AccountName and PersonaName are copied as read, so no
                        // node's remember flag changes here.
                        accounts.Add(new AccountData
                        {
                            SteamID64 = p.Name,

                            // 大小写不敏感读取
                            AccountName = GetVdfValue(p.Value, "AccountName", ""),
                            PersonaName = GetVdfValue(p.Value, "PersonaName", ""),
                            RememberPassword = GetVdfValue(p.Value, "RememberPassword", "0"),
                            WantsOfflineMode = wantsOfflineMode,
                            SkipOfflineModeWarning = skipOfflineModeWarning,

                            AllowAutoLogin = allowAutoLogin,
                            // 仅当原账户节点物理存在该字段时才赋值，否则空值（后续拼装直接跳过该行）
                            MostRecent = hasMostRecent ? mostRecent : "",
                            Timestamp = timestamp
                        });

                        // 同步更改 Registry 中的 AutoLoginUser 和 RememberPassword
                        RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true);
                        // The values written do not depend on the node, so each pass writes the
                        // same pair. A missing key returns null and skips the write.
                        if (key != null)
                        {
                            key.SetValue("AutoLoginUser", accountData.AccountName);
                            key.SetValue("RememberPassword", 1);
                            key.Close();
                        }

                        foreach (AccountData a in accounts)
                        {
                            // 仅当节点原生存在 MostRecent 时才写入该行，否则整行不生成（不填充 "0"）
                            string mostRecentLine = hasMostRecent
                                ? $"\r\t\t\"MostRecent\"\t\t\"{a.MostRecent}\""
                                : "";

                            // Each node becomes its quoted SteamID64, then a braced block of
                            // quoted pairs joined by two tabs, with \r between inner lines. Only
                            // PersonaName is escaped, so a"b is written as a\"b.
                            sBuilder.AppendLine($"\t\"{a.SteamID64}\"\t\r\t{{\r\t\t\"AccountName\"\t\t\"{a.AccountName}\"\r\t\t\"PersonaName\"\t\t\"{a.PersonaName.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"\r\t\t\"RememberPassword\"\t\t\"{a.RememberPassword}\"\r\t\t\"WantsOfflineMode\"\t\t\"{a.WantsOfflineMode}\"\r\t\t\"SkipOfflineModeWarning\"\t\t\"{a.SkipOfflineModeWarning}\"\r\t\t\"AllowAutoLogin\"\t\t\"{a.AllowAutoLogin}\"{mostRecentLine}\r\t\t\"Timestamp\"\t\t\"{a.Timestamp}\"\r\t}}");
                        }
                    }
                }

                sBuilder.AppendLine("}");
                string vdfText = sBuilder.ToString();
                Console.WriteLine(vdfText);
                string vdfPath = VdfConfig.Instance.LoginUsersVdfPath();
                Console.WriteLine(vdfPath);
                // A failed write is only logged, and the kill-and-relaunch steps still run.
                try
                {
                    // 将反序列化新构建的vdf直接覆写源文件
                    File.WriteAllText(vdfPath, vdfText);
                    Console.WriteLine("文件写入成功！");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("写入文件时出错: " + ex.Message);
                }

                // 关闭Steam进程
                Process[] ps = Process.GetProcessesByName("steam");
                // After a half-second pause, a second lookup warns if any steam process survived,
                // but the relaunch runs anyway.
                if (ps.Any())
                {
                    foreach (Process p in ps)
                    {
                        p.Kill();
                    }

                    // 刷新所有进程信息
                    Thread.Sleep(500);
                    ps = Process.GetProcessesByName("steam");
                    if (ps.Any())
                    {
                        // 仍在运行则提示退出
                        MessageBox.Show("请先退出Steam", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }

                // 启动Steam进程
                try
                {
                    // 动态获取Steam路径并启动Steam
                    string steamPath = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null);
                    Process process = new Process();
                    process.StartInfo.FileName = steamPath + "\\steam.exe";
                    process.StartInfo.Arguments = args_;
                    process.Start();
                    // Exit ends the switcher right after launch; only a failed start reaches the
                    // catch.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 添加ComboBox预览鼠标点击事件
        private void ComboBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the innermost element hit, so the handler climbs to the enclosing
            // ComboBoxItem. A click outside any item leaves the flag untouched.
            var clickedItem = FindAncestor<ComboBoxItem>((DependencyObject)e.OriginalSource);
            if (clickedItem?.Content is AccountData account && account.IsNewAccountItem)
            {
                isMouseClickSelection_ = true;
            }
        }

        // 向上查找指定类型的父元素
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // The starting element itself counts as a match, and null comes back once the walk
            // passes the root.
            do
            {
                if (current is T ancestor)
                {
                    return ancestor;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        // 选择变更事件
        private void combobox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (combobox1.SelectedItem is AccountData account)
            {
                try
                {
                    if (account.IsNewAccountItem)
                    {
                        // 仅处理鼠标点击触发的事件
                        if (isMouseClickSelection_)
                        {
                            // The flag is reset before the call. Button_NewAccount ends the
                            // process when the start succeeds, so the placeholder stays selected
                            // only if that start fails.
                            isMouseClickSelection_ = false; // 重置标志
                            Button_NewAccount(sender, new RoutedEventArgs());
                        }
                        else
                        {
                            // 键盘导航到此项时保持之前选择
                            if (lastSelectedAccount_ != null && !lastSelectedAccount_.IsNewAccountItem)
                            {
                                // Reverting raises this handler again with the previous account,
                                // which takes the normal path. With no earlier valid selection,
                                // the placeholder stays selected.
                                combobox1.SelectedItem = lastSelectedAccount_;
                            }
                        }
                        return;
                    }

                    // 正常选择
                    lastSelectedAccount_ = account; // 记录有效选择

                    // The checkbox mirrors the picked account's stored value; Button_Start writes
                    // the checkbox back only for that account.
                    if (account.WantsOfflineMode == "1")
                    {
                        offline_.IsChecked = true;
                    }
                    else
                    {
                        offline_.IsChecked = false;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // 教程按钮（点击教程图标）
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://www.tutorial-site.example/blog/800/";
            OpenUrl(url);
        }

        // Help button function
        private void OpenUrl(string url)
        {
            // UseShellExecute lets the shell open the string with its default handler, and any
            // failure is swallowed silently.
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        // 新建账户按钮
        private void Button_NewAccount(object sender, RoutedEventArgs e)
        {
            // An empty AutoLoginUser leaves no account named for automatic login, and
            // loginusers.vdf is not touched.
            var registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true);
            if (registryKey != null)
            {
                registryKey.SetValue("AutoLoginUser", "");
                registryKey.SetValue("RememberPassword", 1);
                registryKey.Close();
            }

            // 获取Steam进程
            Process[] ps = Process.GetProcessesByName("steam");
            // Same kill, wait and recheck sequence as Button_Start; a survivor only triggers a
            // warning.
            if (ps.Any())
            {
                foreach (Process p in ps)
                {
                    p.Kill();
                }

                // 刷新进程信息
                Thread.Sleep(500);
                ps = Process.GetProcessesByName("steam");
                if (ps.Any())
                {
                    // 如果Steam进程仍在运行，显示错误消息
                    MessageBox.Show("请先退出Steam", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }

            // 拉起steam
            try
            {
                // 动态获取Steam路径并启动Steam
                string steamPath = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null);
                Process process = new Process();
                process.StartInfo.FileName = steamPath + "\\steam.exe";
                process.StartInfo.Arguments = args_;
                process.Start();
                // On a successful start the process ends here, so the caller never regains
                // control.
                Environment.Exit(0);
            }
            // 捕获异常
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
