/*
 * A dialog that shows an audio delay time for editing. A null delay leaves the text box empty, and
 * OK gives DialogResult true.
 */
using System.Windows;

namespace VirtualCamera.Views
{
    public partial class SoundConfigDialog : Window
    {
        public SoundConfigDialog(int? delayTime)
        {
            InitializeComponent();
            tbDelayTime.Text = delayTime?.ToString();
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
