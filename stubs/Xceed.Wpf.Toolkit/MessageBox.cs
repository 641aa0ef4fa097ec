// Stand-in for the Xceed WPF Toolkit's MessageBox (not served): shows the plain WPF message box.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon) => System.Windows.MessageBox.Show(messageText, caption, button, icon);
    }
}
