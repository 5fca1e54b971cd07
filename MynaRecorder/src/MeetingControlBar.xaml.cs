/*
 * A borderless meeting control bar window that shows or hides itself together with its two
 * optional popups: screen-recording controls and recording options. The home page view model is
 * the DataContext; the bar reads its saved position from it and reports moves and closing to its
 * CBVM. Each popup counts as open while its field is non-null, and toggling creates or closes it.
 * _show tracks visibility, so Toggle and ToggleExplicit keep the bar and its popups hidden or
 * shown together.
 */
using GalaSoft.MvvmLight;
using MynaDataCommon;
using MynaRecorder.Components;
using MynaRecorder.Recording;
using MynaRecorder.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for MeetingControlBar.xaml
    /// </summary>
    public partial class MeetingControlBar : Window
    {
        /// <summary>
        /// True while the bar is shown; Toggle flips it after each show or hide.
        /// </summary>
        private bool _show;
        public MeetingControlBar(ViewModelBase vb)
        {
            InitializeComponent();
            DataContext = vb;
            Closed += MeetingControlBar_Closed;
        }

        private FadingBookmarkControl BookmarkPopupWnd { get; set; }
        private ScreenRecordingControlsPopup ScrnRecCtrolsWnd { get; set; }
        private ControlBarOptions CtrlBarOptionsWnd { get; set; }

        /// <summary>
        /// Null once ExClose has cleared DataContext, so callers check it before use.
        /// </summary>
        private HomePageViewModel DC => (HomePageViewModel)DataContext;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fallback corner position, used only when no view model supplies a saved one.
            Left = 10;
            Top = 10;

            if (DC != null)
            {
                var pos = DC.ControlBarPos;
                Left = pos.X;
                Top = pos.Y;
            }

            _show = false;
        }

        private void MeetingControlBar_Closed(object sender, EventArgs e)
        {
            // Skipped after ExClose, because the DataContext is already null by then.
            if(DC!= null)
            {
                DC.CBVM.ControlBarClosed();
            }
         
            BookmarkPopupWnd = null;
            CtrlBarOptionsWnd = null;
        }

        public void ExClose()
        {
            // Clearing DataContext first means the Closed handler sees DC as null and does not
            // report the close to CBVM.
            DataContext = null;
            Close();
        }

        public void Toggle()
        {            
            // Popups are hidden and shown with the bar, so an open popup survives a hide and
            // reappears on the next show.
            if (_show)
            {
                Hide();
                if (ScrnRecCtrolsWnd != null) ScrnRecCtrolsWnd.Hide();
                if (CtrlBarOptionsWnd != null) CtrlBarOptionsWnd.Hide();
            }            
            else
            {
                Show();
                if (ScrnRecCtrolsWnd != null) ScrnRecCtrolsWnd.Show();
                if (CtrlBarOptionsWnd != null) CtrlBarOptionsWnd.Show();
                Activate();                
            }

            _show = !_show;
        }

        public bool ScreenRecordingsPopupOpen
        {
            get
            {
                // Open means the popup field is set; ToggleScreenRecordingPopup clears it on
                // close.
                return ScrnRecCtrolsWnd == null?  false : true;
            }
        }

        public bool RecordingOptionsPopupOpen
        {
            get
            {
                return CtrlBarOptionsWnd == null ? false : true;
            }
        }

        public void ToggleExplicit(
            bool state_explicit, 
            bool topmost = false)
        {
            // Toggles only when the requested state differs; for example, asking for shown while
            // _show is already true leaves the bar as it is.
            if (state_explicit != _show)
            {
                Toggle();
            }

            // Topmost applies only while shown; a hidden bar is always reset to not topmost.
            if(_show)
            {
                Topmost = topmost;
            }
            else
            {
                Topmost = false;
            }
        }

        private void Grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove blocks until the mouse button is released, so Left and Top already hold the
            // final position when it is reported. It throws unless the left button is down.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();

            // Reported after every left-click press, even one that did not move the window.
            if (DC != null)
            {                
                DC.CBVM.ControlBarMoved(Left, Top);
            }
        }

        internal void OpenBookmarkPopup(string msg)
        {
            // Each call creates a new popup and replaces any earlier reference.
            BookmarkPopupWnd = new FadingBookmarkControl(this);
            BookmarkPopupWnd.ShowDialogBox(msg);
        }

        internal void ScreenRecordingsControlPropChanged(bool activate)
        {
            ScrnRecCtrolsWnd?.RPP();
            
            // The bar is activated before the popup, so the popup ends up in front with focus.
            if(activate)
            {
                Activate();
                ScrnRecCtrolsWnd?.Activate();
            }
        }

        internal RecordingManager GetRecordingManager{
            get
            {
                // Null when there is no view model.
                return DC?.RecordingMgr;
            }
        }

        internal void ToggleScreenRecordingPopup()
        {
            if(ScrnRecCtrolsWnd==null)
            {
                // The process list is refreshed before the popup is built, so the popup starts
                // from current processes.
                GetRecordingManager.TargetProcessList.Refresh();
                ScrnRecCtrolsWnd = new ScreenRecordingControlsPopup(
                    this, DC.RecordingMgr.TargetProcessList);
                ScrnRecCtrolsWnd.Show();
            }
            else
            {
                ScrnRecCtrolsWnd.Close();
                ScrnRecCtrolsWnd = null;
            }
        }

        internal void ToggleRecordingOptions(CalendarEvent active)
        {
            if (CtrlBarOptionsWnd == null)
            {
                // The popup starts with the active event's title and language.
                CtrlBarOptionsWnd = new ControlBarOptions(this, active.Title, active.Lang);                
                CtrlBarOptionsWnd.Show();
            }
            else
            {
                // On close, the language is always copied back, but the title only if it is
                // non-empty.
                active.Lang = CtrlBarOptionsWnd.LangSelection;

                if (!string.IsNullOrEmpty(CtrlBarOptionsWnd.MeetingTitle))
                {
                    active.UpdateTitle(CtrlBarOptionsWnd.MeetingTitle);
                    // After a title change, the recording base filename is regenerated from the
                    // event, so new files carry the new title.
                    DC.RecordingMgr.UpdateBasefileName(
                        active.GenerateFilename());
                }
                
                CtrlBarOptionsWnd.Close();
                CtrlBarOptionsWnd = null;
            }
        }

        /// <summary>
        /// Moving the bar repositions any open popup so it stays placed relative to the bar.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            if(ScrnRecCtrolsWnd!=null)
            {
                ScrnRecCtrolsWnd.SetPositionRelative();
            }

            if (CtrlBarOptionsWnd != null)
            {
                CtrlBarOptionsWnd.SetPositionRelative();
            }
        }
    }
}
