/*
 * Supplies per-frame analysis results and default analysis settings, using a shared
 * AnalysisDataCaches to avoid repeating work. ProvideData returns a cached result as-is when it
 * already has a threshold level. If a cached result lacks one, only the threshold is computed and
 * filled in. With no cached result a full analysis runs. Any result it had to compute or complete
 * is written back to the cache.
 */
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Threading;

namespace RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis
{
    public class FrameAnalysisProvider : IFrameAnalysisProvider
    {
        public AnalysisDataCaches mCaches;

        public FrameAnalysisProvider(AnalysisDataCaches caches)
        {
            mCaches = caches;
        }

        public FrameAnalysisData ProvideData(ExperimentFrame frame, FrameAnalysisSettings settings, bool useCache = true)
        {
            FrameAnalysisData frameData = null;
            // With useCache false the cache is never read, so a full analysis always runs, yet its
            // result is still saved to the cache below.
            if (useCache)
            {
                frameData = mCaches.CacheLoad(frame.Frame, settings);
            }
            if (frameData == null || !frameData.ThresholdLevel.HasValue)
            {
                if (frameData == null)
                {
                    using (FrameDataAnalyzer analyzer = new FrameDataAnalyzer(frame.Frame, settings))
                    {
                        frameData = analyzer.RunAnalysis(CancellationToken.None);
                    }
                }
                else if (frameData != null && !frameData.ThresholdLevel.HasValue)
                {
                    using (FrameAnalyzer analyzer = new FrameAnalyzer(frame.Frame, settings))
                    {
                        frameData.ThresholdLevel = analyzer.GetThresholdValue();
                    }
                }

                if (frameData != null)
                {
                    mCaches.CacheSave(frame.Frame, frameData, false);
                }
            }

            return frameData;
        }

        public FrameAnalysisSettings GetDefaultSettings(ModelFrame frame)
        {
            // An object size of zero counts as not yet set. It is computed from the holographic
            // image and saved on the frame before MinObjectSize reads it below.
            if (frame.ObjectSizeValue == 0)
            {
                frame.SaveObjectSizeValue(CalculateObjectSizeSetting(frame));
            }

            RENRIVAN.ImageApplications.Segmentation.SegmentationUserSettings settings = RENRIVAN.ImageApplications.Segmentation.SegmentationUserSettings.Defaults();
            settings.ThresholdLevel = 134;
            settings.PreSmooth = false;
            settings.MinObjectSize = frame.ObjectSizeValue;

            return new FrameAnalysisSettings()
            {
                SegmentationSettings = settings
            };
        }

        private static int CalculateObjectSizeSetting(ModelFrame frame)
        {
            var ch = frame.Holographic.GetChannelImage();
            using (var imageData = ch.GetData())
            {
                // Wraps the channel's raw data as a Float32 IPImage with the row stride in pixels
                // and the channel's min and max, then rounds the returned size to the nearest
                // integer. The image data is disposed when the using block ends.
                return (int)Math.Round(ImageProcessing.Utils.ImageProcessingUtils.GetObjectSizeSetting(new ImageProcessing.IPImage(imageData.Width, imageData.Height, ImageProcessing.IPImage.DataFormat.Float32, imageData.Data, imageData.DataRowStridePixels)
                {
                    Min = ch.MinValue,
                    Max = ch.MaxValue
                }));
            }
        }
    }
}
