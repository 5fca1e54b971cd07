/*
 * A window of recording controls placed under a MeetingControlBar. It shares the bar's
 * HomePageViewModel as its data context and lists the capture targets of a ProcessList. The
 * constructor, Start and Pause each call RPP afterwards to rebind both. The _refreshing flag keeps
 * that rebinding from being taken as a user's selection. Target choices and button clicks go to
 * the view model's CBVM, or to PauseToggle.
 */
using MynaRecorder.Recording;
using MynaRecorder.ScreenRecorder;
using MynaRecorder.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for ScreenRecordingControlsPopup.xaml
    /// </summary>
    public partial class ScreenRecordingControlsPopup : Window
    {
        private MeetingControlBar CtrlBar { get; set; }
        private ProcessList TargetList { get; set; }

        /// <summary>
        /// Set while the list is filled from code, so only the user's choice is acted on.
        /// </summary>
        private bool _refreshing;

        private HomePageViewModel DC => (HomePageViewModel)CtrlBar.DataContext;

        internal ScreenRecordingControlsPopup(MeetingControlBar bar, ProcessList list)
        {
            InitializeComponent();
            CtrlBar = bar;
            TargetList = list;
            RPP();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetPositionRelative();
        }

        /// <summary>
        /// Re-reads the bar's bindings and the target list.
        /// </summary>
        public void RPP()
        {
            // Setting null first makes every binding re-evaluate, even when the bar's context is
            // the same object as before.
            DataContext = null;
            DataContext = CtrlBar.DataContext;

            _refreshing = true;
            // Clearing ItemsSource first makes the list re-read Entries, even if the same
            // collection instance comes back.
            LstTargets.ItemsSource = null;
            LstTargets.ItemsSource = TargetList.Entries;
            LstTargets.SelectedItem = TargetList.GetSelected;
            _refreshing = false;
        }

        /// <summary>
        /// Below the bar, left-aligned with it.
        /// </summary>
        public void SetPositionRelative()
        {
            Left = CtrlBar.Left;
            // ActualHeight is the rendered height, so this is only correct after the bar has been
            // laid out, as it is by the time Window_Loaded runs.
            Top = CtrlBar.Top + CtrlBar.ActualHeight;
        }

        private void LstTargets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ProcessInfo pi = LstTargets.SelectedItem as ProcessInfo;
            if (_refreshing || pi == null)
            {
                return;
            }
            DC.CBVM.OnCaptureProcessSelectionChange(pi.PID, pi.MonitorIndex);
            DC.CBVM.recordingApp(pi);
        }

        private void BtnChooser_Click(object sender, RoutedEventArgs e)
        {
            DC.CBVM.AppChooser_Click();
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            DC.CBVM.StartVideoRecordingWithoutToggle();
            RPP();
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            DC.PauseToggle();
            RPP();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            DC.CBVM.StopVideoRecording();
        }
    }
}
