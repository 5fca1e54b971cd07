/*
 * Supplies the About page with fixed title text, an image path and a version line built from
 * MainWindowViewModel.VersionString, and returns to the home page when ReturnCommand runs.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Input;

namespace MynaRecorder.ViewModels {
    class AboutViewModel : ViewModelBase, IView {
        public const string ViewName = "About";

        public ICommand ReturnCommand { get; private set; }

        public string titleText { get { return "Myna Recorder"; } }

        public string titleImage { get { return "../resource/myna_FFFFFF_Original_Size.png"; } }

        public AboutViewModel(MainWindowViewModel mainVM) {
            ReturnCommand = new RelayCommand(() => NavigateHome());
        }

        public string VersionString {
            get { return "Version " + MainWindowViewModel.VersionString(); }
        }

        private void NavigateHome() {
            // Navigation goes through the default messenger; the message names the "HomePage" view
            // and carries no state.
            Messenger.Default.Send<NavigateMessage>(new NavigateMessage("HomePage", null));
        }


        public void Activated(object state) {
        }
    }
}
