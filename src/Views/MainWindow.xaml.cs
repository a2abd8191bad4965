using System.Windows;
using VirtualCamera.ViewModels;

namespace VirtualCamera.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            DataContext = MainWindowViewModel.Instance;
            InitializeComponent();
        }
    }
}
