/*
 * Modal prompt for a file's password: the caller sets FileName to fill the message, shows the
 * dialog, and reads Password only when ShowDialog returns true. OK or Enter sets DialogResult to
 * true, and Cancel sets it to false.
 */
using System.Windows;
using System.Windows.Input;
using SystrayGUI.Properties;

namespace SystrayGUI {
    /// <summary>
    /// Interaction logic for PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window {
        public PasswordDialog() {
            InitializeComponent();
            DataContext = this;
            txtPwd.Focus();
        }

        /// <summary>
        /// Write-only; the value is formatted into the "PasswordInputMessage" resource text.
        /// </summary>
        public string FileName {
            set => txtMessage.Text = string.Format(DialogResource.ResourceManager.GetString("PasswordInputMessage"),
                value);
        }

        public string Password => txtPwd.Password;

        private void BtnOk_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }

        private void TxtPwd_KeyUp(object sender, KeyEventArgs e) {
            // In WPF Key.Return and Key.Enter share one value, so either test matches the same
            // key.
            if (e.Key == Key.Enter || e.Key == Key.Return) {
                DialogResult = true;
                Close();
            }
        }
    }
}
