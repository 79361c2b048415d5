using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Xlights
{
    internal partial class PlaylistPlayer : Window
    {
        public PlaylistPlayer()
        {
            InitializeComponent();
            // The view model created here is disposed when the window closes.
            this.DataContext = new PlaylistPlayerViewModel();
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            (this.DataContext as PlaylistPlayerViewModel).Dispose();
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared. Returning here also keeps
            // Items.Count at least one for the division below.
            if (lv.SelectedIndex < 0) return;
            // Helper object that actually controls the ListView's scrolling.
            VirtualizingStackPanel scroller =
              (VirtualizingStackPanel)typeof(ItemsControl).InvokeMember("_itemsHost",
                  BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, lv, null);
            double scrollableHeight = scroller.ScrollOwner.ScrollableHeight;

            // Scroll to selected item
            // The offset is proportional to the item's position. A scrollable height of 300 with
            // item 5 of 20 gives 300 * 5 / 20 = 75.
            double offset = scrollableHeight * lv.SelectedIndex / lv.Items.Count;

            scroller.SetVerticalOffset(offset);
        }
    }
}
