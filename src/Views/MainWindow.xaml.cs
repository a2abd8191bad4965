/*
 * The main window is bound to the shared view-model singleton, and clicking close hides the window
 * instead of closing it.
 */
using System.ComponentModel;
using System.Windows;
using VirtualCamera.ViewModels;

namespace VirtualCamera.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // DataContext is set before InitializeComponent, so bindings find the view model while
            // the XAML loads.
            DataContext = MainWindowViewModel.Instance;
            InitializeComponent();
        }

        /// <summary>
        /// 關閉視窗時縮到系統匣, 由 Exit 結束程式
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling keeps the window alive, so the close button does not end the program.
            e.Cancel = true;
            MainWindowViewModel.Instance.HideWindow();
        }
    }
}
