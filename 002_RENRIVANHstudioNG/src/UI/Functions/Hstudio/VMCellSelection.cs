/*
 * Keeps the include state of tracked cells in a tree of VMCellSelectionTreeNode that mirrors their
 * parent/child links, and exposes included cells through a filtered collection view. Each
 * IsIncluded change refreshes the view and raises IncludedCellsUpdated, except while
 * mSuppressIncludedNotify is set. That happens during tree building and while the root reports
 * IsChangingIncluded, after which one notification is sent. Rebuilding looks up each cell's node
 * in the old tree before replacing it, so existing include flags survive. Selection and highlight
 * flow from tree notices into SelectedTrackedCell and HighlightedTrackedCell, and setting
 * SelectedTrackedCell flows back into the tree.
 */
using RENRIVAN.Common;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MahApps.Metro.IconPacks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMCellSelection : NotifyPropertyBase
    {
        #region Events
        public event Action IncludedCellsUpdated;
        #endregion

        #region Properties
        IList<VMTrackedCell> mAllTrackedCells;

        public ICollectionView IncludedTrackedCellsView { get; }
        public IEnumerable<VMTrackedCell> IncludedTrackedCells => IncludedTrackedCellsView.Cast<VMTrackedCell>();
        /// <summary>
        /// Returns one root per FamilyNumber among included cells. A cell is skipped when a root
        /// with its FamilyNumber is already listed; otherwise its Parent chain is walked to the
        /// top. The result is sorted by FamilyNumber.
        /// </summary>
        public IOrderedEnumerable<VMTrackedCell> IncludedTrackedCellFamiliesList
        {
            get
            {
                var families = new List<VMTrackedCell>();
                foreach (var cell in IncludedTrackedCells)
                {
                    if (!families.Any(c => c.FamilyNumber == cell.FamilyNumber))
                    {
                        var family = cell;
                        while (family.HasParent)
                        {
                            family = family.Parent;
                        }
                        families.Add(family);
                    }
                }
                return families.OrderBy(f => f.FamilyNumber);
            }
        }
        public bool HasNoIncludedCells => !IncludedTrackedCells.Any();

        /// <summary>
        /// Set while many IsIncluded values change at once, so NotifyIncludedChanged fires only
        /// once at the end.
        /// </summary>
        bool mSuppressIncludedNotify = false;
        VMCellSelectionTreeNode mTree;
        public VMCellSelectionTreeNode Tree
        {
            get => mTree;
            private set
            {
                if (SetProperty(ref mTree, value))
                {
                    // Listening on the root is how bulk include changes, highlight and selection
                    // reach this class.
                    mTree.PropertyChanged += HandleTreePropertyChanged;
                }
            }
        }

        VMTrackedCell mHighlightedTrackedCell;
        public VMTrackedCell HighlightedTrackedCell
        {
            get => mHighlightedTrackedCell;
            private set => SetProperty(ref mHighlightedTrackedCell, value);
        }
        
        VMTrackedCell mSelectedTrackedCell;
        public VMTrackedCell SelectedTrackedCell
        {
            get => mSelectedTrackedCell;
            set
            {
                if (SetProperty(ref mSelectedTrackedCell, value))
                {
                    // Pushes the selection into the tree: the node's direct parent is expanded and
                    // the node is selected. A cell with no node clears the selection of all nodes.
                    // The tree's SelectedNode notice sets this property back, and SetProperty
                    // returning false on the same value ends that round trip.
                    var node = FindNodeForCell(mSelectedTrackedCell);
                    if (node != null)
                    {
                        if (node.Parent != null)
                        {
                            node.Parent.IsExpanded = true;
                        }
                        node.IsSelected = true;
                    }
                    else
                    {
                        Tree.AllChildren().ForEach(c => c.IsSelected = false);
                    }
                }
            }
        }

        /// <summary>
        /// Snapshot of each node's cell and include flag, for later restoring through
        /// UpdateIncludeFromStored. Dictionary.Add throws if one cell appears in two nodes.
        /// </summary>
        public Dictionary<VMTrackedCell, bool> TrackedCellIncludeDictionary 
        {
            get
            {
                var includeByCell = new Dictionary<VMTrackedCell, bool>();
                Tree.AllChildren().ToList().ForEach(c =>
                {
                    includeByCell.Add(c.Cell, c.IsIncluded);
                });

                return includeByCell;
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Enabled only while some node is excluded; the exclude command below mirrors this.
        /// </summary>
        public RelayCommand IncludeAllCellsCommand => new RelayCommand(p =>
        {
            IncludeAll();
        }, p =>
        {
            return Tree != null && Tree.AllChildren().Any(c => !c.IsIncluded);
        }, "Include all", Icons.Icon(PackIconMaterialKind.EyeOutline), "Include all cell families");

        public RelayCommand ExcludeAllCellsCommand => new RelayCommand(p =>
        {
            ExcludeAll();
        }, p =>
        {
            return Tree != null && Tree.AllChildren().Any(c => c.IsIncluded);
        }, "Exclude all", Icons.Icon(PackIconMaterialKind.EyeOffOutline), "Exclude all cell families");
        #endregion

        #region Construction
        /// <summary>
        /// The tree must exist before the filter is set, since the filter queries it through
        /// IsIncluded. GetDefaultView returns the collection's shared default view, so this filter
        /// also applies to other bindings that use that view.
        /// </summary>
        public VMCellSelection(IList<VMTrackedCell> trackedCells)
        {
            mAllTrackedCells = trackedCells;
            Tree = BuildTree(false);

            IncludedTrackedCellsView = CollectionViewSource.GetDefaultView(trackedCells);
            IncludedTrackedCellsView.Filter = (c) => IsIncluded(c as VMTrackedCell);
        }
        #endregion

        #region Operations
        /// <summary>
        /// Cells without a node are ignored; the parents flag is passed on to the node.
        /// </summary>
        public void IncludeCellFamily(VMTrackedCell trackedCell, bool includeParents)
        {
            var node = FindNodeForCell(trackedCell);
            if (node != null)
            {
                node.IncludeTree(includeParents);
            }
        }
        public void ExcludeCellFamily(VMTrackedCell trackedCell, bool excludeParents)
        {
            var node = FindNodeForCell(trackedCell); 
            if (node != null)
            {
                node.ExcludeTree(excludeParents);
            }
        }
        public void IncludeAll()
        {
            Tree.IncludeTree(false);
        }
        public void ExcludeAll()
        {
            Tree.ExcludeTree(false);
        }
        public bool IsIncluded(VMTrackedCell trackedCell)
        {
            var node = FindNodeForCell(trackedCell);
            return node != null && node.IsIncluded;
        }
        /// <summary>
        /// Rebuilds from the current tracked-cell list. New cells start included only when
        /// includeNew is true, and one notification follows the build.
        /// </summary>
        public void BuildRefreshCellList(bool includeNew)
        {
            Tree = BuildTree(includeNew);
            NotifyIncludedChanged();
        }
        /// <summary>
        /// Cells no longer in the tree are skipped.
        /// </summary>
        public void UpdateIncludeFromStored(Dictionary<VMTrackedCell, bool> trackedCellsInclude)
        {
            foreach (var cell in trackedCellsInclude.Keys)
            {
                var node = FindNodeForCell(cell);
                if (node != null)
                {
                    node.IsIncluded = trackedCellsInclude[cell];
                }
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Runs while the old Tree is still assigned, which BuildTreeForCell relies on to copy old
        /// flags. Roots are cells without a parent, ordered by FamilyNumber and then
        /// ChildOrderNumber.
        /// </summary>
        VMCellSelectionTreeNode BuildTree(bool includeNew)
        {
            mSuppressIncludedNotify = true;
            var tree = new VMCellSelectionTreeNode(null);
            var topLevels = mAllTrackedCells.Where(c => !c.HasParent).OrderBy(c => c.FamilyNumber).ThenBy(c => c.Model.ChildOrderNumber);
            foreach (var topLevel in topLevels)
            {
                tree.AddChild(BuildTreeForCell(topLevel, includeNew));
            }
            mSuppressIncludedNotify = false;
            return tree;
        }

        /// <summary>
        /// Builds children first, so the new child list exists before it is compared with the old
        /// node's. The new node takes the old node's flag. Its children are forced to that flag
        /// when the old node was an included leaf or has a child missing from the new list.
        /// Example: an included leaf A that now has children B and C gives B and C included even
        /// with includeNew false.
        /// </summary>
        VMCellSelectionTreeNode BuildTreeForCell(VMTrackedCell cell, bool includeNew)
        {
            var node = new VMCellSelectionTreeNode(cell) { IsIncluded = includeNew };
            foreach (var child in cell.Children.OrderBy(c => c.Model.ChildOrderNumber))
            {
                var childNode = BuildTreeForCell(child, includeNew);
                node.AddChild(childNode);
            }

            var existingNode = FindNodeForCell(cell);
            if (existingNode != null)
            {
                node.IsIncluded = existingNode.IsIncluded;
                var oldChildMissing = existingNode.Children.Any() && !existingNode.Children.Select(c => c.Cell).All(c => node.Children.Select(ch => ch.Cell).Contains(c));
                if ((!existingNode.Children.Any() && existingNode.IsIncluded) || oldChildMissing)
                {
                    node.Children.ForEach(c => c.IsIncluded = node.IsIncluded);
                }
            }

            // Subscribed after the flags above are set. The children were subscribed earlier,
            // which is why the build runs under suppression.
            node.PropertyChanged += HandleNodePropertyChanged;

            return node;
        }

        /// <summary>
        /// Linear search over every node by reference to the cell; returns null for a null cell or
        /// before the tree exists.
        /// </summary>
        VMCellSelectionTreeNode FindNodeForCell(VMTrackedCell cell)
        {
            if (cell != null && Tree != null)
            {
                return Tree.AllChildren().FirstOrDefault(c => c.Cell == cell);
            }
            return null;
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// IsChangingIncluded turning true starts suppression; turning false sends one notification
        /// if suppression was active. Highlight takes the first highlighted node.
        /// </summary>
        void HandleTreePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VMCellSelectionTreeNode.IsChangingIncluded))
            {
                if (Tree.IsChangingIncluded)
                {
                    mSuppressIncludedNotify = true;
                }
                else
                {
                    if (mSuppressIncludedNotify)
                    {
                        mSuppressIncludedNotify = false;
                        NotifyIncludedChanged();
                    }
                }
            }
            else if (e.PropertyName == nameof(VMCellSelectionTreeNode.ChildIsHighlighted))
            {
                HighlightedTrackedCell = Tree.AllChildren().FirstOrDefault(c => c.IsHighlighted)?.Cell;
            }
            else if (e.PropertyName == nameof(VMCellSelectionTreeNode.SelectedNode))
            {
                SelectedTrackedCell = Tree.SelectedNode?.Cell;
            }
        }

        /// <summary>
        /// Each single include change notifies unless suppressed.
        /// </summary>
        void HandleNodePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VMCellSelectionTreeNode.IsIncluded))
            {
                NotifyIncludedChanged();
            }
        }

        /// <summary>
        /// Refresh re-runs the filter for every cell before subscribers are told.
        /// </summary>
        void NotifyIncludedChanged()
        {
            if (!mSuppressIncludedNotify)
            {
                IncludedTrackedCellsView.Refresh();
                IncludedCellsUpdated?.Invoke();
            }
        }
        #endregion
    }

    public class CellIncludedInSelectionConverter : IMultiValueConverter
    {
        /// <summary>
        /// Returns the include flag for a VMTrackedCell followed by a VMCellSelection, and false
        /// for anything else.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values != null && values.Length == 2)
            {
                if (values[0] is VMTrackedCell cell && 
                    values[1] is VMCellSelection selections)
                {
                    return selections.IsIncluded(cell);
                }
            }
            return false;
        }

        public object[] ConvertBack(object values, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
