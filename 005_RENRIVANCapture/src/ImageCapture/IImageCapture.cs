using System;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.HAL;

namespace RENRIVAN.Capture.ImageCapture
{
    /// <summary>
    /// An image capture job: capturing and processing are separate steps, so a batch can plan
    /// and run the captures before the processing.
    /// </summary>
    public interface IImageCapture
    {
        Task CaptureAsync(CancellationToken cancel);

        Task ProcessAsync(CancellationToken cancel);

        TimeSpan EstimateCaptureTime(StagePosition initial);

        /// <summary>
        /// Where the stage is when the capture is done.
        /// </summary>
        StagePosition EstimateStageEndPosition();
    }
}
