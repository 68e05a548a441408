namespace RENRIVAN.M4HardwareTool.Models
{
    #region Using Directives

    using System.Windows;

    #endregion Using Directives

    /// <summary>
    /// Structure intented to encapsulate all the measured values during a hole detection step of automatic calibration
    /// </summary>
    public struct HoleDetectionResult
    {
        /// <summary>
        /// Gets or sets the X and Y coordinates of hole center in stage
        /// </summary>
        public Point HoleXYcenter;

        /// <summary>
        /// Gets or sets the Z coordinate of focus plane where the hole was detected
        /// </summary>
        public double ZValue;
    }
}
