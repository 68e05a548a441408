using System;


namespace RENRIVAN.M4HardwareTool.Models
{
    /// <summary>
    /// Error raised by calibration routines, carrying only a message.
    /// There is no inner-exception constructor.
    /// </summary>
    internal class CalibrationException : Exception
    {
        public CalibrationException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
