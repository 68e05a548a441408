/*
 * Shows a region-based label, adding to the general label behaviour in VMLabel the region's
 * outline points and the two cell features that form its axes.
 */
using System.Collections.Generic;
using System.Windows;
using RENRIVAN.UIBase;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMFeatureRegionLabel : VMLabel
    {
        private FeatureRegionLabel mModel = null;
        private VMCellFeature mXFeature;
        private VMCellFeature mYFeature;

        #region Properties

        public VMCellFeature XFeature
        {
            get
            {
                return mXFeature;
            }
        }

        public VMCellFeature YFeature
        {
            get
            {
                return mYFeature;
            }
        }

        public List<Point> Points
        {
            get
            {
                return mModel.Region.Points;
            }
        }

        #endregion

        #region Construction

        /// <summary>
        /// The X and Y feature view models are created once, from the region's features at
        /// construction time.
        /// </summary>
        public VMFeatureRegionLabel(FeatureRegionLabel label)
            : base(label)
        {
            mModel = label;

            mXFeature = new VMCellFeature(mModel.Region.XFeature);
            mYFeature = new VMCellFeature(mModel.Region.YFeature);
        }
        
        #endregion
    }
}
