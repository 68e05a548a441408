using System;

namespace RENRIVAN.M4HardwareTool.UI
{
    /// <summary>
    /// Thrown when the instrument camera fails to take an image.
    /// </summary>
    class CameraException : Exception
    {
        public CameraException(string errorMessage) : base(errorMessage) { }
    }

}
