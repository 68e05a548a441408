using RENRIVAN.Capture.Feed;
using RENRIVAN.HAL;

namespace RENRIVAN.Capture.ImageCapture
{
    /// <summary>
    /// Represents a capture for one single image at a single position.
    /// </summary>
    public class SingleCorrectionalPhaseImageCapture : 
        SinglePhaseImageCapture
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="SingleCorrectionalPhaseImageCapture"/> class.
        /// </summary>
        /// <param name="imaging">
        /// The imaging channel.
        /// </param>
        /// <param name="stage">
        /// The translation and rotation stage.
        /// </param>
        /// <param name="stageRoute">
        /// The translation stage route.
        /// </param>
        public SingleCorrectionalPhaseImageCapture(
            HolographicImagingChannel imaging,
            IStage stage,
            IStageRoute stageRoute) :
            base(imaging, stage, stageRoute)
        { }

        #endregion Constructors



        #region Overrides / Operators

        /// <summary>
        /// Creates an instance of a capture for a single camera image capture.
        /// </summary>
        /// <returns>
        /// Instance of an inheritor of capture.
        /// </returns>
        protected override ICameraCapture CreateCameraCapture()
        {
            // A correctional capture is built on the same camera, stage and route.
            ICameraCapture capture = new CorrectionalCameraCapture(mCamera, mStage, mStageRoute);
            // The camera capture takes this capture's position and settle time, so the image is
            // taken at the same single stage position.
            capture.CapturePosition = CapturePosition;
            capture.Options.SettleTime = SettleTime;
            // The camera capture is set to wait until the exposure has finished, so the corrected
            // phase image is complete before this capture goes on.
            capture.Options.WaitForExposure = true;
            
            return capture;
        }
        #endregion Overrides / Operators
    }
}
