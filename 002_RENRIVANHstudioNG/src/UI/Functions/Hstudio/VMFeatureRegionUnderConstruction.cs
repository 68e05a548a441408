/*
 * Gathers the points and settings of a feature region while it is being drawn, then reports the
 * result once through the Finished event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMFeatureRegionUnderConstruction
    {
        public enum FeatureRegionConstructionShape
        {
            Arbitrary,
            Linear,
            XAxis,
            YAxis,
            Manual
        }

        /// <summary>
        /// Callers add points straight to this list through Points. Finish copies them into the new
        /// region.
        /// </summary>
        private List<Point> mPoints = new List<Point>();

        /// <summary>
        /// Gets the finished region, or null when construction was cancelled, so subscribers must
        /// handle null.
        /// </summary>
        public event Action<FeatureRegion> Finished;

        #region Properties

        public FeatureRegionConstructionShape Shape { get; set; }

        public VMCellFeature XFeature { get; set; }

        public VMCellFeature YFeature { get; set; }

        public Color Color { get; set; }

        public List<Point> Points
        {
            get
            {
                return mPoints;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// XFeature and YFeature must both be set before this call, because their Feature values
        /// are read without a null check.
        /// </summary>
        public void Finish()
        {
            var newFeatureRegion = new FeatureRegion()
            {
                XFeature = XFeature.Feature,
                YFeature = YFeature.Feature
            };
            newFeatureRegion.Points.AddRange(mPoints);

            if (Finished != null)
                Finished(newFeatureRegion);
        }

        public void Cancel()
        {
            if (Finished != null)
                Finished(null);
        }

        #endregion
    }
}
