/*
 * Wraps a capture position for the image viewer tree, with a display name, what its well was
 * given, its frames as filled in by VMImageView, and an IsSelected flag whose changes make
 * VMImageView rebuild its frame list.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ImageViewer
{
    /// <summary>
    /// A capture position in the image viewer's tree, with what was given to its well.
    /// </summary>
    public class VMImageViewPosition : VMBase
    {
        public FramePosition Model { get; }

        public string WellName => Model.WellName;

        /// <summary>
        /// NumberInWell is shown one-based: a position with NumberInWell 0 in well A1 is named "A1
        /// - 1".
        /// </summary>
        public int NumberInWellPlusOne => Model.NumberInWell + 1;

        public string Name => WellName + " - " + NumberInWellPlusOne;

        public VMPositionOwner Owner { get; } = new VMPositionOwner();

        public List<VMImageViewFrame> Frames { get; } = new List<VMImageViewFrame>();

        bool mIsSelected;
        public bool IsSelected { get => mIsSelected; set => SetProperty(ref mIsSelected, value); }

        public VMImageViewPosition(FramePosition position)
        {
            Model = position;
        }
    }
}
