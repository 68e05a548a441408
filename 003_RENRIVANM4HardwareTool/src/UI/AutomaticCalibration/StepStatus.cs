namespace RENRIVAN.M4HardwareTool.UI.AutomaticCalibration
{
    /// <summary>
    /// States the possible status of a step in a step-by-step automated process.
    /// </summary>
    public enum StepStatus
    {
        /// <summary>
        /// No status defined for the step. Step has not been processed yet.
        /// </summary>
        NoStatus = 0,

        /// <summary>
        /// Step is in progress, the processing has not finished yet. 
        /// </summary>
        InProgress,

        /// <summary>
        /// Step has finished and is considered passed. No errors occurred during processing.
        /// </summary>
        Passed,

        /// <summary>
        /// Step has finished and is considered failed. Errors occurred during processing or the requirements are not met.
        /// </summary>
        Failed,
    }
}
