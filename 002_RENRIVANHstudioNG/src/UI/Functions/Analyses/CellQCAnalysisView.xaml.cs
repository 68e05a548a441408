/*
 * Code-behind for a user control whose selection handler scrolls a ListBox so that its newly
 * selected item is brought into view.
 */
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    public partial class CellQCAnalysisView : UserControl
    {
        public CellQCAnalysisView()
        {
            InitializeComponent();
        }

        public void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox)
            {
                var lb = (sender as ListBox);
                // A cleared selection leaves nothing to scroll to, so it is skipped.
                if (lb.SelectedItem != null)
                {
                    lb.ScrollIntoView(lb.SelectedItem);
                }
            }
        }
    }
}
