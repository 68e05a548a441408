/*
 * Fluorescence camera capture: moves the stage to CapturePosition along the router's route and
 * waits the settle time. It then takes one camera image, with LED 1 lit for the exposure when a
 * fluorescence module was supplied.
 */
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;


namespace RENRIVAN.Capture.ImageCapture {
   public class FluorescenceCameraCapture : CameraCapture {

      IM4FlsModule mFlsModule;
      public FluorescenceCameraCapture(ICamera camera, IStage stage, IStageRoute router, IM4FlsModule flsModule = null)
         : base(camera, stage, router) {
             mFlsModule = flsModule;
      }

        public async override Task<ImageData> CaptureAsync(CancellationToken cancel)
        {

            // Move to the required position, if a specific position has been requested
        if ((mStage != null))
        {
            // All route points but the last are passed as waypoints, with CapturePosition as the
            // target. An empty route means no move and no settle delay.
            var route = mStageRouter.PlotRoute(mStage.CurrentPosition, CapturePosition);
            if (route.Any())
            {
                await mStage.GotoAsync(CapturePosition, route.Take(route.Count() - 1), cancel);
                if (Options.SettleTime > TimeSpan.Zero)
                {
                    await Task.Delay(Options.SettleTime, cancel);
                }
            }
        }


        // turn on the fluorescence light
        if (mFlsModule != null) mFlsModule.Led1On = true;

            // Get the image
        ImageData image = GetCameraImage();
            // Turn off fluorescence light
            if (mFlsModule != null) mFlsModule.Led1On = false;

        return image;
        }
   }
}
