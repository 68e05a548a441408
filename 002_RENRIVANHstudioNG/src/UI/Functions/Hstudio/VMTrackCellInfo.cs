using RENRIVAN.UIBase;
using System;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// ViewModel to hold tracking information for an overlay (like on hover).
    /// </summary>
    public class VMTrackCellInfo : VMBase
    {
        private VMTrackedCellInFrame mTrackedPoint;
        private bool mShowData;
        private string mHeadline;

        /// <summary>
        /// The frame point to represent.
        /// </summary>
        public VMTrackedCellInFrame TrackedPoint
        {
            get { return mTrackedPoint; }

            set
            {
                mTrackedPoint = value;
                NotifyPropertyChanged("TrackedPoint");
                // ShowData depends on the tracked point, so it is re-announced whenever the point
                // changes.
                NotifyPropertyChanged("ShowData");
            }
        }

        /// <summary>
        /// Flags if the data shall be shown.
        /// </summary>
        public bool ShowData
        {
            // True only if the flag is set and a point exists. Setting true while the point is
            // null still reads false.
            get { return mShowData && mTrackedPoint != null; }

            set
            {
                mShowData = value;
                NotifyPropertyChanged("ShowData");
            }
        }

        /// <summary>
        /// Headline to show with the texts.
        /// </summary>
        public string Headline
        {
            get { return mHeadline; }

            set
            {
                mHeadline = value;
                NotifyPropertyChanged("Headline");
                // HasHeadline reads false for both null and an empty string.
                NotifyPropertyChanged("HasHeadline");
            }
        }

        /// <summary>
        /// Flags if the headline contains text.
        /// </summary>
        public bool HasHeadline => mHeadline != null && mHeadline.Length > 0;
    }
}
