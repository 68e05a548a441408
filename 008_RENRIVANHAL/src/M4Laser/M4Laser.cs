/*
 * Drives a laser module over a raw USB HID link using short ASCII command lines, and keeps a local
 * copy of its readings and settings. A request is a line such as "$b?" (a query) or "$t2550" (a
 * set), sent in one fixed-size packet. Each reply line is parsed back into a letter and integers,
 * which ProcessCommandResponse scales and stores through SetProperty. Writable properties send a
 * set command when their value changes. A timer, started on connect, drains pending replies and
 * queues fresh queries about once a second. OpenHardware must read a positive firmware revision
 * before the link counts as open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.Hardware.USB;

namespace RENRIVAN.HAL.M4Laser
{
    /// <summary>
    /// Represents a RENRIVAN-brand laser module as used in the M4.
    /// </summary>
    public class M4Laser : HardwareBase, IM4Laser
    {
        /// <summary>
        /// Op codes for vocabulary 1 commands (the classic vocabulary).
        /// </summary>
        private enum CommandsV1 : int
        {
            /// <summary>
            /// Each value is the ASCII letter written right after the '$' prefix. Replies carry the
            /// same letter, which is why ProcessCommandResponse can switch on this enum to store
            /// both queried and echoed values.
            /// </summary>
            FirmwareRevision = 'e',
            SerialNumber = 'c',
            LaserTemp = 'b',
            LaserTargetTemp = 't',
            LaserTempCompK = 'g',
            LaserTargetTempComp = 'f',
            MaxMeasuredLaserTemp = 'y',
            MinMeasuredLaserTemp = 'z',
            BoardTemp = 'a',
            PIDParamP = 'p',
            PIDParamI = 'i',
            PIDParamD = 'd',
            LaserCurrent = 'l',
            LaserMaxCurrent = 'h',
            LaserOnOff = 'j',
            TEC = 'n',
            EnableTestMode = 'o',
            EnableTEC = 'q',
            CurrentScaleK = 'r',
            CurrentScaleM = 's',
            UseCurrentModulation = 'm',
            ModulationStepTime = 'u',
            ModulationStepSize = 'v',
            ModulationSteps = 'x',
            SaveParameters = 'S',
            LoadParameters = 'L',
        }

        /// <summary>
        /// Sent with the '!' prefix. Its letters 'f' and 'g' also exist in CommandsV1, so only the
        /// prefix tells which enum a reply belongs to. Both entries are queried only when the
        /// firmware revision is 13 or higher.
        /// </summary>
        private enum CommandsV2 : int
        {
            TotalTimeOnHours = 'f',
            TotalTimeLasingHours = 'g'
        }

        /// <summary>
        /// Wrapper class for writing request commands to the laser.
        /// </summary>
        private class CommandRequest
        {
            /// <summary>
            /// Must be 1 or 2. RequestToString produces an empty string for any other value, and
            /// SendCommandRequest then sends nothing.
            /// </summary>
            public int Vocabulary;
            public char Command;
            /// <summary>
            /// When true, RequestToString appends '?' after the letter to form a query. The Ask
            /// helpers set it; Set and the constructors leave it false.
            /// </summary>
            public bool Question;
            /// <summary>
            /// Written after the letter, separated by colons. Scaled quantities must already be
            /// converted by the caller, for example multiplied by 100 and truncated to an int.
            /// </summary>
            public List<int> Values = new List<int>();

            /// <summary>
            /// Copies the given values in order. With no values, the request carries only the
            /// prefix, the letter and, for queries, the '?'.
            /// </summary>
            public CommandRequest(CommandsV1 command, params int[] values)
            {
                Command = (char)command;
                Vocabulary = 1;
                Values.AddRange(values);
            }

            public CommandRequest(CommandsV2 command, params int[] values)
            {
                Command = (char) command;
                Vocabulary = 2;
                Values.AddRange(values);
            }

            public static CommandRequest Ask(CommandsV1 command)
            {
                return new CommandRequest(command) { Question = true };
            }

            public static CommandRequest Set(CommandsV1 command, params int[] values)
            {
                return new CommandRequest(command, values);
            }

            public static CommandRequest Ask(CommandsV2 command)
            {
                return new CommandRequest(command) { Question = true };
            }

            public static CommandRequest Set(CommandsV2 command, params int[] values)
            {
                return new CommandRequest(command, values);
            }
        }

        /// <summary>
        /// Wrapper class for reading response commands from the laser.
        /// </summary>
        private class CommandResponse
        {
            public int Vocabulary;
            public char Command;
            /// <summary>
            /// The unparsed line, kept only so unhandled replies can be logged.
            /// </summary>
            public string Raw;
            /// <summary>
            /// Always holds at least one entry after a successful parse, because Split returns at
            /// least one piece and any piece that fails int.Parse discards the whole reply.
            /// </summary>
            public List<int> Values = new List<int>();
        }

        private string mDevicePath;
        private USBRawHID mDevice;
        /// <summary>
        /// Created stopped. ConnectToDevice starts it and DisconnectFromDevice stops it, so it only
        /// ticks while the USB link is up.
        /// </summary>
        private Timer mPollTimer;
        private bool mIsConnected;
        private int mFirmwareRevision;
        private bool mIsLaserOn;
        private float mTargetTemperature;
        private float mTargetTemperatureComp;
        private float mTargetTemperatureCompK;
        private float mBoardTemperature;
        private float mLaserTemperature;
        private float mLaserTemperatureMax;
        private float mLaserTemperatureMin;
        private float mPIDParamP;
        private float mPIDParamI;
        private float mPIDParamD;
        private float mTEC;
        private float mLaserCurrentMa;
        private float mLaserMaxCurrentMa;
        private float mCurrentScaleK;
        private float mCurrentScaleM;
        private int mTotalTimeOnHours;
        private int mTotalTimeLasingHours;
        /// <summary>
        /// Read only by the poll timer. Pausing does not stop the timer; each tick simply returns
        /// before reading or sending anything.
        /// </summary>
        private bool mIsPollingPaused;

        /// <summary>
        /// True if connected to the M4 laser's USB control interface.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this.mIsConnected;
            }
            private set
            {
                this.SetProperty(ref this.mIsConnected, value, nameof(IsConnected));
            }
        }

        /// <summary>
        /// The laser's firmware revision. This is available even if the laser is not connected for flashing firmware.
        /// </summary>
        public int FirmwareRevision => this.mFirmwareRevision;

        /// <summary>
        /// Gets or sets whether the laser is on.
        /// </summary>
        public bool IsLaserOn
        {
            get
            {
                return this.mIsLaserOn;
            }
            set
            {
                if (this.SetProperty(ref this.mIsLaserOn, value, nameof(IsLaserOn)))
                {
                    // Sends 1 for on and 0 for off, and only when SetProperty reports a change. On
                    // read-back, only a reply value of exactly 1 counts as on.
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.LaserOnOff, this.mIsLaserOn ? 1 : 0));
                }
            }
        }

        /// <summary>
        /// Gets or sets the laser's target temperature in degrees Celsius.
        /// </summary>
        public float TargetTemperature
        {
            get
            {
                return this.mTargetTemperature;
            }
            set
            {
                // Clamps only from above, with no lower bound. For example, 45 is stored as 40 and
                // sent as "$t4000", while 25.5 is sent as "$t2550".
                if (this.SetProperty(ref this.mTargetTemperature, Math.Min(40f, value), nameof(TargetTemperature)))
                {
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.LaserTargetTemp, (int)(this.mTargetTemperature * 100f)));
                }
            }
        }

        /// <summary>
        /// Gets the laser's target temperature (adjusted for temperature compensation).
        /// </summary>
        public float TargetTemperatureComp => this.mTargetTemperatureComp;

        public float TargetTemperatureCompK
        {
            get
            {
                return this.mTargetTemperatureCompK;
            }
            set
            {
                if (this.SetProperty(ref this.mTargetTemperatureCompK, value, nameof(TargetTemperatureCompK)))
                {
                    // Sent without scaling, so any fraction is truncated (2.7 sends 2). This
                    // matches ProcessCommandResponse, which reads the value back without dividing
                    // by 100.
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.LaserTempCompK, (int)this.mTargetTemperatureCompK));
                }
            }
        }

        /// <summary>
        /// Gets the temperature of the laser control board.
        /// </summary>
        public float BoardTemperature => this.mBoardTemperature;

        /// <summary>
        /// Gets the laser module's current temperature.
        /// </summary>
        public float LaserTemperature => this.mLaserTemperature;

        /// <summary>
        /// Gets the maximum temperature recorded by the laser (degrees Celsius) while it is on.
        /// Resets when the laser powers on or off.
        /// </summary>
        public float LaserTemperatureMax => this.mLaserTemperatureMax;
        
        /// <summary>
        /// Gets the minimum temperature recorded by the laser (degrees Celsius) while it is on.
        /// Resets when the laser powers on or off.
        /// </summary>
        public float LaserTemperatureMin => this.mLaserTemperatureMin;

        /// <summary>
        /// Gets or sets the laser control board PID parameter P.
        /// </summary>
        public float PIDParamP
        {
            get
            {
                return this.mPIDParamP;
            }
            set
            {
                if (this.SetProperty(ref this.mPIDParamP, value, nameof(PIDParamP)))
                {
                    // Sent in hundredths, truncated toward zero. For example, 1.239 sends 123,
                    // which reads back as 1.23 on the next reply.
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.PIDParamP, (int)(this.mPIDParamP * 100f)));
                }
            }
        }


        /// <summary>
        /// Gets or sets the laser control board PID parameter I.
        /// </summary>
        public float PIDParamI
        {
            get
            {
                return this.mPIDParamI;
            }
            set
            {
                if (this.SetProperty(ref this.mPIDParamI, value, nameof(PIDParamI)))
                {
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.PIDParamI, (int)(this.mPIDParamI * 100f)));
                }
            }
        }


        /// <summary>
        /// Gets or sets the laser control board PID parameter D.
        /// </summary>
        public float PIDParamD
        {
            get
            {
                return this.mPIDParamD;
            }
            set
            {
                if (this.SetProperty(ref this.mPIDParamD, value, nameof(PIDParamD)))
                {
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.PIDParamD, (int)(this.mPIDParamD * 100f)));
                }
            }
        }

        /// <summary>
        /// Gets or sets the laser's thermoelectric cooler setting.
        /// </summary>
        public float TEC
        {
            get
            {
                return this.mTEC;
            }
            set
            {
                if (this.SetProperty(ref this.mTEC, value, nameof(TEC)))
                {
                    // Sent and read back as a whole number, unlike the PID terms and temperatures,
                    // which use hundredths.
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.TEC, (int)mTEC));
                }
            }
        }

        /// <summary>
        /// Gets or sets the laser's target current output. The laser is not guaranteed to be able
        /// to achieve the requested current value. The maximum possible current is given by the
        /// LaserMaxCurrentMa property.
        /// </summary>
        public float LaserCurrentMa
        {
            get
            {
                return this.mLaserCurrentMa;
            } 
            set
            {
                if (this.SetProperty(ref this.mLaserCurrentMa, value, nameof(LaserCurrentMa)))
                {
                    // Sends the target and returns at once. SetLaserCurrentMa is the variant that
                    // blocks until the laser reports the value.
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.LaserCurrent, (int)(this.mLaserCurrentMa * 100f)));
                }
            }
        }

        /// <summary>
        /// Gets the maximum current output of the laser module. The laser may not be able to achieve
        /// its maximum output, depending on its temperature and other factors.
        /// </summary>
        public float LaserMaxCurrentMa => this.mLaserMaxCurrentMa;

        /// <summary>
        /// Gets or sets the current scale K value.
        /// </summary>
        public float CurrentScaleK
        {
            get
            {
                return this.mCurrentScaleK;
            }
            set
            {
                if (this.SetProperty(ref this.mCurrentScaleK, value, nameof(CurrentScaleK)))
                {
                    // CurrentScaleK and CurrentScaleM go over the wire as plain integers, so any
                    // fractional part set here is lost on the device.
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.CurrentScaleK, (int)this.mCurrentScaleK));
                }
            }
        }

        /// <summary>
        /// Gets or sets the current scale M value.
        /// </summary>
        public float CurrentScaleM
        {
            get
            {
                return this.mCurrentScaleM;
            }
            set
            {
                if (this.SetProperty(ref this.mCurrentScaleM, value, nameof(CurrentScaleM)))
                {
                    this.ApplyPropertyChange(CommandRequest.Set(CommandsV1.CurrentScaleM, (int)this.mCurrentScaleM));
                }
            }
        }

        /// <summary>
        /// Gets the total number of hours the laser module has been on.
        /// </summary>
        public int TotalTimeOnHours => this.mTotalTimeOnHours;

        /// <summary>
        /// Gets the total number of hours the laser module has been lasing.
        /// </summary>
        public int TotalTimeLasingHours => this.mTotalTimeLasingHours;

        /// <summary>
        /// Gets or sets whether the laser's polling (requesting values from it by sending commands
        /// and processing responses) is paused.
        /// </summary>
        public bool IsPollingPaused
        {
            get => this.mIsPollingPaused;
            set => this.SetProperty(ref this.mIsPollingPaused, value, nameof(IsPollingPaused));
        }

        /// <summary>
        /// Constructs a new M4 Laser object with the specified USB device path.
        /// </summary>
        public M4Laser(string devicePath)
        {
            this.mDevicePath = devicePath;
            this.mDevice = new USBRawHID();
            // The single-argument Timer constructor leaves the timer disabled until Change is
            // called.
            this.mPollTimer = new Timer(delegate { this.HandlePollTimerTimeout(); });
            this.ModelName = "M4 Laser";
        }

        /// <summary>
        /// Instructs the laser to save its current settings to EEPROM. These settings will automatically be loaded
        /// when the laser powers up.
        /// </summary>
        public void SaveParametersToEEPROM()
        {
            using (this.mMutex.Lock())
            {
                // Connection is not checked here. SendLine throws InvalidOperationException if the
                // USB link is down.
                this.ThrowOnDetachedOrClosed(false);
                this.SendCommandRequest(new CommandRequest(CommandsV1.SaveParameters));
            }
        }

        /// <summary>
        /// Sets the target current for the laser module and blocks the calling thread until it achieves that level (within a
        /// tolerance of 0.01mA).
        /// </summary>
        public void SetLaserCurrentMa(float currentMa, CancellationToken cancel)
        {
            // Holds the mutex for the whole wait, so the poll timer and the property setters stay
            // blocked until the target is confirmed or the call throws.
            using (this.mMutex.Lock())
            {
                this.ThrowOnDetachedOrClosed(false);
                this.ThrowOnDisconnected();
                cancel.ThrowIfCancellationRequested();

                // The target is stored locally only when a reply is processed, so LaserCurrentMa
                // still shows the old value until the laser answers.
                var request = CommandRequest.Set(CommandsV1.LaserCurrent, (int)(currentMa * 100f));
                this.SendCommandRequest(request);

                while (true)
                {
                    var response = this.ReadCommandResponse();
                    if (response != null)
                    {
                        this.ProcessCommandResponse(response);
                        // Waits for a reply to the current command whose value is within 0.01 of
                        // the request. For example, 12.345 is sent as 1234, read back as 12.34,
                        // and the difference of 0.005 ends the loop. Replies to other commands are
                        // applied along the way.
                        if (response.Command == request.Command && Math.Abs(this.LaserCurrentMa - currentMa) < 0.01)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // When no reply is waiting, sleeps 50 ms with the token before retrying.
                        // The loop ends only through a matching reply or an exception.
                        AsyncUtils.Sleep(TimeSpan.FromMilliseconds(50), cancel); 
                    }
                }
            }
        }

        /// <summary>
        /// Sends a line of raw text to the laser.
        /// </summary>
        public void SendLineRaw(string s)
        {
            using (this.mMutex.Lock())
            {
                this.ThrowOnDetachedOrClosed(false);
                this.SendLine(s);
            }
        }

        /// <summary>
        /// Reads a single line of text from the laser, parses out command responses, and returns the line
        /// of text.
        /// </summary>
        /// <returns>The read line, or null if no data was read.</returns>
        public string ReceiveLineRaw()
        {
            using (this.mMutex.Lock())
            {
                this.ThrowOnDetachedOrClosed(false);
                // Unlike ReadCommandResponse, returns the line even when it cannot be parsed. Only
                // parseable replies update the properties.
                var s = this.ReadLine();
                if (!String.IsNullOrEmpty(s))
                {
                    var response = ResponseFromString(s);
                    if (response != null)
                    {
                        this.ProcessCommandResponse(response);
                    }
                }
                return s;
            }
        }

        /// <summary>
        /// Scans for the device paths of connected laser USB devices.
        /// </summary>
        public static List<string> ScanForDevicePaths()
        {
            USBRawHID.EnumerateHIDDevices();
            // Keeps only devices whose product string equals "RENRIVAN Laser" exactly.
            return RENRIVAN.Hardware.USB.USBRawHID.EnumerateHIDDevices()
                .Where(d => d.Product == "RENRIVAN Laser")
                .Select(d => d.DevicePath).ToList();
        }

        /// <summary>
        /// Connects, confirms that the device answers with a positive firmware revision, then
        /// queues queries for the initial settings. Returns false if the connection or the revision
        /// check fails, and in the second case the link is closed again.
        /// </summary>
        protected override bool OpenHardware(CancellationToken cancel)
        {
            if (this.ConnectToDevice())
            {
                var firmwareRev = -1;
                // Makes up to 10 attempts, each sending the query and waiting 100 ms, so a silent
                // device fails after about a second. Any reply to another command read here is
                // discarded unprocessed.
                for (int i = 0; i < 10; ++i)
                {
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.FirmwareRevision));
                    Thread.Sleep(100);
                    cancel.ThrowIfCancellationRequested();
                    var response = this.ReadCommandResponse();
                    if (response != null && response.Command == (char)CommandsV1.FirmwareRevision && response.Values.Any())
                    {
                        firmwareRev = response.Values[0];
                        break;
                    }
                }

                // No usable reply leaves firmwareRev at -1, and a reported revision of 0 also
                // fails this check.
                if (firmwareRev > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    this.SetProperty(ref this.mFirmwareRevision, firmwareRev, nameof(FirmwareRevision));
                    // These queries are sent without waiting for answers. Their replies are
                    // applied later by whatever drains the input, normally the poll timer's read
                    // loop.
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.SerialNumber));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LoadParameters));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LaserCurrent));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LaserTargetTemp));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.PIDParamP));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.PIDParamI));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.PIDParamD));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LaserTempCompK));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LaserMaxCurrent));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.CurrentScaleK));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.CurrentScaleM));
                    // Turns current modulation off on every successful open.
                    // ProcessCommandResponse ignores any reply to this command.
                    this.SendCommandRequest(CommandRequest.Set(CommandsV1.UseCurrentModulation, 0));

                    return true;
                }
                else
                {
                    this.DisconnectFromDevice();
                }
            }
            return false;
        }

        protected override void CloseHardware()
        {
            this.DisconnectFromDevice();
        }

        /// <summary>
        /// Common path for the property setters. By the time it runs, the setter has already
        /// updated the backing field. So if this throws because the device is closed or
        /// disconnected, the local value stays changed although nothing was sent.
        /// </summary>
        private void ApplyPropertyChange(CommandRequest request)
        {
            using (this.mMutex.Lock())
            {
                this.ThrowOnDetachedOrClosed(false);
                this.ThrowOnDisconnected();
                this.SendCommandRequest(request);
            }
        }

        private void HandlePollTimerTimeout()
        {
            using (this.mMutex.Lock())
            {
                // Also returns when the link is down. A tick already waiting on the mutex
                // therefore does nothing if a disconnect happened meanwhile.
                if (!this.IsConnected || !this.IsOpenAndNotDetached())
                {
                    return;
                }
                if (this.IsPollingPaused)
                {
                    return;
                }

                try 
                {
                    // Reads and applies every complete reply already waiting. The loop stops at
                    // the first null, which means no full packet was read or a line failed to
                    // parse.
                    while (true)
                    {
                        var response = this.ReadCommandResponse();
                        if (response != null)
                        {
                            this.ProcessCommandResponse(response);
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Only queues the queries. Their answers are applied by the read loop on a
                    // later tick, about a second after this one.
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LaserTemp));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.BoardTemp));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LaserTargetTempComp));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.TEC));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LaserOnOff));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.MaxMeasuredLaserTemp));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.MinMeasuredLaserTemp));
                    this.SendCommandRequest(CommandRequest.Ask(CommandsV1.LaserCurrent));

                    // The total-hour counters exist only in the second vocabulary. They are
                    // queried only from firmware revision 13 on, so they stay at their defaults on
                    // older firmware.
                    if (this.FirmwareRevision >= 13)
                    {
                        this.SendCommandRequest(CommandRequest.Ask(CommandsV2.TotalTimeOnHours));
                        this.SendCommandRequest(CommandRequest.Ask(CommandsV2.TotalTimeLasingHours));
                    }
                }
                catch (Exception e)
                {
                    // Logged and swallowed because this runs on a timer thread. A short send or a
                    // failed read has already disconnected the device, which also stops the timer.
                    Console.WriteLine("M4Laser: Poll timer caught exception: " + e.Message);
                }
            }
        }

        private void ProcessCommandResponse(CommandResponse response)
        {
            // Only the first value of a reply is used. A reply without values is dropped.
            if (response.Values.Count < 1)
            {
                return;
            }

            var value = response.Values[0];

            // The vocabulary decides which enum the letter is read as. For example, '!f' maps to
            // TotalTimeOnHours, while '$f' maps to LaserTargetTempComp.
            if (response.Vocabulary == 1)
            {
                switch ((CommandsV1)response.Command)
                {
                    case CommandsV1.LoadParameters:
                    case CommandsV1.UseCurrentModulation:
                        break;
                    case CommandsV1.FirmwareRevision:
                        this.SetProperty(ref this.mFirmwareRevision, value, nameof(FirmwareRevision));
                        break;
                    case CommandsV1.SerialNumber:
                        // The serial number arrives as an integer and is stored as its decimal
                        // text.
                        this.SetProperty(ref this.mSerialNumber, value.ToString(), "SerialNumber");
                        break;
                    case CommandsV1.BoardTemp:
                        // Temperatures, PID terms and currents arrive in hundredths. For example,
                        // "$a2534" sets BoardTemperature to 25.34.
                        this.SetProperty(ref this.mBoardTemperature, (float)value / 100f, nameof(BoardTemperature));
                        break;
                    case CommandsV1.PIDParamP:
                        this.SetProperty(ref this.mPIDParamP, (float)value / 100f, nameof(PIDParamP));
                        break;
                    case CommandsV1.PIDParamI:
                        this.SetProperty(ref this.mPIDParamI, (float)value / 100f, nameof(PIDParamI));
                        break;
                    case CommandsV1.PIDParamD:
                        this.SetProperty(ref this.mPIDParamD, (float)value / 100f, nameof(PIDParamD));
                        break;
                    case CommandsV1.LaserOnOff:
                        this.SetProperty(ref this.mIsLaserOn, value == 1, nameof(IsLaserOn));
                        break;
                    case CommandsV1.LaserTemp:
                        this.SetProperty(ref this.mLaserTemperature, (float)value / 100f, nameof(LaserTemperature));
                        break;
                    case CommandsV1.LaserTargetTemp:
                        this.SetProperty(ref this.mTargetTemperature, (float)value / 100f, nameof(TargetTemperature));
                        break;
                    case CommandsV1.LaserTempCompK:
                        // Read back unscaled, matching how its setter sends it.
                        this.SetProperty(ref this.mTargetTemperatureCompK, (float)value, nameof(TargetTemperatureCompK));
                        break;
                    case CommandsV1.LaserTargetTempComp:
                        this.SetProperty(ref this.mTargetTemperatureComp, (float)value / 100f, nameof(TargetTemperatureComp));
                        break;
                    case CommandsV1.MinMeasuredLaserTemp:
                        this.SetProperty(ref this.mLaserTemperatureMin, (float)value / 100f, nameof(LaserTemperatureMin));
                        break;
                    case CommandsV1.MaxMeasuredLaserTemp:
                        this.SetProperty(ref this.mLaserTemperatureMax, (float)value / 100f, nameof(LaserTemperatureMax));
                        break;
                    case CommandsV1.LaserCurrent:
                        this.SetProperty(ref this.mLaserCurrentMa, (float)value / 100f, nameof(LaserCurrentMa));
                        break;
                    case CommandsV1.LaserMaxCurrent:
                        this.SetProperty(ref this.mLaserMaxCurrentMa, (float)value / 100f, nameof(LaserMaxCurrentMa));
                        break;
                    case CommandsV1.CurrentScaleK:
                        this.SetProperty(ref this.mCurrentScaleK, (float)value, nameof(CurrentScaleK));
                        break;
                    case CommandsV1.CurrentScaleM:
                        this.SetProperty(ref this.mCurrentScaleM, (float)value, nameof(CurrentScaleM));
                        break;
                    case CommandsV1.TEC:
                        this.SetProperty(ref this.mTEC, (float)value, nameof(TEC));
                        break;
                    default:
                        // Vocabulary-1 letters without a case here, such as SaveParameters or the
                        // modulation settings, end up in this log.
                        Console.WriteLine("M4Laser: Unhandled response(1): '" + response.Raw + "'");
                        break;
                }
            }
            else if (response.Vocabulary == 2)
            {
                switch ((CommandsV2)response.Command)
                {
                    case CommandsV2.TotalTimeOnHours:
                        this.SetProperty(ref this.mTotalTimeOnHours, value, nameof(TotalTimeOnHours));
                        break;
                    case CommandsV2.TotalTimeLasingHours:
                        this.SetProperty(ref this.mTotalTimeLasingHours, value, nameof(TotalTimeLasingHours));
                        break;
                    default:
                        Console.WriteLine("M4Laser: Unhandled response(2): '" + response.Raw + "'");
                        break;
                }
            }
        }

        private void SendCommandRequest(CommandRequest request)
        {
            // An empty string, which RequestToString produces for an unknown vocabulary, is
            // skipped without sending.
            var s = RequestToString(request);
            if (!String.IsNullOrEmpty(s))
            {
                this.SendLine(s);
            }
        }

        /// <summary>
        /// Returns null both when nothing was read and when the line could not be parsed, so
        /// callers cannot tell the two apart.
        /// </summary>
        private CommandResponse ReadCommandResponse()
        {
            var line = this.ReadLine();
            if (!String.IsNullOrEmpty(line))
            {
                return ResponseFromString(line);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the prefix ('$' or '!'), the letter, an optional '?', and the values. For
        /// example, Ask(LaserTemp) gives "$b?", Set(LaserOnOff, 1) gives "$j1", and values 5 and 7
        /// give "5:7" after the letter.
        /// </summary>
        private string RequestToString(CommandRequest request)
        {
            var sb = new StringBuilder();
            if (request.Vocabulary == 1 || request.Vocabulary == 2)
            {
                sb.Append(request.Vocabulary == 1 ? '$' : '!');
                sb.Append(request.Command);
                if (request.Question)
                {
                    sb.Append('?');
                }

                if (request.Values.Any())
                {
                    foreach (var value in request.Values)
                    {
                        sb.Append(value);
                        sb.Append(':');
                    }
                    // Removes the trailing colon left by the loop. For example, "5:7:" becomes
                    // "5:7".
                    sb.Remove(sb.Length - 1, 1);
                }
            }

            return sb.ToString();
        }

        private CommandResponse ResponseFromString(string s)
        {
            try
            {
                var response = new CommandResponse();
                // Callers pass only non-empty lines. A one-character line passes this check but
                // then fails at s[1], which also lands in the catch.
                if (s[0] == '$')
                {
                    response.Vocabulary = 1;
                }
                else if (s[0] == '!')
                {
                    response.Vocabulary = 2;
                }
                else
                {
                    throw new ArgumentException();
                }

                response.Command = s[1];

                // Everything after the letter must be colon-separated integers. An empty
                // remainder, as in "$S", or text such as "12a" makes int.Parse throw. The catch
                // turns that into a logged null.
                response.Values.AddRange(s.Substring(2).Split(':').Select(v => int.Parse(v)));
                response.Raw = s;

                return response;
            }
            catch
            {
                Console.WriteLine("M4Laser: Malformed command response: \"" + s + "\"");
                return null;
            }
        }

        private void SendLine(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return;
            }

            // The appended carriage return counts toward the packet-size limit, so the longest
            // line is one character shorter than a packet.
            s += '\r';
            if (s.Length > this.mDevice.PacketSize)
            {
                throw new ArgumentException("Line too long");
            }

            this.ThrowOnDisconnected();
            // Every line travels in exactly one packet, zero-filled after the text.
            var packetBytes = new byte[this.mDevice.PacketSize];
            Encoding.ASCII.GetBytes(s, 0, s.Length, packetBytes, 0);
            var result = this.mDevice.SendPacket(packetBytes, 100);
            // A short or failed send is treated as a lost device. The link is closed, which also
            // stops the poll timer, and InvalidOperationException is thrown.
            if (result < packetBytes.Length)
            {
                this.DisconnectFromDevice();
                this.ThrowOnDisconnected();
            }
        }

        private string ReadLine()
        {
            this.ThrowOnDisconnected();
            var packetBytes = new byte[this.mDevice.PacketSize];
            var result = this.mDevice.ReadPacket(packetBytes, 0);
            // Only a full packet is decoded. StreamReader.ReadLine stops at the first carriage
            // return or line feed, so any bytes after the first line in the packet are dropped.
            if (result == this.mDevice.PacketSize)
            {
                using (var reader = new StreamReader(new MemoryStream(packetBytes), Encoding.ASCII))
                {
                    return reader.ReadLine();
                } 
            }
            else if (result < 0)
            {
                this.DisconnectFromDevice();
                this.ThrowOnDisconnected();
                return null;
            }
            else
            {
                // Any other non-negative count that is not a full packet is treated as no data.
                return null;
            }
        }

        private bool ConnectToDevice()
        {
            if (!this.IsConnected)
            {
                if (this.mDevice.Open(this.mDevicePath, 0xFFAC, 512))
                {
                    this.IsConnected = true;
                    // The first poll tick comes 100 ms after connecting, then one every 1000 ms.
                    this.mPollTimer.Change(100, 1000);
                }
            }
            return this.IsConnected;
        }

        private void DisconnectFromDevice()
        {
            if (this.IsConnected)
            {
                // Stops the timer before closing the device and clearing the flag. Calling this
                // while already disconnected does nothing.
                this.mPollTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                this.mDevice.Close();
                this.IsConnected = false;
            }
        }

        private void ThrowOnDisconnected()
        {
            // SendLine and ReadLine check this before touching the device. Property setters and
            // SetLaserCurrentMa also check it up front.
            if (!this.IsConnected)
            {
                throw new InvalidOperationException("Device disconnected");
            }
        }
    }
}
