namespace RENRIVAN.M4HardwareTool.Models
{
    #region Using Directives

    using RENRIVAN.M4HardwareTool.UI.AutomaticCalibration;

    #endregion Using Directives

    /// <summary>
    /// Defines a structure that contains information about progress of an automatic calibration
    /// </summary>
    public struct CalibrationProgress
    {
        #region Fields

        /// <summary>
        /// Instance of ProgressStep that stores information of progress of light detection calibration
        /// </summary>
        public ProgressStep LightDetectionStep;

        /// <summary>
        /// Instance of ProgressStep that stores information of progress of XY axes calibration
        /// </summary>
        public ProgressStep XYCalibrationStep;

        /// <summary>
        /// Instance of ProgressStep that stores information of progress of Z axis calibration
        /// </summary>
        public ProgressStep ZCalibrationStep;

        #endregion Fields
    }
}
