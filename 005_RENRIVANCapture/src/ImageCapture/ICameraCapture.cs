using System;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HAL;

namespace RENRIVAN.Capture.ImageCapture
{
    /// <summary>
    /// One camera image taken at a stage position; the stage is moved there first when needed.
    /// </summary>
    public interface ICameraCapture
    {
        /// <summary>
        /// How the capture is taken. A class, so object initializers can set it through the
        /// read-only Options property.
        /// </summary>
        public class Option
        {
            /// <summary>
            /// Time to wait after a stage move before the image is taken.
            /// </summary>
            public TimeSpan SettleTime { get; set; }

            /// <summary>
            /// Wait for a freshly exposed frame rather than taking the latest one.
            /// </summary>
            public bool WaitForExposure { get; set; }
        }

        StagePosition CapturePosition { get; set; }

        Option Options { get; }

        /// <summary>
        /// Moves the stage if necessary and returns the image, or null if the camera gave none.
        /// </summary>
        Task<ImageData> CaptureAsync(CancellationToken cancel);

        /// <summary>
        /// Estimated time for the capture when the stage starts at <paramref name="initial"/>.
        /// </summary>
        TimeSpan EstimateCaptureTime(StagePosition initial);
    }
}
