/*
 * Provides an empty view model for the WebClient page; activation ignores its state and changes
 * nothing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace MynaRecorder.ViewModels {
    class WebClientViewModel : ViewModelBase, IView {
        public const string ViewName = "WebClient";


        public WebClientViewModel() {
        }


        public void Activated(object state) {
        }
    }
}
