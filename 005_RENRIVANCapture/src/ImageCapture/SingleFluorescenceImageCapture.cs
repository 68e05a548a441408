/*
 * Single image capture that swaps in FluorescenceCameraCapture and passes its fluorescence module,
 * so LED 1 is lit only during the exposure. Position and settle time come from the inherited
 * properties each time a capture is created.
 */
using RENRIVAN.Capture.Feed;
using RENRIVAN.Capture.Instrument.Imaging;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.Reconstruction;

namespace RENRIVAN.Capture.ImageCapture {
   public class SingleFluorescenceImageCapture : SingleImageCapture {

      IM4FlsModule mFlsModule;
      public SingleFluorescenceImageCapture(ICamera camera, IStage stage, IStageRoute stageRoute, IM4FlsModule flsModule) : base(camera, stage, stageRoute) {
		  mFlsModule = flsModule;
      }

      protected override ICameraCapture CreateCameraCapture() {
         return new FluorescenceCameraCapture(mCamera, mStage, mStageRoute, mFlsModule) {
            CapturePosition = CapturePosition,
            Options = { SettleTime = SettleTime, WaitForExposure = true }
         };
      }
   }
}
