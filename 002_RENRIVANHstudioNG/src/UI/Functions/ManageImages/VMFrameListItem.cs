using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ManageImages
{
    /// <summary>
    /// One analysed frame of a capture position: whether it is included, and its threshold
    /// offset. A frame shared by several datasets has one item per dataset, kept alike by the
    /// viewer.
    /// </summary>
    public class VMFrameListItem : VMBase
    {
        private readonly VMExperimentContentTreePosition mPosition;
        private bool? mIsChecked;
        private bool mIsCheckedReadonly;
        private int mThresholdOffset;

        public ExperimentFrame Frame { get; }

        public VMExperimentContentTreePosition Position => mPosition;

        public string Title => "Timepoint " + Frame.TimeIndex;

        public bool? IsChecked
        {
            get => mIsChecked;
            set
            {
                SetIsChecked(value, true);
                mPosition.ParentTree.IncludeClicked = true;
                mPosition.ParentTree.UpdateSharedFrames(new System.Collections.Generic.List<VMFrameListItem> { this });
            }
        }

        public bool IsCheckedReadonly { get => mIsCheckedReadonly; set => SetProperty(ref mIsCheckedReadonly, value); }

        public int ThresholdOffset
        {
            get => mThresholdOffset;
            set
            {
                if (SetProperty(ref mThresholdOffset, value))
                {
                    mPosition.ParentTree.UpdateChangedState();
                }
            }
        }

        public VMFrameListItem(DatasetContentTreeNode frameNode, VMExperimentContentTreePosition position)
        {
            Frame = frameNode.Frame;
            mPosition = position;
            mIsChecked = frameNode.Included;
            mThresholdOffset = frameNode.ThresholdOffset;
        }

        /// <summary>
        /// With updateParent the position takes the combined state of its frames.
        /// </summary>
        public void SetIsChecked(bool? value, bool updateParent)
        {
            if (value == mIsChecked)
            {
                return;
            }
            mIsChecked = value;
            NotifyPropertyChanged(nameof(IsChecked));
            if (updateParent)
            {
                mPosition.VerifyCheckState();
            }
            mPosition.ParentTree.UpdateChangedState();
        }
    }
}
