/*
 * Picks a light or dark AdonisUI color scheme at startup and again whenever Windows reports a
 * general preference change. OnStartup applies the scheme and subscribes to the static preference
 * event, and OnExit removes that subscription. The debug field decides the theme when it holds a
 * value. Otherwise the registry setting for apps decides, with dark as the fallback.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;

namespace Steam_Accounts_Switch
{
    public partial class App : Application
    {
        // 🔧 调试开关：设置为 true 强制暗色，false 强制亮色，null 跟随系统
        private bool? DEBUG_FORCE_THEME = null; // 改为 true / false / null 测试

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 应用初始主题
            ApplyTheme();

            // 监听系统主题变化（仅在 DEBUG_FORCE_THEME == null 时生效）
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

            // Arguments are only echoed here; MainWindow reads the command line itself.
            foreach (var arg in e.Args)
            {
                Console.WriteLine(arg);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // 取消事件订阅
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            base.OnExit(e);
        }

        // 监听系统主题变更
        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Dispatcher.Invoke runs ApplyTheme on the UI thread that owns Resources, whichever
            // thread raised the event. With a forced theme, the same scheme is simply reinstalled.
            if (e.Category == UserPreferenceCategory.General)
            {
                // 在 UI 线程上执行主题切换
                Dispatcher.Invoke(() => ApplyTheme());
            }
        }

        private void ApplyTheme()
        {
            bool isDarkTheme;

            // 如果设置了调试模式，使用调试值
            if (DEBUG_FORCE_THEME.HasValue)
            {
                isDarkTheme = DEBUG_FORCE_THEME.Value;
                Console.WriteLine($"[调试模式] 强制使用 {(isDarkTheme ? "暗色" : "亮色")} 主题");
            }
            else
            {
                isDarkTheme = IsSystemDarkTheme();
                Console.WriteLine($"[系统主题] 检测到系统使用 {(isDarkTheme ? "暗色" : "亮色")} 主题");
            }

            // 移除所有已加载的 ColorScheme 主题
            var mergedDicts = Resources.MergedDictionaries;
            // Only the first dictionary whose source contains ColorSchemes is removed, and
            // dictionaries without a Source are skipped.
            var existingThemeDict = mergedDicts.FirstOrDefault(d =>
                d.Source != null && d.Source.OriginalString.Contains("ColorSchemes"));
            if (existingThemeDict != null)
            {
                mergedDicts.Remove(existingThemeDict);
            }

            // 插入新主题到最前面
            var newUri = new Uri(isDarkTheme
                ? "pack://application:,,,/AdonisUI;component/ColorSchemes/Dark.xaml"
                : "pack://application:,,,/AdonisUI;component/ColorSchemes/Light.xaml");
            // Index 0 puts the scheme first, so later merged dictionaries win on duplicate keys.
            mergedDicts.Insert(0, new ResourceDictionary { Source = newUri });
        }

        // 从注册表读取 Windows 系统主题
        private bool IsSystemDarkTheme()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("AppsUseLightTheme");
                        // A missing key or value, or any exception such as a non-integer value,
                        // falls through to the dark default.
                        if (value != null)
                        {
                            // 0 = 暗色模式，1 = 亮色模式
                            return (int)value == 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取系统主题设置失败: {ex.Message}");
            }

            // 默认返回暗色主题
            return true;
        }
    }
}
