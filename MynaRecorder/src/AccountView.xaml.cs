using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using MynaRecorder.Core;
using MynaDataCommon;
using MynaRecorder.Views;
using ToastLib;
using MynaRecorder.ViewModels;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for AccountView.xaml
    /// </summary>
    public partial class AccountView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AccountView"/> class.
        /// </summary>
        public AccountView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// MVVM property to get to command and my data props
        /// </summary>
        /// <value>
        /// My view model.
        /// </value>
        private AccountViewModel MyViewModel => (AccountViewModel)DataContext;

        private void Navigate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The click is forwarded to the view model's return command with no parameter.
            MyViewModel.ReturnCommand.Execute(null);
        }

        // For debugging Toast Notification.
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // GetFullPath resolves the icon against the current working directory, not the
            // executable's folder. The title and the other arguments are fixed test values.
            ToastLib.ToastLib.SendMeetingStartToast(System.IO.Path.GetFullPath("appIcon.ico"), "Project Zeus", 30, true);
        }
    }
}
