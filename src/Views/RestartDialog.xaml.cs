/*
 * A confirmation dialog whose OK button sets DialogResult to true, which closes the modal window.
 */
using System.Windows;

namespace VirtualCamera.Views
{
    public partial class RestartDialog : Window
    {
        public RestartDialog()
        {
            InitializeComponent();
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
