/*
 * Exposes a FramePosition's IDs and well name read-only, and adds selection and highlight flags
 * for lists and vessel drawings.
 */
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// A capture position of an experiment, selectable and highlightable in lists and vessel
    /// drawings.
    /// </summary>
    public class VMFramePosition : VMBase
    {
        private bool mIsSelected;
        private bool mIsHighlighted;

        public FramePosition Model { get; }
        public int ID => Model.ID;
        public int WellID => Model.WellID;
        public string WellName => Model.WellName;
        public int NumberInWell => Model.NumberInWell;
        /// <summary>
        /// NumberInWell counts from zero but is shown from one. For example, position 0 in well
        /// "B3" reads "B3 - 1".
        /// </summary>
        public string Name => WellName + " - " + (NumberInWell + 1);

        public bool IsSelected
        {
            get { return mIsSelected; }
            set { SetProperty(ref mIsSelected, value); }
        }

        public bool IsHighlighted
        {
            get { return mIsHighlighted; }
            set { SetProperty(ref mIsHighlighted, value); }
        }

        public VMFramePosition(FramePosition position)
        {
            Model = position;
        }
    }
}
