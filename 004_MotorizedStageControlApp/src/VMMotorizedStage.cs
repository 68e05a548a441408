/*
 * Presents one motorized table as a view model. It wraps up to three axis motor view models and
 * polls them on a 200 ms dispatcher timer while the stage is selected. It also turns raw keyboard
 * messages into per-axis move and stop calls. Selecting the stage starts the poll timer and hooks
 * the thread message filter, and deselecting or disposing undoes both. Burn-in, transport and
 * removal routines all run through one automation slot guarded by BurnInRunning, with a one-second
 * countdown for the UI; their Finished callback is posted back to the UI dispatcher to clear the
 * slot and re-send each motor's speed and currents.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;

using RENRIVAN.WPFElements;
using RENRIVAN.UIBase;
using RENRIVAN.Hardware.M4;

namespace MotorizedStageControlApp
{
    public class VMMotorizedStage : VMBase
    {
        #region Data Members

        /// <summary>
        /// Table handed to the constructor; when it was null, no motor view models or poll timer
        /// exist and HandleSelected returns early. Dispose closes it and sets it back to null.
        /// </summary>
        private M4MotorizedTable mTable;
        /// <summary>
        /// Polls motor state every 200 ms; it is created only when a table is given, and it is
        /// started and stopped by selection.
        /// </summary>
        private DispatcherTimer mUpdateTimer;
        /// <summary>
        /// Last shift state seen by the message filter; a shift key-down sets it and a shift key-up
        /// clears it, and it is passed to MoveHome/MoveAway to pick the tenfold positioning step.
        /// </summary>
        private bool mKeyShiftDown;
        /// <summary>
        /// The single active automation, or null. StartAutomation stops a different previous one
        /// before replacing it, and StopAutomation clears it.
        /// </summary>
        private Automation mAutomation;
        /// <summary>
        /// Ticks once per second to count BurnInCountdownSecs down for display; it does not end the
        /// automation itself.
        /// </summary>
        private DispatcherTimer mBurnInCountdownTimer;

        #endregion

        #region Exposed Data Members

        /// <summary>
        /// Gets the vm for the X motor
        /// </summary>
        public VMMotor XMotor { get; private set; }

        /// <summary>
        /// Gets the vm for the Y motor
        /// </summary>
        public VMMotor YMotor { get; private set; }

        /// <summary>
        /// Gets the vm for the Z motor
        /// </summary>
        public VMMotor ZMotor { get; private set; }

        private bool mIsSelected;
        /// <summary>
        /// Gets or sets a flag indicating whether this stage is the selected stage
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return mIsSelected;
            }
            set
            {
                // The equality guard keeps HandleSelected from running twice for the same state,
                // which would add the message filter handler a second time and double every key
                // action.
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    HandleSelected(mIsSelected);
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        private bool mIsBusy;
        /// <summary>
        /// Gets or sets flag when we're busy, to indicate in UI
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return mIsBusy;
            }
            set
            {
                mIsBusy = value;
                NotifyPropertyChanged("IsBusy");
            }
        }

        private string mName;
        /// <summary>
        /// Gets or sets the name of the stage
        /// </summary>
        public string Name
        {
            get
            {
                return mName;
            }
            set
            {
                mName = value;
                NotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets a flag  indicating if we have an acitve automation
        /// </summary>
        public bool HasAutomation
        {
            get
            {
                // True from StartAutomation until StopAutomation clears the slot.
                return mAutomation != null;
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Gets the close command
        /// </summary>
        public ICommand CloseCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        VMMain.Instance.CloseStage(this);
                    });
            }
        }

        /// <summary>
        /// Gets the relay command for trying to auto load and apply a config file
        /// </summary>
        public ICommand AutoLoadConfigCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        // AutoLoadConfig is async void, so the command returns at once while
                        // IsBusy marks the load in the UI.
                        AutoLoadConfig();
                    },
                    null,
                    "Load config file",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/load.png")),
                    "Attempt to locate and load config file for the stage");
            }
        }

        /// <summary>
        /// Gets the relay command for homing all motors
        /// </summary>
        public ICommand HomeAllCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        // Each axis is optional, so homing is started on every axis that exists;
                        // VMMotor.DoHoming ignores the call for an axis that is already homing.
                        if (XMotor != null)
                        {
                            XMotor.DoHoming();
                        }
                        if (YMotor != null)
                        {
                            YMotor.DoHoming();
                        }
                        if (ZMotor != null)
                        {
                            ZMotor.DoHoming();
                        }
                    },
                    null,
                    "Home all",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/home.png")),
                    "Initiates homing for all motors");
            }
        }

        /// <summary>
        /// Gets the relay command for stopping all motors
        /// </summary>
        public ICommand StopAllCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        // Stops through the table directly rather than through the motor view
                        // models, so their target positions are not reset here; the next Update
                        // tick resyncs targets only for axes in freerun mode or homing.
                        mTable.StopAllMotors();
                    },
                    null,
                    "Stop all",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/stop.png")),
                    "Stops all motors");
            }
        }
        
        /// <summary>
        /// Gets the relay command for switching to transportation position
        /// </summary>
        public ICommand TransportPositionCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        TransportPositionAllMotors();
                    },
                    null,
                    "TransportPosition",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/airplane.png")),
                    "Moves to transportation position.");
            }
        }

        /// <summary>
        /// Gets the relay command for Stage removal position
        /// </summary>
        public ICommand TakeAppartPositionCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        TakeAppartPosition();
                    },
                    null,
                    "Stage removal position",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/airplane.png")),
                    "Positions the stage for easy removal from microscope.");
            }
        }

        

        /// <summary>
        /// Burn-in duration in minutes; BurnInAutomation refuses to start when it is zero or
        /// negative, and it multiplies it by 60 for the automation limit and the countdown.
        /// </summary>
        private int mBurnInTimeMinutes;
        public int BurnInTimeMinutes
        {
            get
            {
                return mBurnInTimeMinutes;
            }
            set
            {
                mBurnInTimeMinutes = value;
                NotifyPropertyChanged("BurnInTimeMinutes");
            }
        }

        /// <summary>
        /// Lower end of the speed range handed to the automation as SpeedMin; the constructor sets
        /// it equal to BurnInSpeedMax, which gives a single speed.
        /// </summary>
        private int mBurnInSpeedMin;
        public int BurnInSpeedMin
        {
            get
            {
                return mBurnInSpeedMin;
            }
            set
            {
                mBurnInSpeedMin = value;
                NotifyPropertyChanged("BurnInSpeedMin");
            }
        }

        /// <summary>
        /// Upper end of the speed range, handed over as SpeedMax.
        /// </summary>
        private int mBurnInSpeedMax;
        public int BurnInSpeedMax
        {
            get
            {
                return mBurnInSpeedMax;
            }
            set
            {
                mBurnInSpeedMax = value;
                NotifyPropertyChanged("BurnInSpeedMax");
            }
        }

        /// <summary>
        /// Gets the relay command for starting the burn-in automation
        /// </summary>
        public ICommand BurnInStartCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        StartBurnInAutomation();
                    },
                    null,
                    "Burn in",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/burn.png")),
                    "Starts simple burn-in procedure");
            }
        }


        /// <summary>
        /// Gets the relay command for starting the burn-in automation
        /// </summary>
        public ICommand BurnInXStartCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        StartBurnInXAutomation();
                    },
                    null,
                    "X",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/burn.png")),
                    "Starts simple burn-in-X procedure");
            }
        }

        /// <summary>
        /// Gets the relay command for starting the burn-in automation
        /// </summary>
        public ICommand BurnInYStartCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        StartBurnInYAutomation();
                    },
                    null,
                    "Y",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/burn.png")),
                    "Starts simple burn-in-Y procedure");
            }
        }

        /// <summary>
        /// Gets the relay command for starting the burn-in automation
        /// </summary>
        public ICommand BurnInZStartCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        StartBurnInZAutomation();
                    },
                    null,
                    "Z",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/burn.png")),
                    "Starts simple burn-in-Z procedure");
            }
        }

        /// <summary>
        /// Gets the relay command for stopping the burn-in procedure
        /// </summary>
        public ICommand BurnInStopCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        StopBurnInAutomation();
                    },
                    null,
                    "Abort",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/stop.png")),
                    "Aborts burn-in procedure");
            }
        }

        /// <summary>
        /// Moves all motors of the stage into transport position
        /// </summary>
        public void TransportPositionAllMotors()
        {
            // Runs through BurnInAutomation, so the transport move is refused while any automation
            // is active or while BurnInTimeMinutes is not positive, and it uses the burn-in
            // countdown and busy flags.
            BurnInAutomation(new SimpleTableTransportPosition());
        }

        /// <summary>
        /// Moves the stage into the position for removal
        /// </summary>
        public void TakeAppartPosition()
        {
            // Shares the burn-in path and its guards in the same way as the transport position.
            BurnInAutomation(new SimpleTableTakeAppartPosition());
        }

        #endregion

        #region Burn-In Automation

        private bool mBurnInRunning;
        /// <summary>
        /// Gets or sets a flag indicating whether the burn-in procedure is running
        /// </summary>
        public bool BurnInRunning
        {
            get
            {
                return mBurnInRunning;
            }
            set
            {
                // Set true by BurnInAutomation and set false only in its Finished callback; while
                // it is true, no new burn-in-path automation can start.
                mBurnInRunning = value;
                NotifyPropertyChanged("BurnInRunning");
            }
        }

        private int mBurnInCountdownSecs;
        /// <summary>
        /// Gets or sets the number of seconds left in the countdown
        /// </summary>
        public int BurnInCountdownSecs
        {
            get
            {
                return mBurnInCountdownSecs;
            }
            set
            {
                mBurnInCountdownSecs = value;
                NotifyPropertyChanged("BurnInCountdownSecs");
                // BurnInCountdownString is derived from this value, so both change notices are
                // raised together.
                NotifyPropertyChanged("BurnInCountdownString");
            }
        }

        /// <summary>
        /// Gets a string describing the number of seconds left in the countdown
        /// </summary>
        public string BurnInCountdownString
        {
            get
            {
                // Example: 45 gives "45 sec"; 125 gives 125/60 = 2 and 125%60 = 5, so the text is
                // "02 min 05 sec".
                if (BurnInCountdownSecs <= 60)
                {
                    return string.Format("{0:d2} sec", BurnInCountdownSecs);
                }
                else
                {
                    return string.Format("{0:d2} min {1:d2} sec", BurnInCountdownSecs / 60, BurnInCountdownSecs % 60);
                }
            }
        }

        #endregion
        #region Construction and Destruction

        public VMMotorizedStage(M4MotorizedTable table)
        {
            // A null table is tolerated: there are then no motors and no poll timer, and only the
            // burn-in defaults and the countdown timer are set up.
            if (table != null)
            {
                mTable = table;

                if (mTable.XMotor != null)
                {
                    // A view model is built only for an axis the table provides, and each one gets
                    // this stage as its owner.
                    XMotor = new VMMotor(mTable.XMotor, mTable.XMotor.Name, this);
                }
                if (mTable.YMotor != null)
                {
                    YMotor = new VMMotor(mTable.YMotor, mTable.YMotor.Name, this);
                }
                if (mTable.ZMotor != null)
                {
                    ZMotor = new VMMotor(mTable.ZMotor, mTable.ZMotor.Name, this);
                }

                // Default settings
                SetDefaultSettings();

                // Update timer
                mUpdateTimer = new DispatcherTimer();
                // The timer is created stopped and only begins when IsSelected turns true.
                mUpdateTimer.Interval = TimeSpan.FromMilliseconds(200);
                // Tick runs on the UI thread, so VMMotor.Update can raise property changes
                // directly.
                mUpdateTimer.Tick += (s, e) => { UpdateMotors(); };
            }

            // Default settings
            BurnInTimeMinutes = 10;
            // The defaults are set through the properties, so they raise change notices even when
            // the table is null.
            BurnInSpeedMin = 600000;
            BurnInSpeedMax = 600000;

            // Countdown timer
            mBurnInCountdownTimer = new DispatcherTimer();
            mBurnInCountdownTimer.Interval = TimeSpan.FromSeconds(1);
            mBurnInCountdownTimer.Tick += (s, e) => { 
                // The value stops at zero rather than going negative; the timer keeps ticking
                // until the Finished cleanup stops it.
                if (BurnInCountdownSecs>0)
                {
                    BurnInCountdownSecs--;
                }
            };
        }

        /// <summary>
        /// Releases resources
        /// </summary>
        public void Dispose()
        {
            // Stopping the automation first re-sends motor settings while the table is still open,
            // before it is closed below.
            StopAutomation();
            if (mTable != null)
            {
                // HandleSelected needs mUpdateTimer and mTable, so it must run before they are
                // nulled; it stops polling and removes the key filter.
                HandleSelected(false);
                mUpdateTimer = null;
                mTable.Close();
                mTable = null;
            }
        }

        /// <summary>
        /// Sets default motor settings in case we have no config file
        /// </summary>
        public void SetDefaultSettings()
        {
            if (XMotor != null)
            {
                // Each property setter pushes its value to the driver at once; CurrentHold and
                // CurrentRun each call ConfigureCurrents with both stored fields, so the current
                // pair is sent twice.
                XMotor.Speed = 600000;
                XMotor.CurrentHold = 0;
                XMotor.CurrentRun = 14;
                // Limits are in steps and feed the TargetPosition clamp in VMMotor when
                // LimitToMinMax is set.
                XMotor.MinPosition = 0;
                XMotor.MaxPosition = 9350000;
            }
            if (YMotor != null)
            {
                YMotor.Speed = 600000;
                YMotor.CurrentHold = 0;
                YMotor.CurrentRun = 16;
                YMotor.MinPosition = 0;
                YMotor.MaxPosition = 5800000;
            }
            if (ZMotor != null)
            {
                ZMotor.Speed = 600000;
                ZMotor.CurrentHold = 0;
                ZMotor.CurrentRun = 18;
                ZMotor.MinPosition = 0;
                ZMotor.MaxPosition = 500000;
            }
        }

        /// <summary>
        /// Applies settings from a config file to motors that are not homing
        /// </summary>
        public void LoadSettingsFromConfigFile(ModelMain.ConfigSettings settings)
        {
            // Axes that are homing are skipped, so their speed, currents and limits stay unchanged
            // until a later load.
            if (XMotor != null && !XMotor.IsHoming)
            {
                XMotor.Speed = settings.SpeedXFast;
                XMotor.CurrentHold = settings.StandbyCurrentX;
                XMotor.CurrentRun = settings.CurrentX;
                // Min and max are sorted here, so a file with swapped values such as 9000 and 100
                // still gives MinPosition 100 and MaxPosition 9000.
                XMotor.MinPosition = Math.Min(settings.MinPosX, settings.MaxPosX);
                XMotor.MaxPosition = Math.Max(settings.MinPosX, settings.MaxPosX);
            }
            if (YMotor != null && !YMotor.IsHoming)
            {
                YMotor.Speed = settings.SpeedYFast;
                YMotor.CurrentHold = settings.StandbyCurrentY;
                YMotor.CurrentRun = settings.CurrentY;
                YMotor.MinPosition = Math.Min(settings.MinPosY, settings.MaxPosY);
                YMotor.MaxPosition = Math.Max(settings.MinPosY, settings.MaxPosY);
            }
            if (ZMotor != null && !ZMotor.IsHoming)
            {
                
                ZMotor.Speed = settings.SpeedFocusFast;
                ZMotor.CurrentHold = settings.StandbyCurrentFocus;
                ZMotor.CurrentRun = settings.CurrentFocus;
                ZMotor.MinPosition = Math.Min(settings.MinPosFocus, settings.MaxPosFocus);
                ZMotor.MaxPosition = Math.Max(settings.MinPosFocus, settings.MaxPosFocus);
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Stops current automation and starts a new one
        /// </summary>
        public void StartAutomation(Automation automation)
        {
            // Passing the instance that is already active skips Stop and calls Start on it again.
            if (mAutomation != null && mAutomation != automation)
            {
                mAutomation.Stop();
            }
            mAutomation = automation;
            mAutomation.Start();
            NotifyPropertyChanged("HasAutomation");
        }

        /// <summary>
        /// Stops current automation and re-applies settings
        /// </summary>
        public void StopAutomation()
        {
            if (mAutomation != null)
            {
                mAutomation.Stop();
                mAutomation = null;
            }
            // Each motor's stored speed and currents are re-sent to its driver whether or not an
            // automation was running, so the driver again holds the values shown in the view.
            if (XMotor != null)
            {
                XMotor.ReApplySettings();
            }
            if (YMotor != null)
            {
                YMotor.ReApplySettings();
            }
            if (ZMotor != null)
            {
                ZMotor.ReApplySettings();
            }
            NotifyPropertyChanged("HasAutomation");
        }

        /// <summary>
        /// Starts the burn-in procedure
        /// </summary>
        private void StartBurnInAutomation()
        {
            BurnInAutomation(new SimpleTableBurnInAutomation());
        }

        /// <summary>
        /// Starts the burn-in procedure for X motor
        /// </summary>
        private void StartBurnInXAutomation()
        {
            BurnInAutomation(new SimpleTableBurnInXAutomation());
        }

        /// <summary>
        /// Starts the burn-in procedure for Y motor
        /// </summary>
        private void StartBurnInYAutomation()
        {
            BurnInAutomation(new SimpleTableBurnInYAutomation());
        }

        /// <summary>
        /// Starts the burn-in procedure for Z motor
        /// </summary>
        private void StartBurnInZAutomation()
        {
            BurnInAutomation(new SimpleTableBurnInZAutomation());
        }

        /// <summary>
        /// Starts the burn-in procedure
        /// </summary>
        private void BurnInAutomation(SimpleTableBurnInAutomation automation)
        {
            // A burn-in-path automation starts only when the slot is empty, no burn-in is flagged
            // and the duration is positive; otherwise the call returns without any notice.
            if (mAutomation != null || BurnInRunning || BurnInTimeMinutes <= 0)
            {
                return;
            }

            BurnInRunning = true;
            IsBusy = true;

            // The automation gets the table itself and the limits of each present axis; limits for
            // absent axes are not set here.
            automation.Table = mTable;
            // Example: 10 minutes gives 600 seconds, which also seeds the countdown below.
            automation.MaximumDurationSeconds = BurnInTimeMinutes * 60;
            automation.DownDelayMs = 1000;
            automation.SpeedMin = BurnInSpeedMin;
            automation.SpeedMax = BurnInSpeedMax;
            if (XMotor != null)
            {
                automation.MinX = XMotor.MinPosition;
                automation.MaxX = XMotor.MaxPosition;
            }
            if (YMotor != null)
            {
                automation.MinY = YMotor.MinPosition;
                automation.MaxY = YMotor.MaxPosition;
            }

            if (ZMotor != null)
            {
                automation.MinZ = ZMotor.MinPosition;
                automation.MaxZ = ZMotor.MaxPosition;
            }

            // Cleanup is posted to the application dispatcher so the timer and bound properties
            // are touched on the UI thread; if no dispatcher is available, the cleanup does not
            // run and BurnInRunning stays true.
            automation.Finished += () =>
            {
                if (System.Windows.Application.Current.Dispatcher != null)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // StopAutomation runs first, clearing the slot and re-sending motor
                        // settings, and then the countdown and both flags are reset.
                        StopAutomation();
                        mBurnInCountdownTimer.Stop();
                        BurnInRunning = false;
                        IsBusy = false;
                    }));
                }
            };

            // The countdown is filled and started before the automation starts, so the display
            // already shows the full time.
            BurnInCountdownSecs = automation.MaximumDurationSeconds;
            mBurnInCountdownTimer.Start();

            StartAutomation(automation);
        }

        /// <summary>
        /// Stops the burn-in procedure
        /// </summary>
        private void StopBurnInAutomation()
        {
            // Aborting only stops the automation here; BurnInRunning, IsBusy and the countdown are
            // reset by the Finished callback.
            StopAutomation();
        }

        /// <summary>
        /// Tries to locate, load and apply settings from a config file
        /// </summary>
        async private void AutoLoadConfig()
        {
            IsBusy = true;
            // Both awaits resume on the UI thread, so IsBusy and the motor properties are set
            // there; a null settings result leaves every motor unchanged.
            string filename = await ModelMain.Instance.CheckForConfigFileAsync();
            ModelMain.ConfigSettings settings = await ModelMain.Instance.LoadConfigSettingAsync(filename);
            if (settings!=null)
            {
                LoadSettingsFromConfigFile(settings);
            }
            IsBusy = false;
        }

        /// <summary>
        /// Update motors
        /// </summary>
        private void UpdateMotors()
        {
            if (XMotor != null)
            {
                XMotor.Update();
            }
            if (YMotor != null)
            {
                YMotor.Update();
            }
            if (ZMotor != null)
            {
                ZMotor.Update();
            }
        }

        /// <summary>
        /// Used to register key press events and motorized box selection,
        /// for manual control. Don't do this in ctor of VMMotorizedStage,
        /// because then only last loaded stage will get key events!
        /// </summary>
        private void HandleSelected(bool selected)
        {
            // With no table there is no timer to start, so selection changes do nothing.
            if (mTable == null)
            {
                return;
            }

            if (selected)
            {
                mUpdateTimer.Start();
                // The handler is present only while the stage is selected, so only the selected
                // stage reacts to keys.
                ComponentDispatcher.ThreadFilterMessage += ComponentDispatcher_ThreadFilterMessage;
            }
            else
            {
                // Removing the handler mirrors the add above; polling stops together with key
                // handling.
                mUpdateTimer.Stop();
                ComponentDispatcher.ThreadFilterMessage -= ComponentDispatcher_ThreadFilterMessage;
            }
        }

        /// <summary>
        /// Handles key directional key down to manually control motors
        /// </summary>
        private void HandleKeyDown(Key key, bool shift)
        {
            switch (key)
            {
                // Up/Down drive Y, Left/Right drive X and PageUp/PageDown drive Z, with Up, Left
                // and PageUp going toward home. Shift asks for a tenfold step in positioning mode
                // and has no effect in freerun mode.
                case Key.Up:
                    if (YMotor != null)
                    {
                        YMotor.MoveHome(shift);
                    }
                    break;
                case Key.Down:
                    if (YMotor != null)
                    {
                        YMotor.MoveAway(shift);
                    }
                    break;
                case Key.Left:
                    if (XMotor != null)
                    {
                        XMotor.MoveHome(shift);
                    }
                    break;
                case Key.Right:
                    if (XMotor != null)
                    {
                        XMotor.MoveAway(shift);
                    }
                    break;
                case Key.PageUp:
                    if (ZMotor != null)
                    {
                        ZMotor.MoveHome(shift);
                    }
                    break;
                case Key.PageDown:
                    if (ZMotor != null)
                    {
                        ZMotor.MoveAway(shift);
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles key directional key up to manually control motors
        /// </summary>
        private void HandleKeyUp(Key key)
        {
            switch (key)
            {
                // Either direction key stops that axis on key-up; VMMotor.StopMove acts only in
                // freerun mode without continuous motion and does nothing otherwise.
                case Key.Up:
                case Key.Down:
                    if (YMotor != null)
                    {
                        YMotor.StopMove();
                    }
                    break;
                case Key.Left:
                case Key.Right:
                    if (XMotor != null)
                    {
                        XMotor.StopMove();
                    }
                    break;
                case Key.PageUp:
                case Key.PageDown:
                    if (ZMotor != null)
                    {
                        ZMotor.StopMove();
                    }
                    break;
            }
        }

        private void ComponentDispatcher_ThreadFilterMessage(ref System.Windows.Interop.MSG msg, ref bool handled)
        {
            // Only the two key messages decoded below are considered, and only while this stage is
            // selected; all other messages pass through untouched.
            if ((msg.message != 0x100 && msg.message != 0x101) || !IsSelected)
            {
                return;
            }

            // 0x100 is taken as key-down and 0x101 as key-up.
            bool down = msg.message == 0x100;
            // Bits 16 to 24 of lParam hold the scan code plus the extended-key bit, so masking
            // with 0x1ff gives 72 for a plain key and 328 = 256 + 72 for its extended twin; the
            // switch below treats both as the same key.
            int scanCode = ((int)msg.lParam.ToInt64() >> 16) & 0x1ff;

            // Translate scan codes to WPF keys
            Key key = Key.None;
            // Codes outside this table leave key as Key.None, and the message is passed on
            // unhandled.
            switch (scanCode)
            {
                case 72:
                case 328:
                    key = Key.Up;
                    break;
                case 80:
                case 336:
                    key = Key.Down;
                    break;
                case 75:
                case 331:
                    key = Key.Left;
                    break;
                case 77:
                case 333:
                    key = Key.Right;
                    break;
                case 73:
                case 329:
                    key = Key.PageUp;
                    break;
                case 81:
                case 337:
                    key = Key.PageDown;
                    break;
                case 42:
                case 54:
                    // Both codes update the one shared shift flag.
                    key = Key.LeftShift;
                    break;
            }

            // Shift needs special treatment
            if (key == Key.LeftShift)
            {
                // Shift is remembered rather than acted on and is never marked handled; its state
                // goes with the next direction key-down.
                mKeyShiftDown = down;
                return;
            }

            // Got a valid key, handle it
            if (key != Key.None)
            {
                if (down)
                {
                    // A held key repeats key-down messages, and each one calls MoveHome or
                    // MoveAway again.
                    HandleKeyDown(key, mKeyShiftDown);
                }
                else
                {
                    HandleKeyUp(key);
                }
                // Marking the message handled keeps the key from being processed further by WPF.
                handled = true;
            }

        }

        #endregion
    }
}
