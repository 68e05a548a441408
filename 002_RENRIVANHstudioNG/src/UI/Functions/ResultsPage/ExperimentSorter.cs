/*
 * Keeps four fixed sort orders for an ICollectionView and applies whichever is selected. Setting
 * SelectedSortOption replaces the view's sorting with a single SortDescription, inside one
 * deferred refresh. The constructor selects the first option, so the view starts sorted newest
 * first by SetupDate.
 */
using System.Collections.Generic;
using System.ComponentModel;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ResultsPage
{
    /// <summary>
    /// The sort orders offered for the results list. Choosing one replaces the view's sorting.
    /// </summary>
    public class ExperimentSorter : VMBase
    {
        public class SortOption
        {
            public string Title { get; set; }
            /// <summary>
            /// The name of a property of the view's items, used as the SortDescription's property
            /// path.
            /// </summary>
            public string Property { get; set; }
            public ListSortDirection Direction { get; set; }
        }

        private readonly ICollectionView mView;

        public List<SortOption> SortOptions { get; } = new List<SortOption>
        {
            new SortOption { Title = "Newest first", Property = "SetupDate", Direction = ListSortDirection.Descending },
            new SortOption { Title = "Oldest first", Property = "SetupDate", Direction = ListSortDirection.Ascending },
            new SortOption { Title = "Title A-Z", Property = "Title", Direction = ListSortDirection.Ascending },
            new SortOption { Title = "Title Z-A", Property = "Title", Direction = ListSortDirection.Descending }
        };

        SortOption mSelectedSortOption;
        public SortOption SelectedSortOption
        {
            get => mSelectedSortOption;
            set
            {
                // SetProperty returns false for the same option, so reselecting it leaves the view
                // alone; null clears the selection but keeps the last sorting.
                if (SetProperty(ref mSelectedSortOption, value) && value != null)
                {
                    // Deferring makes the clear and the add re-sort the view once rather than
                    // twice.
                    using (mView.DeferRefresh())
                    {
                        mView.SortDescriptions.Clear();
                        mView.SortDescriptions.Add(new SortDescription(value.Property, value.Direction));
                    }
                }
            }
        }

        public ExperimentSorter(ICollectionView view)
        {
            mView = view;
            // mView must already be set here, because this setter sorts it.
            SelectedSortOption = SortOptions[0];
        }
    }
}
