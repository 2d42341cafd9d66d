// AdonisUI 的小型替代品：本机的包源不提供该包。
using System.Windows;

namespace AdonisUI.Controls
{
    // 窗口背景与文字颜色动态引用配色方案（ColorSchemes/Light.xaml 或 Dark.xaml），切换主题时随之更新
    public class AdonisWindow : Window
    {
        public AdonisWindow()
        {
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            SetResourceReference(ForegroundProperty, "ForegroundBrush");
        }
    }
}
