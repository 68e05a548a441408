/*
 * Produces a segmentation result for a frame and settings. It first looks for a cached analysis
 * and runs a new frame analysis only when the cache has none. New analyses are saved back to the
 * cache.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageApplications.Utils;
using System;
using System.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class SegmentationStore : IDisposable
    {
        AnalysisDataCaches mCaches;
        /// <summary>
        /// Every request is built with this value as ManualThresholdOffset, so cache lookups and
        /// new analyses always use the same offset.
        /// </summary>
        const int cOffset = 0;

        public SegmentationStore(AnalysisDataCaches caches)
        {
            mCaches = caches;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns null only when nothing is cached and the new analysis also returns null. The
        /// last argument is micrometres per pixel: for example, 100 µm over 500 px gives 0.2.
        /// </summary>
        public SegmentationResult GetSegmentation(ModelFrame frame, SegmentationUserSettings settings)
        {
            // check settings
            var fset = new FrameAnalysisSettings() { SegmentationSettings = settings, ManualThresholdOffset = cOffset, WithCells=true};
            // check cache
            var analysis = mCaches.CacheLoad(frame, fset);
            // A null from CacheLoad means no analysis is stored for this frame and settings
            // combination.
            if (analysis== null)
            {
                // no cached result -> run segmentation and save results
                using (var analyzer = new FrameDataAnalyzer(frame, fset))
                    analysis = analyzer.RunAnalysis(CancellationToken.None);
                // A failed analysis is not cached, so the next call tries the analysis again.
                if (analysis == null)
                    return null;
                mCaches.CacheSave(frame, analysis, false);
            }
            // produce segmentation result
            return new SegmentationResult(
                frame,
                settings,
                analysis.Cells,
                analysis.HolographicChannelWidthPxl,
                analysis.HolographicChannelHeightPxl,
                analysis.HolographicChannelWidthUm / analysis.HolographicChannelWidthPxl);
        }

    }
}
