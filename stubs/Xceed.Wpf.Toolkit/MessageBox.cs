// Stand-in for the Extended WPF Toolkit's MessageBox, written for this project.
// It hands every call on to System.Windows.MessageBox.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return System.Windows.MessageBox.Show(text, caption, button, icon);
        }

        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return owner == null
                ? System.Windows.MessageBox.Show(text, caption, button, icon)
                : System.Windows.MessageBox.Show(owner, text, caption, button, icon);
        }
    }
}
