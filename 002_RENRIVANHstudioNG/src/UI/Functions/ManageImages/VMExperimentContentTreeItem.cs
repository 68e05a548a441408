/*
 * Experiment content is shown as a checkable tree of view-model nodes: treatment, well and
 * position nodes derive from one abstract base that holds check, selection, expansion and
 * highlight state. Each node adds itself to its parent's Children in its constructor, so parents
 * must be built before their children. A check change travels down through SetIsChecked and back
 * up through the parent's VerifyCheckState, which derives a mixed (null) state when children
 * disagree. Frame data flows the other way: AllFrames falls back to the parent, while non-leaf
 * FrameListItems are gathered from the children. Every node reports selection and check changes to
 * the shared VMExperimentContentViewer in ParentTree.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace RENRIVAN.HstudioNG.UI.Functions.ManageImages
{
    /// <summary>
    /// Base node; ordering by Name lets siblings sort alphanumerically through IComparable.
    /// </summary>
    public abstract class VMExperimentContentTreeItem : VMBase, IComparable<VMExperimentContentTreeItem>
    {
        /// <summary>
        /// Null means mixed: VerifyCheckState produces it when children differ or when there are no
        /// children at all.
        /// </summary>
        protected bool?                                        mIsChecked;
        private   bool                                         mIsSelected;
        /// <summary>
        /// Own frames; an empty or null value makes AllFrames defer to the parent.
        /// </summary>
        protected IEnumerable<ExperimentFrame>                 mAllFrames;
        /// <summary>
        /// Cache of frame items; the base getter fills it from children on first non-empty read.
        /// </summary>
        protected ObservableCollection<VMFrameListItem>        mFrameListItems;
        private   bool                                         mIsHighlighted;
        private   bool                                         mIsSiblingHighlighted;
        private   bool                                         mIsExpanded;
        private   bool                                         mIsCheckedReadonly;

        public int CompareTo(VMExperimentContentTreeItem other)
        {
            // Orders siblings by Name using the alphanumeric comparer. A null other compares as
            // equal.
            if (other != null)
            {
                return new CommonUtils.AlphanumComparer().Compare(Name, other.Name);
            }
            else
            {
                return 0;
            }
        }

        public abstract VMExperimentContentTreeItem Parent { get; }

        public VMExperimentContentViewer ParentTree { get; protected set; }

        public virtual string Name { get; protected set; }

        /// <summary>
        /// The argument is ignored, so the action can be bound to any event that passes a
        /// parameter.
        /// </summary>
        public Action<object> HighlightOnAction => _ => { IsHighlighted = true; };

        public Action<object> HighlightOffAction => _ => { IsHighlighted = false; };

        public virtual bool IsHighlighted
        {
            get => mIsHighlighted;
            set => SetProperty(ref mIsHighlighted, value);
        }

        public virtual bool IsSiblingHighlighted
        {
            get => mIsSiblingHighlighted;
            set => SetProperty(ref mIsSiblingHighlighted, value);
        }

        public Action<object> IsSelectedAction => _ => { IsSelected = true; };


        /// <summary>
        /// Setting the current value does nothing; a real change goes through DoExpand or
        /// DoCollapse.
        /// </summary>
        public bool IsExpanded
        {
            get => mIsExpanded;
            set
            {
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
        /// <summary>
        /// A null or empty own list returns the parent's frames, recursively up to the first
        /// ancestor that has some; a root with no frames returns its own null or empty value.
        /// </summary>
        public virtual IEnumerable<ExperimentFrame> AllFrames
        {
            get
            {
                if (mAllFrames == null || mAllFrames.Count() == 0)
                {
                    if (Parent != null)
                    {
                        return Parent.AllFrames;
                    }
                }

                return mAllFrames;
            }
            set { mAllFrames = value; }
        }

        public virtual string DisplayString => Name;

        /// <summary>
        /// While the cache is empty, it is rebuilt by concatenating each child's FrameListItems, so
        /// a well with positions holding 3 and 2 items yields 5. If every child is empty the cache
        /// stays empty and the walk repeats on each read.
        /// </summary>
        public virtual ObservableCollection<VMFrameListItem> FrameListItems
        {
            get
            {
                if (mFrameListItems.Count == 0)
                {
                    foreach (var child in Children)
                    {
                        // A new collection is created per child, so a collection returned earlier
                        // is not the one later reads return.
                        mFrameListItems = new ObservableCollection<VMFrameListItem>(mFrameListItems.Concat(child.FrameListItems));
                    }
                }

                return mFrameListItems;
            }
        }

        public virtual ObservableCollection<VMExperimentContentTreeItem> Children { get; private set; }

        /// <summary>
        /// UpdatePositionFrameList runs on every assignment of true, even when the node was already
        /// selected, so re-selecting refreshes the frame list.
        /// </summary>
        public virtual bool IsSelected
        {
            get => mIsSelected;
            set
            {
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }

                if (mIsSelected)
                {
                    ParentTree.UpdatePositionFrameList(this);
                }
            }
        }

        /// <summary>
        /// User-facing setter: propagates both down and up, then flags the tree that inclusion was
        /// clicked.
        /// </summary>
        public virtual bool? IsChecked
        {
            get => mIsChecked;
            set
            {
                SetIsChecked(value, updateChildren: true, updateParent: true);
                ParentTree.IncludeClicked = true;
            }
        }

        /// <summary>
        /// A change cascades recursively through all descendants; setting the same value stops the
        /// cascade.
        /// </summary>
        public virtual bool IsCheckedReadonly
        {
            get => mIsCheckedReadonly;
            set
            {
                if (SetProperty(ref mIsCheckedReadonly, value))
                {
                    Children.ForEach(c => { c.IsCheckedReadonly = value; });
                }
            }
        }

        public VMExperimentContentTreeItem()
        {
            Children = new ObservableCollection<VMExperimentContentTreeItem>();
            mFrameListItems = new ObservableCollection<VMFrameListItem>();
        }

        /// <summary>
        /// Runs the parameterless constructor first so Children and the frame cache exist before
        /// anything is added.
        /// </summary>
        public VMExperimentContentTreeItem(string name, VMExperimentContentViewer parentTree) : this()
        {
            Name = name;
            ParentTree = parentTree;
        }

        /// <summary>
        /// Derives this node's state from its children: all equal gives that value, any difference
        /// gives null. For example, true, true, false yields null after the third child. It only
        /// updates upward, so children keep their own states.
        /// </summary>
        public virtual void VerifyCheckState()
        {
            bool? state = null;

            for (int i = 0; i < Children.Count; ++i)
            {
                bool? current = Children[i].IsChecked;

                if (i == 0)
                {
                    state = current;
                }
                else
                {
                    if (state != current)
                    {
                        state = null;
                        break;
                    }
                }
            }

            SetIsChecked(state, updateChildren: false, updateParent: true);
        }

        /// <summary>
        /// Expanding a node also expands its parent; the parent's setter stops at the first
        /// ancestor that is already expanded.
        /// </summary>
        protected void DoExpand()
        {
            mIsExpanded = true;
            NotifyPropertyChanged("IsExpanded");
            if (Parent != null)
            {
                Parent.IsExpanded = true;
            }
        }

        protected void DoCollapse()
        {
            mIsExpanded = false;
            NotifyPropertyChanged("IsExpanded");
        }

        /// <summary>
        /// The early return on an unchanged value ends the recursion in both directions. A null
        /// value is never pushed down, since mixed is only a derived state. Children are updated
        /// with updateParent false, so this node's parent is re-verified once, not once per child.
        /// Each node reached with updateChildren also reports its frame items to
        /// UpdateSharedFrames, and the notification comes last, after the whole subtree is
        /// consistent.
        /// </summary>
        protected virtual void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == mIsChecked)
            {
                return;
            }

            mIsChecked = value;

            if (updateChildren && mIsChecked.HasValue)
            {
                Children.ForEach(c => { c.SetIsChecked(mIsChecked, true, false); });
                ParentTree.UpdateSharedFrames(FrameListItems.ToList());
            }

            if (updateParent && Parent != null)
            {
                Parent.VerifyCheckState();
            }

            NotifyPropertyChanged("IsChecked");
        }
    }

    /// <summary>
    /// Leaf node for one frame position; it holds its frame list items directly instead of
    /// gathering them from children.
    /// </summary>
    public class VMExperimentContentTreePosition : VMExperimentContentTreeItem
    {
        private DatasetContentTreeNode mContentTreeNode;
        private IDataset               mDataset;

        public VMFramePosition Position { get; }

        public override string DisplayString => Name;

        public IDataset Dataset
        {
            get => mDataset;
            set
            {
                mDataset = value;
            }
        }

        /// <summary>
        /// Separate from the base field, so the base IsSelected logic is not used for positions.
        /// </summary>
        private bool mIsSelected;

        /// <summary>
        /// Unlike the base, acts only on a real change; selecting also expands the node and its
        /// ancestors before the frame list is refreshed.
        /// </summary>
        public override bool IsSelected
        {
            get { return mIsSelected; }
            set
            {
                if (mIsSelected != value)
                {
                    mIsSelected = value;

                    if (mIsSelected)
                    {
                        IsExpanded = true;
                        ParentTree.UpdatePositionFrameList(this);
                    }

                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Returns the own items without the base aggregation from children.
        /// </summary>
        public override ObservableCollection<VMFrameListItem> FrameListItems => mFrameListItems;

        /// <summary>
        /// Highlight is stored on the VMFramePosition, so other views bound to it see the same
        /// state.
        /// </summary>
        public override bool IsHighlighted
        {
            get => Position.IsHighlighted;
            set
            {
                if (Position.IsHighlighted != value)
                {
                    Position.IsHighlighted = value;
                    NotifyPropertyChanged("IsHighlighted");
                }
            }
        }

        public override VMExperimentContentTreeItem Parent { get; }

        /// <summary>
        /// Besides descendants, the read-only flag is also copied to every frame item.
        /// </summary>
        public override bool IsCheckedReadonly
        {
            get => base.IsCheckedReadonly;
            set
            {
                base.IsCheckedReadonly = value;
                FrameListItems.ForEach(i => { i.IsCheckedReadonly = IsCheckedReadonly; });
            }
        }

        /// <summary>
        /// The display name is one-based: NumberInWell 0 gives "1".
        /// </summary>
        public VMExperimentContentTreePosition(VMFramePosition position, VMExperimentContentTreeItem parent, VMExperimentContentViewer parentTree, IDataset dataset,
                                               DatasetContentTreeNode contentTreeNode) : base((position.NumberInWell + 1).ToString(), parentTree)
        {
            Position = position;
            Parent = parent;
            if (Parent != null)
            {
                Parent.Children.Add(this);
            }

            mDataset = dataset;
            mIsSelected = false;

            mContentTreeNode = contentTreeNode;

            // Lets a selection made on the position elsewhere select this tree node.
            position.PropertyChanged += HandlePositionPropertyChanged;
        }

        /// <summary>
        /// Position.IsSelected acts as a one-shot trigger: it is forwarded to this node and then
        /// reset to false, and the check on Position.IsSelected keeps that reset from selecting
        /// again.
        /// </summary>
        private void HandlePositionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                if (Position.IsSelected)
                {
                    IsSelected           = true;
                    Position.IsSelected = false;
                }
            }
        }

        /// <summary>
        /// The new item takes its checked state from the frame node's Included value and copies
        /// this node's read-only flag.
        /// </summary>
        public void AddFrameListItem(DatasetContentTreeNode frameNode)
        {
            var newItem = new VMFrameListItem(frameNode, this);

            FrameListItems.Add(newItem);

            newItem.IsChecked         = frameNode.Included;
            newItem.IsCheckedReadonly = IsCheckedReadonly;
        }

        /// <summary>
        /// Same rule as the base, but over frame items: uniform gives that value, mixed or none
        /// gives null.
        /// </summary>
        public override void VerifyCheckState()
        {
            bool? state = null;

            for (int i = 0; i < FrameListItems.Count; ++i)
            {
                bool? current = FrameListItems[i].IsChecked;

                if (i == 0)
                {
                    state = current;
                }
                else
                {
                    if (state != current)
                    {
                        state = null;
                        break;
                    }
                }
            }

            SetIsChecked(state, updateChildren: false, updateParent: true);
        }

        /// <summary>
        /// Pushes a definite value to every frame item instead of Children, then updates shared
        /// frames and the parent as the base does.
        /// </summary>
        protected override void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == mIsChecked)
            {
                return;
            }

            mIsChecked = value;

            if (updateChildren && mIsChecked.HasValue)
            {
                FrameListItems.ForEach(i => { i.SetIsChecked(mIsChecked, false); });
                ParentTree.UpdateSharedFrames(FrameListItems.ToList());
            }

            if (updateParent && Parent != null)
            {
                Parent.VerifyCheckState();
            }

            NotifyPropertyChanged("IsChecked");
        }
    }

    /// <summary>
    /// Treatment node; its highlight also lights the wells where the treatment is active.
    /// </summary>
    public class VMExperimentContentTreeTreatment : VMExperimentContentTreeItem
    {
        private List<VMWell> mActiveWells;
        private VMTreatment  mTreatment;

        public VMTreatment Treatment
        {
            get => mTreatment;
            set => SetProperty(ref mTreatment, value);
        }

        /// <summary>
        /// Returns only its own frames, with no fallback to the parent.
        /// </summary>
        public override IEnumerable<ExperimentFrame> AllFrames => mAllFrames;

        public override VMExperimentContentTreeItem Parent { get; }

        public override bool IsHighlighted
        {
            get => Treatment.IsHighlighted;
            set
            {
                if (Treatment.IsHighlighted != value)
                {
                    Treatment.IsHighlighted = value;

                    mActiveWells.ForEach(w => { w.IsHighlighted = value; });

                    NotifyPropertyChanged("IsHighlighted");
                }
            }
        }

        public VMExperimentContentTreeTreatment(VMTreatment treatment, IEnumerable<VMWell> activeTreatmentWells, VMExperimentContentTreeExperiment parent,
                                                VMExperimentContentViewer parentTree, IDataset dataset) : base(treatment.Title, parentTree)
        {
            mTreatment   = treatment;
            // Copies the given wells into a list so they can be walked on each highlight change.
            mActiveWells = new List<VMWell>(activeTreatmentWells);
            Parent       = parent;
            // Frames come from the dataset passed in, fetched once at construction.
            AllFrames    = dataset.GetDatasetFrames(false);
            if (Parent != null)
            {
                Parent.Children.Add(this);
            }
        }
    }

    /// <summary>
    /// Well node; highlight state lives on the VMWell itself.
    /// </summary>
    public class VMExperimentContentTreeWell : VMExperimentContentTreeItem
    {
        public override VMExperimentContentTreeItem Parent { get; }

        public VMWell Well { get; }

        public override bool IsHighlighted
        {
            get => Well.IsHighlighted;
            set
            {
                if (Well.IsHighlighted != value)
                {
                    Well.IsHighlighted = value;

                    NotifyPropertyChanged("IsHighlighted");
                }
            }
        }

        public VMExperimentContentTreeWell(VMWell well, VMExperimentContentTreeItem parent, VMExperimentContentViewer parentTree) : base(well.Name, parentTree)
        {
            Well = well;

            Parent = parent;
            if (Parent != null)
            {
                Parent.Children.Add(this);
            }
        }
    }
}
