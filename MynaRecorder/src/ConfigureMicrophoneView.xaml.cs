/*
 * Code-behind for the microphone configuration page that drives the RecorderPlayer control. The
 * page owner calls OnActivate when the page is shown and OnLeavingPage when it is left, so
 * playback is stopped before navigation.
 */
using MynaRecorder.Core;
using MynaRecorder.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for ConfigureMicrophoneView.xaml
    /// </summary>
    public partial class ConfigureMicrophoneView : UserControl
    {
        /// <summary>
        /// Typed view of DataContext; the cast throws if DataContext holds another type.
        /// </summary>
        private ConfigureMicrophoneViewModel DC => (ConfigureMicrophoneViewModel)DataContext;

        public ConfigureMicrophoneView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {          
            
        }

        public void OnActivate(RecordingProperties props)
        {
            // Init runs before the null check, so the player receives null props too; it is then
            // only hidden.
            RecorderPlayer.Init(props);
            if (props == null)
            {
                RecorderPlayer.Visibility = Visibility.Collapsed;
                return;
            }
            RecorderPlayer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Forces the stop.
        /// </summary>
        public void OnLeavingPage()
        {
            // Stops the player so nothing keeps playing after the page is left.
            RecorderPlayer.ForceStop();
        }

        private void CheckBox_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
         
        }
    }
}
