/*
 * Base node of a lazily loaded, checkable database tree. Subclasses supply children by overriding
 * LoadChildren or by assigning Children. They shape the display through PopulateChild,
 * GetChildrenSortDescription and FilterChild. Each new Children collection or sort order rebuilds
 * ChildrenView. Selection is stored only on the root, which is found by walking Parent links, so
 * every node reads the same SelectedNode. A check change spreads down to the children and back up
 * through the parents, and every check change is also announced on the root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using RENRIVAN.UIBase;
using static RENRIVAN.HstudioNG.UI.Functions.Hstudio.VMRegularWorkspace;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Node of the database tree. The root has no parent and holds the selected node. Children are
    /// loaded on the first expand and shown sorted and filtered through ChildrenView. IsChecked is
    /// tri-state: null when the children differ.
    /// </summary>
    public class VMDatabaseTreeItem : VMBase, IDisposable
    {
        protected IUIServices mUIServices;
        protected object mOwnerVM;
        /// <summary>
        /// Backing field of IsPopulated, protected so subclasses can set it without raising a
        /// change notification.
        /// </summary>
        protected bool mIsPopulated;

        public VMDatabaseTree Browser { get; }

        public VMDatabaseTreeItem Parent { get; }

        /// <summary>
        /// Walks up the Parent chain on each read, so its cost grows with the node's depth.
        /// </summary>
        private VMDatabaseTreeItem Root => Parent == null ? this : Parent.Root;

        ObservableCollection<VMDatabaseTreeItem> mChildren = new ObservableCollection<VMDatabaseTreeItem>();
        public ObservableCollection<VMDatabaseTreeItem> Children
        {
            get => mChildren;
            // Assigning a collection counts as loaded, so a later expand does not call
            // LoadChildren. The view is rebuilt because the old one wraps the previous collection.
            protected set
            {
                mChildren = value;
                ChildrenLoaded = true;
                NotifyPropertyChanged();
                UpdateChildrenView();
            }
        }

        ICollectionView mChildrenView;
        public ICollectionView ChildrenView { get => mChildrenView; private set => SetProperty(ref mChildrenView, value); }

        public bool ChildrenLoaded { get; private set; }

        SortOrder mChildrenSortOrder = SortOrder.None;
        public SortOrder ChildrenSortOrder
        {
            get => mChildrenSortOrder;
            set
            {
                if (SetProperty(ref mChildrenSortOrder, value))
                {
                    UpdateChildrenView();
                }
            }
        }

        /// <summary>
        /// Only the root's instance of this field is read or written; on other nodes it stays null.
        /// </summary>
        VMDatabaseTreeItem mSelectedNode;
        /// <summary>
        /// Held by the root only.
        /// </summary>
        public VMDatabaseTreeItem SelectedNode
        {
            get => Root.mSelectedNode;
            private set
            {
                var root = Root;
                if (root.mSelectedNode != value)
                {
                    root.mSelectedNode = value;
                    root.NotifyPropertyChanged(nameof(SelectedNode));
                }
            }
        }

        bool mIsSelected;
        public bool IsSelected
        {
            get => mIsSelected;
            set
            {
                if (SetProperty(ref mIsSelected, value))
                {
                    // Selecting a node makes it the root's selection. Deselecting clears the
                    // root's selection only if this node is the one held, so deselecting an older
                    // node leaves a newer selection in place.
                    if (value)
                    {
                        SelectedNode = this;
                    }
                    else if (SelectedNode == this)
                    {
                        SelectedNode = null;
                    }
                }
            }
        }

        bool mIsExpanded;
        public bool IsExpanded
        {
            get => mIsExpanded;
            set
            {
                // Expanding an already expanded node does nothing. Collapsing only clears the flag
                // and keeps the loaded children, so a later expand skips loading but calls
                // PopulateChild for each child again.
                if (value && !mIsExpanded)
                {
                    Expand();
                }
                else if (!value)
                {
                    SetProperty(ref mIsExpanded, false, nameof(IsExpanded));
                }
            }
        }

        /// <summary>
        /// Starts unchecked; null means the children are in mixed states.
        /// </summary>
        bool? mIsChecked = false;
        public bool? IsChecked
        {
            get => mIsChecked;
            set => SetIsChecked(value, true, true);
        }

        public bool IsCheckedOrPartlyChecked => IsChecked != false;

        bool mIsCut;
        public bool IsCut { get => mIsCut; set => SetProperty(ref mIsCut, value); }

        bool mIsEnabled = true;
        public bool IsEnabled { get => mIsEnabled; set => SetProperty(ref mIsEnabled, value); }

        bool mIsLoading;
        public bool IsLoading { get => mIsLoading; set => SetProperty(ref mIsLoading, value); }

        public bool IsPopulated { get => mIsPopulated; set => SetProperty(ref mIsPopulated, value); }

        public VMDatabaseTreeItem(VMDatabaseTree browser, VMDatabaseTreeItem parent, IUIServices uiServices, object ownerVM)
        {
            Browser = browser;
            Parent = parent;
            mUIServices = uiServices;
            mOwnerVM = ownerVM;
            // Builds an initial view over the empty collection so ChildrenView is set before any
            // expand. The virtual GetChildrenSortDescription runs here, before a subclass
            // constructor body has run.
            UpdateChildrenView();
        }

        public virtual void Dispose()
        {
            // Recurses through the children, so disposing the root disposes the whole loaded tree.
            foreach (var child in Children)
            {
                child.Dispose();
            }
        }

        /// <summary>
        /// Shows the children again, e.g. after the content changed.
        /// </summary>
        public virtual void Reload(VMBase content = null)
        {
            // Only re-applies filter and sort on the existing view. The children are not reloaded,
            // and content is not used here.
            ChildrenView?.Refresh();
        }

        protected virtual void Expand()
        {
            DoExpand();
        }

        /// <summary>
        /// Loads the children on the first expand and lets each child fill in its details.
        /// </summary>
        protected void DoExpand()
        {
            // Loads only while ChildrenLoaded is false. An override of LoadChildren must set it,
            // by calling the base or by assigning Children, or the load repeats on every expand.
            if (!ChildrenLoaded)
            {
                LoadChildren();
            }
            foreach (var child in Children)
            {
                PopulateChild(child);
            }
            // Raised after loading and populating, so a bound tree sees the node expanded only
            // once its children are in place.
            SetProperty(ref mIsExpanded, true, nameof(IsExpanded));
        }

        protected virtual void LoadChildren()
        {
            ChildrenLoaded = true;
        }

        protected virtual void PopulateChild(VMDatabaseTreeItem child) { }

        /// <summary>
        /// Null keeps the children in their order.
        /// </summary>
        protected virtual List<SortDescription> GetChildrenSortDescription(SortOrder order)
        {
            return null;
        }

        protected virtual bool FilterChild(VMDatabaseTreeItem child)
        {
            return true;
        }

        private void UpdateChildrenView()
        {
            // The filter calls FilterChild per child when the view filters. A changed filter
            // result shows only after Refresh, e.g. through Reload.
            var view = new ListCollectionView(mChildren) { Filter = o => FilterChild((VMDatabaseTreeItem)o) };
            // Sort descriptions are added in list order, so the first one is the primary sort key.
            GetChildrenSortDescription(ChildrenSortOrder)?.ForEach(d => view.SortDescriptions.Add(d));
            ChildrenView = view;
        }

        /// <summary>
        /// A set value goes down to every child; the parents then take the combined state of their
        /// children. The root announces every change, so the tree hears of it in one place.
        /// </summary>
        protected void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // An equal value stops here, which also ends the upward recursion once a parent's
            // state no longer changes.
            if (value == mIsChecked)
            {
                return;
            }
            mIsChecked = value;
            // Null is never pushed down, so a mixed state set on a node leaves its children as
            // they are. Children get updateParent false so they don't each recompute this node's
            // state.
            if (updateChildren && value.HasValue)
            {
                foreach (var child in Children)
                {
                    child.SetIsChecked(value, true, false);
                }
            }
            if (updateParent && Parent != null)
            {
                // This node's new value is already stored, so the parent takes the single state
                // shared by all its children, else null. For example, children true, true, false
                // give null, and all true gives true. The parent gets updateChildren false so its
                // children are not overwritten, and updateParent true so the change climbs
                // further.
                var states = Parent.Children.Select(c => c.IsChecked).Distinct().ToList();
                Parent.SetIsChecked(states.Count == 1 ? states[0] : null, false, true);
            }
            NotifyPropertyChanged(nameof(IsChecked));
            NotifyPropertyChanged(nameof(IsCheckedOrPartlyChecked));
            // The root's IsChecked notification fires for every change anywhere in the tree, even
            // when the root's own value did not change, so one listener on the root sees every
            // check edit.
            if (Root != this)
            {
                Root.NotifyPropertyChanged(nameof(IsChecked));
            }
        }
    }
}
