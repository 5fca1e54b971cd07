/*
 * User control that only loads its markup-defined content in the constructor and adds no other
 * behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace MynaRecorder.Components {
  /// <summary>
  /// BusySpinner.xaml の相互作用ロジック
  /// </summary>
  public partial class BusySpinner : UserControl {
    public BusySpinner() {
      InitializeComponent();
    }
  }
}
