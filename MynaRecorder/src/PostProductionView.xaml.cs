using System.Windows.Controls;
using System.Windows.Input;
using MynaRecorder.Recording;
using MynaRecorder.ViewModels;

namespace MynaRecorder
{
    /// <summary>
    /// Lists the files produced for the last recording; a double-click opens a ready file.
    /// </summary>
    public partial class PostProductionView : UserControl
    {
        public PostProductionView()
        {
            InitializeComponent();
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Rows whose file is not produced yet have no filename to open.
            var item = ((ListViewItem)sender).Content as ProductionItem;
            if (item != null && item.Ready)
            {
                ((PostProductionViewModel)DataContext).Open(item);
            }
        }
    }
}
