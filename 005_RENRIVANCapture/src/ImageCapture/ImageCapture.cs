/*
 * Base for capture steps: each public IImageCapture method forwards to a protected virtual hook
 * that derived classes override. Hooks that aren't overridden do nothing: capture and processing
 * complete at once, the time estimate is zero and the end position is default(StagePosition).
 * CapturedAt and ProcessedAt are only set by derived classes once their work finishes.
 */
using RENRIVAN.HAL;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Capture.ImageCapture {
    public abstract class ImageCapture : IImageCapture
    {
        public DateTime CapturedAt { get; protected set; }
        public DateTime ProcessedAt { get; protected set; }

        #region IImageCapture Implementation
        public Task CaptureAsync(CancellationToken cancel)
        {
            return CaptureAsyncInternal(cancel);
        }

        public Task ProcessAsync(CancellationToken cancel)
        {
            return ProcessAsyncInternal(cancel);
        }

        public TimeSpan EstimateCaptureTime(StagePosition initial)
        {
            return EstimateCaptureTimeInternal(initial);
        }

        public StagePosition EstimateStageEndPosition()
        {
            return EstimateStageEndPositionInternal();
        }
        #endregion

        #region Virtuals for Derived Class to Implement
        protected virtual Task CaptureAsyncInternal(CancellationToken cancel)
        {
            return Task.CompletedTask;
        }

        protected virtual Task ProcessAsyncInternal(CancellationToken cancel)
        {
            return Task.CompletedTask;
        }

        protected virtual TimeSpan EstimateCaptureTimeInternal(StagePosition initial)
        {
            return TimeSpan.Zero;
        }

        protected virtual StagePosition EstimateStageEndPositionInternal()
        {
            return default(StagePosition);
        }
        #endregion
    }
}
