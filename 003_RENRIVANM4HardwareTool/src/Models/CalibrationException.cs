using System;


namespace RENRIVAN.M4HardwareTool.Models
{
    /// <summary>
    /// Carries only a message; there is no inner-exception constructor.
    /// </summary>
    class CalibrationException : Exception
    {
        public CalibrationException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
