using System.Windows.Controls;

namespace MynaRecorder
{
    /// <summary>
    /// Settings page; every control binds to SettingsViewModel.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
