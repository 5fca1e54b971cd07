/*
 * Shows a message in a popup over a parent control and disables that parent while the StatusFader
 * storyboard plays on the popup background. The completion handler closes the popup and re-enables
 * the parent that ShowDialogBox stored, so ShowDialogBox must run first.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MynaRecorder.Components {
  /// <summary>
  /// FadingPopupControl.xaml の相互作用ロジック
  /// </summary>
  public partial class FadingPopupControl : UserControl {
    private UserControl ParentWindow { get; set; }

    public FadingPopupControl() {
      InitializeComponent();
   }
    protected override void OnInitialized(EventArgs e) {
      base.OnInitialized(e);      
    }
    public void ShowDialogBox(UserControl parentWindow, string message, double margin_y = 1) {
      this.ParentWindow = parentWindow;
      popupLabel.Content = message;
      var dialogBoxShowEffect = (System.Windows.Media.Animation.Storyboard)this.Resources["StatusFader"];
      this.ParentWindow.IsEnabled = false;

      // The parent's Content must be a FrameworkElement, or this cast throws.
      var rootControl = (System.Windows.FrameworkElement)this.ParentWindow.Content;
      this.Height = rootControl.Height;
      this.Width = rootControl.Width;
      this.popup.Height = rootControl.Height + 1;
      this.popup.Width = rootControl.Width + 1;
      // The top margin scales the root's rendered height: an ActualHeight of 400 with margin_y 1
      // gives 400, and with 0.5 gives 200.
      this.Margin = new Thickness(0, rootControl.ActualHeight * margin_y, 0, 0);
      this.popup.IsOpen = true;

      dialogBoxShowEffect.Begin(this.popupBackground);
    }

    private void StatusFader_Completed(object sender, EventArgs e) {
      this.popup.IsOpen = false;
      this.ParentWindow.IsEnabled = true;
    }
  }
}
