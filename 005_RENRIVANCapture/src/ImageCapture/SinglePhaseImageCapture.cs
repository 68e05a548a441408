/*
 * Holographic capture that adds reconstruction. The inherited CaptureAsync takes the camera image.
 * ProcessAsync then runs the channel's reconstructor on that Image with ReconstructRequest,
 * keeping the result, the settings it used and ProcessedAt. ProcessAsync reads Image, so it must
 * follow CaptureAsync.
 */
using RENRIVAN.Capture.Feed;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.Reconstruction;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace RENRIVAN.Capture.ImageCapture 
{
    public class SinglePhaseImageCapture : SingleImageCapture
    {
        public HolographicFrameResult ReconstructResult { get; set; }
        public HolographicFrameRequest ReconstructRequest { get; set; }
        public HolographicReconstructSettings ReconstructSettings { get; set; }

        protected HolographicImagingChannel mImaging;

        public SinglePhaseImageCapture(HolographicImagingChannel imaging, IStage stage, IStageRoute stageRoute) : base(imaging.Camera, stage, stageRoute)
        {
            mImaging = imaging;
            mStage = stage;
            mStageRoute = stageRoute;

            // Default request: red channel averaged, autofocus on with a focal distance of 0,
            // linear scale and background compensation on.
            ReconstructRequest = new HolographicFrameRequest()
            {
                Channel = Channels.Red,
                ChannelOption = ChannelOptions.Average,
                UseAutoFocus = true,
                FocalDistanceUm = 0,
                UseLogScale = false,
                UseBackgroundCompensation = true
            };
        }

        protected override async Task ProcessAsyncInternal(CancellationToken cancel)
        {
            HolographicReconstructor reconstructor = mImaging.GetReconstructor();
            ReconstructSettings = reconstructor.Settings;
            // Reconstruction runs on the thread pool, and cancel is not passed to it.
            ReconstructResult = await Task.Run(() => { return reconstructor.Calculate(Image, ReconstructRequest); });
            ProcessedAt = DateTime.Now;
        }

        protected override TimeSpan EstimateCaptureTimeInternal(StagePosition initial)
        {
            // Only the camera capture is estimated; reconstruction time is not included.
            return CreateCameraCapture().EstimateCaptureTime(initial);
        }

        protected override StagePosition EstimateStageEndPositionInternal()
        {
            return CapturePosition; // holographic capture doesn't move when taking picture
        }
    }
}
