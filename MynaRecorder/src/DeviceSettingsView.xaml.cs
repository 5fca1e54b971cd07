/*
 * Loads the device settings page's XAML markup through InitializeComponent; the control adds no
 * behavior of its own in code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for DeviceSettingsView.xaml
    /// </summary>
    public partial class DeviceSettingsView : UserControl
    {
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {          
            
        }

        public DeviceSettingsView()
        {
            InitializeComponent();
        }
    }
}
