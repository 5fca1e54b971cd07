using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ToastLib
{
    /// <summary>
    /// Small notices at the bottom right of the work area. They make no sound.
    /// </summary>
    public static class ToastLib
    {
        /// <summary>
        /// Shows a topmost notice that the meeting starts in seconds, which closes itself after
        /// them. willRecord true says the meeting is to be recorded; false says only that it
        /// starts. Call it on the UI thread.
        /// </summary>
        public static void SendMeetingStartToast(string iconPath, string title, int seconds, bool willRecord)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
            try
            {
                panel.Children.Add(new Image
                {
                    Source = BitmapFrame.Create(new Uri(iconPath), BitmapCreateOptions.None, BitmapCacheOption.OnLoad),
                    Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top
                });
            }
            catch (Exception)
            {
                // A missing or unreadable icon leaves the notice without one.
            }
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, MaxWidth = 280, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = string.Format(willRecord ? "Recording starts in {0} seconds" : "Meeting starts in {0} seconds", seconds) });
            panel.Children.Add(text);

            var toast = new Window
            {
                Content = panel, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight, Topmost = true, ShowInTaskbar = false,
                ShowActivated = false, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1)
            };
            // The size is known only once laid out.
            toast.Loaded += (s, e) =>
            {
                var area = SystemParameters.WorkArea;
                toast.Left = area.Right - toast.ActualWidth - 8;
                toast.Top = area.Bottom - toast.ActualHeight - 8;
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                toast.Close();
            };
            toast.Show();
            timer.Start();
        }
    }
}
