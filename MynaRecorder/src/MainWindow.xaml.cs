/*
 * Code-behind for the main window; when the window starts closing it sends a ShuttingDownMessage
 * to every recipient registered on the default MVVM Light messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using MynaRecorder.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace MynaRecorder
{
    /// <summary>
    /// Hosts the pages of MainWindowViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Messenger.Default.Send(new ShuttingDownMessage());
        }
    }
}
