// AdonisUI 的小型替代品：本机的包源不提供该包。
namespace AdonisUI.Controls
{
    /// <summary>
    /// Only OK exists here, unlike AdonisUI, which offers more button sets.
    /// </summary>
    public enum MessageBoxButton
    {
        OK = (int)System.Windows.MessageBoxButton.OK
    }

    public enum MessageBoxImage
    {
        Error = (int)System.Windows.MessageBoxImage.Error
    }

    // 通过 System.Windows.MessageBox 显示消息
    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            System.Windows.MessageBox.Show(text, caption, (System.Windows.MessageBoxButton)button, (System.Windows.MessageBoxImage)icon);
        }
    }
}
