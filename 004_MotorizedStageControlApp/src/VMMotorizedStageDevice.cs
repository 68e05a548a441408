using RENRIVAN.Hardware.FTDI;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// One connected stage board, as listed in the open-device window
    /// </summary>
    public class VMMotorizedStageDevice
    {
        /// <summary>
        /// The FTDI device the board is reached through
        /// </summary>
        public FTDIUtils.FT2232DeviceInfo DeviceInfo { get; set; }

        /// <summary>
        /// The board's serial, which also names the stage once it is opened
        /// </summary>
        public string Serial { get; set; }
    }
}
