/*
 * Shows a standard message box, passing the owner window to it when one is given and showing an
 * unowned box when owner is null.
 */
using System.Windows;

namespace CadConverter
{
    /// <summary>
    /// 统一的消息框入口；以系统消息框显示，有所属窗口时居中于该窗口。
    /// </summary>
    public static class ModernMessageBox
    {
        public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return owner == null
                ? MessageBox.Show(text, caption, button, icon)
                : MessageBox.Show(owner, text, caption, button, icon);
        }
    }
}
