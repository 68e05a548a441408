/*
 * Takes one camera image at a stage position. If the route planner returns any waypoints, the
 * stage moves to the target and the configured settle time is awaited; then a snapshot is read
 * into unmanaged memory and returned as ImageData. EstimateCaptureTime predicts the same sequence
 * without moving, so the route planner decides both whether a move happens and how long it is
 * expected to take.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static RENRIVAN.Capture.ImageCapture.ICameraCapture;
using ImageData = RENRIVAN.Common.ImageData;

namespace RENRIVAN.Capture.ImageCapture
{
    using System;
    using System.Runtime.InteropServices;
    using RENRIVAN.HAL;

    /// <summary>
    /// Captures an image at a <see cref="CapturePosition"/>. Moves the stage if necessary and applies settle time afterwards.
    /// </summary>
    public class CameraCapture : ICameraCapture
    {
        protected ICamera mCamera;
        protected IStage mStage;
        protected IStageRoute mStageRouter;

        public StagePosition CapturePosition { get; set; }

        public Option Options { get; private set; }

        public CameraCapture(ICamera camera, IStage stage, IStageRoute router)
        {
            this.Options = new Option();
            this.mCamera = camera;
            this.mStage = stage;
            this.mStageRouter = router;
        }

        public async virtual Task<RENRIVAN.Common.ImageData> CaptureAsync(CancellationToken cancel)
        {
            if (this.mStage != null)
            {
                // The route only decides whether to move: an empty route means no move and no
                // settle delay. GotoAsync receives just the target, not the waypoints or the
                // token.
                var path = this.mStageRouter.PlotRoute(this.mStage.CurrentPosition, this.CapturePosition);
                if (path.Any())
                {
                    await this.mStage.GotoAsync(this.CapturePosition);

                    if (this.Options.SettleTime > TimeSpan.Zero)
                    {
                        await Task.Delay(this.Options.SettleTime, cancel);
                    }
                }
            }

            // Returns null if the camera reports a failed snapshot.
            return this.GetCameraImage();
        }

        /// <summary>
        /// Sums travel time leg by leg along the planned waypoints, adds the settle time, and then
        /// adds a fixed 100 ms in every case, even without a stage. Example: legs of 1 s and 2 s
        /// with a 0.5 s settle give 3.6 s.
        /// </summary>
        public TimeSpan EstimateCaptureTime(StagePosition initial)
        {
            TimeSpan duration = TimeSpan.Zero;
            if (this.mStage != null)
            {
                var path = this.mStageRouter.PlotRoute(initial,this.CapturePosition);
                if (path.Any())
                {
                    foreach (StagePosition pos in path)
                    {
                        duration += this.mStage.EstimateTravelTime(initial, pos);
                        // Each leg is measured from the previous waypoint, not from the start.
                        initial = pos;
                    }
                    duration += this.Options.SettleTime;
                }
            }
            duration += TimeSpan.FromMilliseconds(100);
            return duration;
        }

        protected ImageData GetCameraImage()
        {
            ImageData img = null;
            {
                int width = this.mCamera.ImageWidth;
                int height = this.mCamera.ImageHeight;
                int bufferSize = this.mCamera.RequiredBufferSizeBytes;

                // Ownership of the buffer passes to ImageData through its release callback only
                // when the snapshot succeeds. If the snapshot fails or throws, img stays null and
                // the finally block frees the buffer. The row stride is given as the image width.
                IntPtr buffer = Marshal.AllocHGlobal(bufferSize); ;
                try
                {
                    if (this.mCamera.TakeSnapshot(buffer,this.Options.WaitForExposure))
                    {
                        img = new ImageData(width, height, buffer, width, this.mCamera.PixelFormat,() => Marshal.FreeHGlobal(buffer));
                    }
                }
                finally
                {
                    if (img == null)
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }

            return img;
        }
    }
}
