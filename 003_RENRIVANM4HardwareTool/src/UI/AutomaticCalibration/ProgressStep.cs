namespace RENRIVAN.M4HardwareTool.UI.AutomaticCalibration
{
    #region Using Directives


    #endregion Using Directives

    /// <summary>
    /// Structure that holds data about a step in a step-by-step automated process.
    /// </summary>
    public struct ProgressStep
    {
        #region Fields

        /// <summary>
        /// Provides information about current status of the step process
        /// </summary>
        public StepStatus ProgressStatus;

        /// <summary>
        /// Shows extra and context-dependent information about the step
        /// </summary>
        public object DetailValues;

        #endregion Fields
    }
}
