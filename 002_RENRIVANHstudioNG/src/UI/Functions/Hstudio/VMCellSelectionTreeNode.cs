/*
 * Models one node of a tree of tracked cells, with a three-state inclusion checkbox, highlight,
 * selection and expansion state for binding. Each node stores only its own IsIncluded flag. The
 * three-state IsNodeIncluded is computed from that flag and the children's states, and child
 * PropertyChanged events are relayed upward so ancestors re-raise their derived properties.
 * Setting IsNodeIncluded or calling IncludeTree/ExcludeTree cascades downward, while selection and
 * expansion propagate upward through Parent. Parent is assigned by AddChild, so nodes must be
 * attached that way for the upward paths to reach the root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using RENRIVAN.UIBase;
using RENRIVAN.Common;
using RENRIVAN.WPFElements;
using RENRIVAN.ImageApplications;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMCellSelectionTreeNode : VMBase
    {
        protected ObservableCollection<VMCellSelectionTreeNode> mChildren = new ObservableCollection<VMCellSelectionTreeNode>();

        public VMTrackedCell Cell { get; }
        /// <summary>
        /// Assigned by AddChild; a null value marks a root, where the upward walks for selection,
        /// expansion and IncludeTree/ExcludeTree stop.
        /// </summary>
        public VMCellSelectionTreeNode Parent { get; set; }
        public ObservableCollection<VMCellSelectionTreeNode> Children { get => mChildren; }

        private bool mIsIncluded;
        public bool IsIncluded
        {
            get => mIsIncluded;
            set
            {
                // The four derived inclusion properties are re-announced only on an actual change,
                // since all of them are computed from this flag.
                if (SetProperty(ref mIsIncluded, value))
                {
                    NotifyPropertyChanged("IsNodeIncluded");
                    NotifyPropertyChanged("IsFullyIncluded");
                    NotifyPropertyChanged("IsPartiallyIncluded");
                    NotifyPropertyChanged("IsNotIncluded");
                }
            }
        }
        public bool? IsNodeIncluded
        {
            // Parses as (included && all children true) ? true : ((!included && all children
            // false) ? false : null). A leaf has no children, so All is true and the result
            // reduces to IsIncluded. A checked node with one checked and one unchecked child
            // yields null, which means partial.
            get => IsIncluded && Children.All((c) => c.IsNodeIncluded == true) ? true : false || !IsIncluded && Children.All((c) => c.IsNodeIncluded == false) ? false : (bool?)null;
            set
            {
                // Assigning null clears only this node's own flag and leaves the children
                // unchanged; true or false is pushed recursively to every descendant.
                bool newVal = value ?? false;

                IsChangingIncluded = true;
                IsIncluded = newVal;
                if (value != null)
                {
                    Children.ForEach((c) => c.IsNodeIncluded = newVal);
                }
                IsChangingIncluded = false;

                // Raised after the cascade so bound views re-read the final computed state, even
                // when IsIncluded's setter raised nothing because the flag was already equal.
                NotifyPropertyChanged("IsNodeIncluded");
            }
        }
        public bool IsFullyIncluded => IsNodeIncluded == true;
        public bool IsPartiallyIncluded => IsNodeIncluded == null;
        public bool IsNotIncluded => IsNodeIncluded == false;

        private bool mIsChangingIncluded;
        /// <summary>
        /// Reads true while this node or any descendant has its flag set, so a root can see that a
        /// cascade is running anywhere below it.
        /// </summary>
        public bool IsChangingIncluded { get => mIsChangingIncluded || Children.Any((c) => c.IsChangingIncluded == true); set => SetProperty(ref mIsChangingIncluded, value); }

        /// <summary>
        /// The parameter is ignored; these wrap highlighting as callbacks that take an object.
        /// </summary>
        public Action<object> HighlightOnAction => (_) => IsHighlighted = true;
        public Action<object> HighlightOffAction => (_) => IsHighlighted = false;
        /// <summary>
        /// Checks direct children only, but HandleChildPropertyChanged relays ChildIsHighlighted
        /// changes upward, so ancestors are also notified of deeper highlights.
        /// </summary>
        public bool ChildIsHighlighted => Children.Any((c) => c.IsHighlighted);
        private bool mIsHighlighted;
        public bool IsHighlighted { get => mIsHighlighted; set => SetProperty(ref mIsHighlighted, value); }

        private bool mIsExpanded;
        public bool IsExpanded
        {
            get => mIsExpanded;
            set
            {
                // Expanding goes through DoExpand, which also expands every ancestor; collapsing
                // affects this node only.
                if (mIsExpanded != value)
                {
                    if (value)
                    {
                        DoExpand();
                    }
                    else
                    {
                        DoCollapse();
                    }
                }
            }
        }

        private bool mIsSelected;
        /// <summary>
        /// Each change is pushed up the Parent chain so every ancestor's SelectedNode tracks the
        /// selected descendant.
        /// </summary>
        public bool IsSelected { get => mIsSelected; set { if(SetProperty(ref mIsSelected, value)) UpdateSelectedNode(this, mIsSelected); } }

        private VMCellSelectionTreeNode mSelectedNode;
        public VMCellSelectionTreeNode SelectedNode
        {
            get => mSelectedNode;
            private set
            {
                SetProperty(ref mSelectedNode, value);
            }
        }

        private bool mIsEnabled = true;
        public bool IsEnabled { get => mIsEnabled; set => SetProperty(ref mIsEnabled, value); }

        public VMCellSelectionTreeNode(VMTrackedCell cell)
        {
            Cell = cell;
            // On any change the handler is detached and then reattached for each current child, so
            // no child is subscribed twice. The derived inclusion and highlight values are then
            // re-announced because the child set they depend on has changed.
            Children.CollectionChanged += (s, e) =>
            {
                foreach (var c in Children)
                {
                    c.PropertyChanged -= HandleChildPropertyChanged;
                    c.PropertyChanged += HandleChildPropertyChanged;
                }

                NotifyPropertyChanged("IsFullyIncluded");
                NotifyPropertyChanged("IsPartiallyIncluded");
                NotifyPropertyChanged("IsNotIncluded");
                NotifyPropertyChanged("IsNodeIncluded");
                NotifyPropertyChanged("ChildIsHighlighted");
            };
        }

        public void Dispose()
        {
            mChildren.ForEach((c) => c.Dispose());
        }

        public void AddChild(VMCellSelectionTreeNode child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        public void RemoveChild(VMCellSelectionTreeNode child)
        {
            Children.Remove(child);
        }

        /// <summary>
        /// Yields every descendant but not this node, with each child's subtree before the child
        /// itself; for root→A→A1 it yields A1, then A.
        /// </summary>
        public IEnumerable<VMCellSelectionTreeNode> AllChildren()
        {
            foreach (var child in Children)
            {
                foreach (var c in child.AllChildren())
                {
                    yield return c;
                }
                yield return child;
            }
        }

        /// <summary>
        /// Marks this node and, through calls with false, its whole subtree as included. Only this
        /// first call walks the ancestors, which get only their own flag set, so an ancestor with
        /// excluded children reads as partial.
        /// </summary>
        public void IncludeTree(bool includeParents)
        {
            IsChangingIncluded = true;
            IsIncluded = true;
            Children.ForEach((c) => c.IncludeTree(false));
            if (includeParents)
            {
                var parent = Parent;
                while(parent != null)
                {
                    parent.IsIncluded = true;
                    parent = parent.Parent;
                }
            }
            IsChangingIncluded = false;
        }

        /// <summary>
        /// Mirror of IncludeTree: ancestors lose only their own flag, so an ancestor with other
        /// included children reads as partial rather than unchecked.
        /// </summary>
        public void ExcludeTree(bool excludeParents)
        {
            IsChangingIncluded = true;
            IsIncluded = false;
            Children.ForEach((c) => c.ExcludeTree(false));
            if (excludeParents)
            {
                var parent = Parent;
                while (parent != null)
                {
                    parent.IsIncluded = false;
                    parent = parent.Parent;
                }
            }
            IsChangingIncluded = false;
        }

        /// <summary>
        /// Relays child changes under this node's own property names, so each ancestor level
        /// re-raises them in turn.
        /// </summary>
        private void HandleChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsNodeIncluded")
            {
                NotifyPropertyChanged("IsNodeIncluded");
                NotifyPropertyChanged("IsFullyIncluded");
                NotifyPropertyChanged("IsPartiallyIncluded");
                NotifyPropertyChanged("IsNotIncluded");
            }
            else if (e.PropertyName == "IsChangingIncluded")
            {
                NotifyPropertyChanged("IsChangingIncluded");
            }
            else if (e.PropertyName == "IsHighlighted" || e.PropertyName == "ChildIsHighlighted")
            {
                NotifyPropertyChanged("ChildIsHighlighted");
            }
        }

        /// <summary>
        /// Walks from this node up to the root. A deselect clears an ancestor's SelectedNode only
        /// if it still points at this item, so a newer selection elsewhere is kept.
        /// </summary>
        private void UpdateSelectedNode(VMCellSelectionTreeNode item, bool isSelected)
        {
            if (isSelected)
            {
                SelectedNode = item;
            }
            else if (SelectedNode == item)
            {
                SelectedNode = null;
            }
            if (Parent != null)
            {
                Parent.UpdateSelectedNode(item, isSelected);
            }
        }

        /// <summary>
        /// Sets the field directly, then recurses upward through Parent.IsExpanded so collapsed
        /// ancestors open and this node becomes visible.
        /// </summary>
        private void DoExpand()
        {
            mIsExpanded = true;
            NotifyPropertyChanged("IsExpanded");
            if (Parent != null)
            {
                Parent.IsExpanded = true;
            }
        }

        private void DoCollapse()
        {
            mIsExpanded = false;
            NotifyPropertyChanged("IsExpanded");
        }
    }
}
