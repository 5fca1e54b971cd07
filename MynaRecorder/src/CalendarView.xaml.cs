/*
 * Code-behind for the calendar list that turns mouse, checkbox, key and button events into calls
 * on the CalendarViewModel held in DataContext. Each row handler takes the CalendarEvent from the
 * clicked item's Content or DataContext and passes it on. The `as` cast hands the view model null
 * when that object is not a CalendarEvent.
 */
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MynaDataCommon;
using MynaRecorder.Core;
using MynaRecorder.ViewModels;

namespace MynaRecorder
{
    /// <summary>
    /// Interaction logic for CalendarView.xaml
    /// </summary>
    public partial class CalendarView : UserControl
    {
        public CalendarView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Typed view of DataContext; the cast throws if DataContext holds any other type.
        /// </summary>
        private CalendarViewModel MyModel => (CalendarViewModel)DataContext;

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MyModel.EditEvent(((ListViewItem)sender).Content as CalendarEvent);
        }



        /// <summary>
        /// Checked and Unchecked both call EventStateChange with the same row event, so the view
        /// model decides the new state itself.
        /// </summary>
        private void cbRecordState_Checked(object sender, RoutedEventArgs e)
        {
            object item = ((CheckBox)sender).DataContext;
            MyModel.EventStateChange(item as CalendarEvent);
        }

        private void cbRecordState_Unchecked(object sender, RoutedEventArgs e)
        {
            object item = ((CheckBox)sender).DataContext;
            MyModel.EventStateChange(item as CalendarEvent);
        }

        private void Grid_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the Left arrow is handled; every other key is ignored here.
            if (e.Key == Key.Left)
            {
                MyModel.TabLeft();
            }
        }

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the opening event handled stops WPF from showing the context menu.
            e.Handled = true;
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a row template, so its DataContext is that row's event.
            object item = ((Button)sender).DataContext;
            MyModel.ResumeRecording(item as CalendarEvent);
        }
    }
}
