/*
 * Derives the wound-healing measures of one frame from a count of gap pixels. The constructor
 * converts the count to µm² by the squared pixel scale; the accessors give gap width as gap area
 * over frame width and the covered and free areas in µm² and as percent of the frame area, each
 * rounded to a whole number.
 */
using System;

using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class WoundHealingFrameResult
    {
        double mFrameAreaUm2;
        double mFrameWidthUm;

        double mGapAreaUm2;

        #region accessors

        public double GapAreaUm2 { get { return mGapAreaUm2; } }

        /// <summary>
        /// A zero frame width or area gives Infinity or NaN from the double division rather than an
        /// exception.
        /// </summary>
        public double GapWidthUm { get { return Math.Round(GapAreaUm2/mFrameWidthUm); } }
        public double CellAreaPerc
        {
            get
            {
                return Math.Round(100 * (mFrameAreaUm2 - GapAreaUm2) / mFrameAreaUm2); 
            }
        }
        public double CellAreaUm2 { get { return Math.Round(mFrameAreaUm2 - GapAreaUm2); } }

        public double CellFreeAreaPerc
        {
            get
            {
                return Math.Round(100 * GapAreaUm2 / mFrameAreaUm2);
            }
        }
        public double CellFreeAreaUm2
        {
            get
            {
                return Math.Round(GapAreaUm2);
            }
        }

        #endregion

        public WoundHealingFrameResult(int nGapPxls
                                                , double frameAreaUm2
                                                , double frameWidthUm
                                                , double xyScaleUmPerPixel)
        {
            mFrameAreaUm2 = frameAreaUm2;
            mFrameWidthUm = frameWidthUm;

            // E.g. 10000 gap pixels at 0.5 µm per pixel give 2500 µm²; with a 100 µm wide, 10000
            // µm² frame that is a 25 µm gap, 25 % free and 75 % covered.
            mGapAreaUm2 = nGapPxls * xyScaleUmPerPixel * xyScaleUmPerPixel;
        }
    }
}
