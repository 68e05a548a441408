/*
 * Takes one image at CapturePosition. Each capture creates a new camera capture from the current
 * CapturePosition and SettleTime, awaits it, stores the result in Image and stamps CapturedAt.
 * Derived classes change the capture type by overriding CreateCameraCapture.
 */
using RENRIVAN.Common;
using RENRIVAN.Capture.Feed;
using RENRIVAN.HAL;
using RENRIVAN.Reconstruction;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace RENRIVAN.Capture.ImageCapture
{
   public class SingleImageCapture : ImageCapture
   {

        public ImageData Image { get; set; }
        public StagePosition CapturePosition { get; set; }      // position at image capture
        public TimeSpan SettleTime { get; set; }                // time to wait for portholes and sample to settle

        protected ICamera mCamera;      // used for internal logic
        protected IStage mStage;        // used for internal logic
        protected IStageRoute mStageRoute;


        public SingleImageCapture(ICamera camera, IStage stage, IStageRoute stageRoute) {
            mCamera = camera;
            mStage = stage;
            mStageRoute = stageRoute;
        }

        /// <summary>
        /// A new instance is built on every call, so changes to CapturePosition or SettleTime take
        /// effect on the next capture.
        /// </summary>
        protected virtual ICameraCapture CreateCameraCapture() {
         CameraCapture capture = new CameraCapture(mCamera, mStage, mStageRoute) {
                  CapturePosition = CapturePosition, 
                  Options = {SettleTime = SettleTime, WaitForExposure = true }
               };
            return capture;
        }

        protected override async Task CaptureAsyncInternal(CancellationToken cancel) {
            Image = await CreateCameraCapture().CaptureAsync(cancel);
            CapturedAt = DateTime.Now;
        }
    }
}
