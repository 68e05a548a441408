/*
 * A tree view control that, when an item is selected, asks each visual child of that item to
 * scroll into view.
 */
using RENRIVAN.HstudioNG.UI.Framework.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public partial class CellSelectionTreeView : UserControl
    {
        public CellSelectionTreeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OriginalSource is the item that was selected, which can differ from sender because
        /// Selected bubbles; the cast throws if it is not a TreeViewItem.
        /// </summary>
        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)e.OriginalSource;
            // Walking from last child to first means the first child's BringIntoView request is
            // the last one made.
            for (int i = VisualTreeHelper.GetChildrenCount(item) - 1; i >= 0; --i)
            {
                FrameworkElement child = (FrameworkElement)VisualTreeHelper.GetChild(item, i);
                child.BringIntoView();
            }
        }
    }
}
