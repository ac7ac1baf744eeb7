using System.Windows;

namespace SystrayGUI {
    /// <summary>
    /// Message boxes that belong to a window of this program, so they open in front of it.
    /// </summary>
    static class MessageBoxEx {
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons = MessageBoxButton.OK) {
            return MessageBox.Show(owner, text, caption, buttons);
        }
    }
}
