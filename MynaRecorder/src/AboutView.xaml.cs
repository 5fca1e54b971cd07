/*
 * Loads the About page's XAML markup through InitializeComponent; the control adds no behavior of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
