using System;
using RENRIVAN.Hardware.FTDI;
using RENRIVAN.Hardware.Trinamic5031;

namespace RENRIVAN.Hardware.M4
{
    /// <summary>
    /// The M4's motorized XYZ table: an FT2232 whose two channels each reach a TMC5031 over SPI. The
    /// board configuration says which chip and connector drives each axis.
    /// </summary>
    public class M4MotorizedTable : IDisposable
    {
        /// <summary>
        /// Where one axis motor is connected and how it is wired.
        /// </summary>
        public class AxisConfig
        {
            /// <summary>
            /// 1 for the chip on FTDI channel 1 (A), 2 for channel 2 (B).
            /// </summary>
            public int Channel;
            public Trinamic5031Controller.MotorConnector Connector;
            public bool PosTurnsMoveAwayFromHome;
            public bool SwitchIsLeft;
            public bool SwitchIsActiveHigh;
        }

        /// <summary>
        /// A board revision's wiring plus the serials of the board it is used with. An axis left null
        /// is not fitted.
        /// </summary>
        public class BoardConfig
        {
            public string ConfigName;
            public string FTDIChannel1Serial;
            public string FTDIChannel2Serial;
            public AxisConfig X;
            public AxisConfig Y;
            public AxisConfig Z;
        }

        private readonly FTDISPICommunications[] mComms = new FTDISPICommunications[2];
        private readonly Trinamic5031Controller[] mControllers = new Trinamic5031Controller[2];

        public BoardConfig Config { get; }

        public Trinamic5031MotorDriver XMotor { get; private set; }
        public Trinamic5031MotorDriver YMotor { get; private set; }
        public Trinamic5031MotorDriver ZMotor { get; private set; }

        public M4MotorizedTable(BoardConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Opens the SPI channel of each chip an axis uses, configures the motors and starts the
        /// controllers. False if any step fails, after releasing what was opened.
        /// </summary>
        public bool Open()
        {
            var serials = new[] { Config.FTDIChannel1Serial, Config.FTDIChannel2Serial };
            var axes = new[] { Config.X, Config.Y, Config.Z };

            for (int channel = 0; channel < 2; channel++)
            {
                if (Array.TrueForAll(axes, a => a == null || a.Channel != channel + 1))
                    continue;

                var comms = new FTDISPICommunications();
                if (!comms.Open(serials[channel]))
                {
                    Console.WriteLine("M4MotorizedTable[" + Config.ConfigName + "]: Cannot open FTDI channel " + serials[channel]);
                    Close();
                    return false;
                }
                mComms[channel] = comms;
                mControllers[channel] = new Trinamic5031Controller(comms) { Name = Config.ConfigName + "/" + (channel + 1) };
            }

            XMotor = ConfigureAxis(Config.X, "X");
            YMotor = ConfigureAxis(Config.Y, "Y");
            ZMotor = ConfigureAxis(Config.Z, "Z");

            foreach (var controller in mControllers)
            {
                if (controller != null && !controller.Open())
                {
                    Close();
                    return false;
                }
            }
            return true;
        }

        public void Close()
        {
            for (int channel = 0; channel < 2; channel++)
            {
                mControllers[channel]?.Close();
                mControllers[channel]?.Dispose();
                mControllers[channel] = null;
                mComms[channel]?.Close();
                mComms[channel] = null;
            }
        }

        public void StopAllMotors()
        {
            XMotor?.Stop();
            YMotor?.Stop();
            ZMotor?.Stop();
        }

        /// <summary>
        /// The status of channel 1's last transfers, or of channel 2's when channel 1's were all OK.
        /// </summary>
        public FTDI_Read_Write_Status GetFtdiReadWriteStatus()
        {
            var status = new FTDI_Read_Write_Status();
            foreach (var comms in mComms)
            {
                if (comms == null)
                    continue;
                status = comms.Status;
                if (status.ftdi_Read_SpiRead_Status != 0 || status.ftdi_Read_SpiWrite_Status != 0 ||
                    status.ftdi_Write_SpiRead_Status != 0 || status.ftdi_Write_SpiWrite_Status != 0)
                    break;
            }
            return status;
        }

        /// <summary>
        /// Marks both links lost, so motor waits on the chips end at once.
        /// </summary>
        public void NotifyDeviceDisconnected()
        {
            foreach (var comms in mComms)
            {
                if (comms != null)
                    comms.IsDisconnected = true;
            }
        }

        public void Dispose()
        {
            Close();
        }

        private Trinamic5031MotorDriver ConfigureAxis(AxisConfig axis, string name)
        {
            if (axis == null)
                return null;

            return mControllers[axis.Channel - 1].ConfigureMotor(axis.Connector, name,
                axis.PosTurnsMoveAwayFromHome, axis.SwitchIsLeft, axis.SwitchIsActiveHigh);
        }
    }

    /// <summary>
    /// The board revisions' wirings. Each read gives a new configuration, which the caller fills with
    /// its board's serials.
    /// </summary>
    public static class M4MotorizedTableConfigs
    {
        /// <summary>
        /// Revision 0: X and Y on the chip of channel 1, Z on the chip of channel 2; home switches on
        /// the left.
        /// </summary>
        public static M4MotorizedTable.BoardConfig BoardConfigR0 => new M4MotorizedTable.BoardConfig()
        {
            ConfigName = "R0",
            X = new M4MotorizedTable.AxisConfig() { Channel = 1, Connector = Trinamic5031Controller.MotorConnector.Motor_1, PosTurnsMoveAwayFromHome = true, SwitchIsLeft = true, SwitchIsActiveHigh = false },
            Y = new M4MotorizedTable.AxisConfig() { Channel = 1, Connector = Trinamic5031Controller.MotorConnector.Motor_2, PosTurnsMoveAwayFromHome = true, SwitchIsLeft = true, SwitchIsActiveHigh = false },
            Z = new M4MotorizedTable.AxisConfig() { Channel = 2, Connector = Trinamic5031Controller.MotorConnector.Motor_1, PosTurnsMoveAwayFromHome = true, SwitchIsLeft = true, SwitchIsActiveHigh = false },
        };
    }
}
