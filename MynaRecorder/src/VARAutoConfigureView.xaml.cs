/*
 * Code-behind for a page whose RecorderPlayer takes a sample recording. OnActivate initialises the
 * player, OnLeavingPage force-stops it, and each finished AudioByteStream goes to the view model's
 * AnalyseRecording.
 */
using MynaRecorder.Core;
using MynaRecorder.ViewModels;
using System.Windows.Controls;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for VARAutoConfigureView.xaml
    /// </summary>
    public partial class VARAutoConfigureView : UserControl
    {
        private VARAutoConfigureViewModel DC => (VARAutoConfigureViewModel)DataContext;

        public VARAutoConfigureView()
        {
            InitializeComponent();
            RecorderPlayer.OnRecordingComplete += RecorderPlayer_OnRecordingComplete;
        }

        public void OnActivate(RecordingProperties props)
        {
            RecorderPlayer.Init(props);
        }

        /// <summary>
        /// Stops the sample recording before the page is replaced.
        /// </summary>
        public void OnLeavingPage()
        {
            RecorderPlayer.ForceStop();
        }

        private void RecorderPlayer_OnRecordingComplete(AudioByteStream bs)
        {
            // DataContext must already be a VARAutoConfigureViewModel when a recording completes,
            // or this cast throws.
            DC.AnalyseRecording(bs);
        }
    }
}
