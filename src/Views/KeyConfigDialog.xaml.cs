/*
 * A dialog that is prefilled with an account and password. OK sets DialogResult to true, which
 * closes a window shown with ShowDialog.
 */
using System.Windows;

namespace VirtualCamera.Views
{
    public partial class KeyConfigDialog : Window
    {
        public KeyConfigDialog(string account, string password)
        {
            InitializeComponent();
            tbAccount.Text = account;
            tbPassword.Password = password;
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
