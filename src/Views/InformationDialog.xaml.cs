/*
 * Code-behind for an information window that only loads its XAML.
 */
using System.Windows;

namespace VirtualCamera.Views
{
    public partial class InformationDialog : Window
    {
        public InformationDialog()
        {
            InitializeComponent();
        }
    }
}
