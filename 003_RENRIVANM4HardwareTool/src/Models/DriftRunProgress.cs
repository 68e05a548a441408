namespace RENRIVAN.M4HardwareTool.Models
{
    #region Using Directives

    using RENRIVAN.M4HardwareTool.UI.AutomaticCalibration;

    #endregion Using Directives

    /// <summary>
    /// Defines a structure that contains information about progress of Drift Run test.
    /// </summary>
    public struct DriftRunProgress
    {
        #region Fields

        /// <summary>
        /// Instance of ProgressStep that stores information of progress of each hole detection
        /// </summary>
        public ProgressStep[] HoleProgress;

        /// <summary>
        /// Provides textual information about current progress of Drift Run test.
        /// </summary>
        public string generalMessage;

        #endregion Fields
    }
}
