/*
 * Captures like its base class but approaches the target from an offset point. When a move is
 * needed, the stage first travels along the planned route, minus its last waypoint, to a point
 * shifted by 0.2 in X and Y, then moves onto the target. Unlike the base, the settle delay is
 * awaited whenever a stage exists, even when no move was made.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RENRIVAN.HAL;
using ImageData = RENRIVAN.Common.ImageData;

namespace RENRIVAN.Capture.ImageCapture
{
    using RENRIVAN.HAL;

    /// <summary>
    /// Overshoots then corrects the stage position in the first two axes prior to taking a picture.
    /// </summary>
    public class CorrectionalCameraCapture : CameraCapture
    {
        private Point mCorrection = new Point(0.200, 0.200);

        public CorrectionalCameraCapture(ICamera camera, IStage stage, IStageRoute router) : base(camera, stage, router)
        {
        }

        public override async Task<ImageData> CaptureAsync(CancellationToken cancel)
        {
            if (this.mStage != null)
            {
                var path = this.mStageRouter.PlotRoute(this.mStage.CurrentPosition, this.CapturePosition);
                if (path.Any())
                {
                    // Example: a target of (10, 5, z) gives an intermediate point of (10.2, 5.2,
                    // z); a one-waypoint route passes no waypoints to the first move.
                    StagePosition intermediary = new StagePosition(this.CapturePosition.X + mCorrection.X,this.CapturePosition.Y + mCorrection.Y, this.CapturePosition.Z);
                    await this.mStage.GotoAsync(intermediary, path.Take(path.Count() - 1), cancel);
                    await this.mStage.GotoAsync(this.CapturePosition);
                }

                if (this.Options.SettleTime > TimeSpan.Zero)
                {
                    await Task.Delay(this.Options.SettleTime, cancel);
                }
            }
            return this.GetCameraImage();
        }
    }
}
