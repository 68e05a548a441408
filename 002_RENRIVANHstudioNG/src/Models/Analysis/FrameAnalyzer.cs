using System;
using System.Collections.Generic;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// Segments the holographic channel of one frame with the given settings. The channel image and
    /// its data are held until Dispose.
    /// </summary>
    public class FrameAnalyzer : IDisposable
    {
        private readonly FrameAnalysisSettings mSettings;
        private SegmentationHandler mHandler;

        public ModelFrame Frame { get; }
        public ChannelImage Image { get; }
        public ImageData ImageData { get; }
        public IPImage IpImage { get; }

        public FrameAnalyzer(ModelFrame frame, FrameAnalysisSettings settings)
        {
            Frame = frame;
            mSettings = settings;
            Image = frame.Holographic.GetChannelImage();
            ImageData = Image.GetData();
            IpImage = new IPImage(ImageData.Width, ImageData.Height, IPImage.DataFormat.Single, ImageData.Data, ImageData.DataRowStridePixels)
            {
                Min = Image.MinValue,
                Max = Image.MaxValue
            };
        }

        public void Dispose()
        {
            mHandler?.Dispose();
            ImageData.Dispose();
            Image.Dispose();
        }

        /// <summary>
        /// Runs the full segmentation and returns the objects with the threshold level it used.
        /// </summary>
        public (List<SegmentationObject>, int) RunSegmentation()
        {
            var handler = GetHandler();
            handler.Update(GetHandlerSettings(), SegmentationHandler.UpdateMode.Full, CancellationToken.None);
            return (handler.GetObjects(), handler.GetThresholdValue());
        }

        /// <summary>
        /// Runs the threshold step only. Null when the method has no single global level.
        /// </summary>
        public int? GetThresholdValue()
        {
            var handler = GetHandler();
            handler.Update(GetHandlerSettings(), SegmentationHandler.UpdateMode.Threshold, CancellationToken.None);
            int level = handler.GetThresholdValue();
            return level < 0 ? (int?)null : level;
        }

        private SegmentationHandler GetHandler()
        {
            if (mHandler == null)
            {
                mHandler = new SegmentationHandler();
                mHandler.SetImage(IpImage);
            }
            return mHandler;
        }

        /// <summary>
        /// The manual offset moves every threshold parameter by the same amount, so a positive
        /// offset makes the segmentation less sensitive whatever the method.
        /// </summary>
        private SegmentationSettings GetHandlerSettings()
        {
            var settings = mSettings.SegmentationSettings.ToHandlerSettings();
            int offset = mSettings.ManualThresholdOffset;
            if (offset != 0)
            {
                settings.threshold = (byte)Math.Max(0, Math.Min(255, settings.threshold + offset));
                settings.threshOtsuOffset += offset;
                settings.threshAdaptiveMeanCorrection += offset;
                settings.threshAdaptiveGaussianCorrection += offset;
            }
            return settings;
        }
    }
}
