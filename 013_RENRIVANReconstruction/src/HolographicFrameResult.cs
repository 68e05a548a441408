/*
 * Describes one reconstruction request and its result. HolographicReconstructor.Calculate maps the
 * request onto native settings. It then fills a HolographicFrameResult with the image, value
 * range, histogram, XY scale and autofocus distance, plus the request and settings that produced
 * it.
 */
using RENRIVAN.Common;

namespace RENRIVAN.Reconstruction
{
    public struct HolographicFrameRequest
    {
        public Channels Channel;
        public ChannelOptions ChannelOption;
        public bool UseLogScale;
        public bool UseAutoFocus;
        public double FocalDistanceUm;
        public bool UseBackgroundCompensation;
        public bool KeepSourceHologram;

        public bool EquivalentTo( HolographicFrameRequest r)
        {
            // KeepSourceHologram is not compared. FocalDistanceUm only counts when autofocus is
            // off, since autofocus finds its own distance, so two autofocus requests at 500 and
            // 900 um are equivalent.
            return this.Channel == r.Channel && this.ChannelOption == r.ChannelOption && this.UseLogScale == r.UseLogScale && this.UseAutoFocus == r.UseAutoFocus &&
                (this.UseAutoFocus || (this.FocalDistanceUm == r.FocalDistanceUm)) && (this.UseBackgroundCompensation == r.UseBackgroundCompensation);
        }
    }

    public class HolographicFrameResult
    {
        public ImageData ImageData;
        public float ImageMaxValue;
        public float ImageMinValue;
        public int[] Histogram;
        public double XYscaleUmPerPixel;
        public double AFFocalDistanceUm;
        public ImageData SourceHologram;
        public HolographicFrameRequest SourceRequest;
        public HolographicReconstructSettings SourceSettings;
    }
}
