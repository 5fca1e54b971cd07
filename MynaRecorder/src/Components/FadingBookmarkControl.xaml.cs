/*
 * Places a message window just under a control bar, starts the StatusFader storyboard from the
 * window's resources, and closes the window in StatusFader_Completed.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace MynaRecorder.Components
{
    /// <summary>
    /// A message under the control bar: one second shown, one second fading, then closed.
    /// </summary>
    public partial class FadingBookmarkControl : Window
    {
        private MeetingControlBar CtrlBar { get; set; }

        public FadingBookmarkControl(MeetingControlBar bar)
        {
            InitializeComponent();
            CtrlBar = bar;
        }

        public void ShowDialogBox(string message)
        {
            popupLabel.Content = message;
            Left = CtrlBar.Left;
            // The bar's top plus its rendered height puts the popup directly below it;
            // ActualHeight stays zero until the bar has been laid out.
            Top = CtrlBar.Top + CtrlBar.ActualHeight;
            Show();
            ((Storyboard)Resources["StatusFader"]).Begin(this);
        }

        private void StatusFader_Completed(object sender, EventArgs e)
        {
            Close();
        }
    }
}
