using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using RENRIVAN.Hardware.Trinamic5031;
using RENRIVAN.WPFElements;
using RENRIVAN.UIBase;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// View model class wrapping the Trinamic motor driver
    /// </summary>
    public class VMMotor : VMBase
    {
        #region Data Members

        /// <summary>
        /// Each VMMotor wraps exactly one driver. All commands and reads below act on that driver.
        /// </summary>
        private Trinamic5031MotorDriver mMotor;         // Wrapped motor driver object
        
        /// <summary>
        /// This is static, so all VMMotor instances share it. Each constructor overwrites MinSpeed
        /// and MaxSpeed, so the last motor built sets the values for every motor.
        /// </summary>
        public static int MinSpeed = 0;                 // Lowest allowed motor speed
        public static int MaxSpeed = 0;                 // Highest allowed motor speed

        private int mSpeed;                             // Set motor speed in Hz
        private int mCurrentHold;                       // Percentage of ICs hold current
        private int mCurrentRun;                        // Percentage of ICs maximum current
        private bool mIsHoming;                         // Flag for homing in progress
        private int mMinPosition;                       // Minimum allowed motor position in steps
        private int mMaxPosition;                       // Maximum allowed motor position in steps
        private int mTargetPosition;                    // Target motor position in steps
        private int mPositioningStepSize;               // Next step size in positioning mode
        private bool mLimitToMinMax;                    // Do we stick to set min and max limits?
        private bool mHasWarnedNoHoming;                // Flag for one small user notification (once)
        private bool mFreerunMode;                      // Flag for freerun mode (default)
        private bool mPositioningMode;                  // Flag for positioning mode
        private bool mContinuousMotion;                 // Flag for continuous motion

        #endregion

        #region Exposed Data Members

        public VMMotorizedStage Stage { get; private set; }

        /// <summary>
        /// Gets the name of the motor
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the motor speed in Hz
        /// </summary>
        public int Speed
        {
            get
            {
                return mSpeed;
            }
            set
            {
                mSpeed = value;
                // The value is sent to the driver on every assignment, even when it is unchanged.
                mMotor.SetSpeed(mSpeed);
                NotifyPropertyChanged("Speed");
            }
        }

        /// <summary>
        /// Gets or sets the current hold percentage
        /// </summary>
        public int CurrentHold
        {
            get
            {
                return mCurrentHold;
            }
            set
            {
                mCurrentHold = value;
                // The driver takes hold and run current as one pair, so both setters resend the
                // pair. The other value goes out as last stored, which is 0 on a freshly built
                // motor.
                mMotor.ConfigureCurrents(mCurrentHold, mCurrentRun);
                NotifyPropertyChanged("CurrentHold");
            }
        }

        /// <summary>
        /// Gets or sets the maximum configured current (run current) percentage
        /// </summary>
        public int CurrentRun
        {
            get
            {
                return mCurrentRun;
            }
            set
            {
                mCurrentRun = value;
                mMotor.ConfigureCurrents(mCurrentHold, mCurrentRun);
                NotifyPropertyChanged("CurrentRun");
            }
        }

        /// <summary>
        /// Gets the relay command for stopping the motor
        /// </summary>
        public ICommand StopCommand
        {
            get
            {
                // Each read of this property builds a new command and loads its icon again.
                // Nothing is cached.
                return new RelayCommand(
                    (p) => {
                        mMotor.Stop();
                        // The stored target is pulled to where the motor actually stopped. Step
                        // moves in positioning mode then count from the stop point, not from the
                        // abandoned target.
                        mTargetPosition = mMotor.Position;
                        ModelMain.Instance.SafeMove(mMotor, 0);
                        
                        // Update UI with latest position
                        NotifyPropertyChanged("TargetPosition");
                    },
                    null,
                    "Stop",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/stop.png")),
                    "Stop motor");
            }
        }

        /// <summary>
        /// Gets the relay command for homing
        /// </summary>
        public ICommand DoHomingCommand
        {
            get
            {
                // The button is disabled while homing. The IsHoming setter re-queries CanExecute,
                // so it re-enables when homing ends.
                return new RelayCommand(
                    (p) => {
                        DoHoming();
                    },
                    (p) => { return !mIsHoming; },
                    "Homing",
                    new BitmapImage(new Uri("pack://application:,,,/Resources/Images/home.png")),
                    "Initiate homing procedure");
            }
        }

        /// <summary>
        /// Gets or sets the flag for homing in progress
        /// </summary>
        public bool IsHoming
        {
            get
            {
                return mIsHoming;
            }
            set
            {
                if (mIsHoming != value)
                {
                    mIsHoming = value;

                    // Switching from homing mode to positioning mode after 
                    // completed homing. We use a delegate (DoHomingCompleted), 
                    // but the delegate is called from inside the driver's thread 
                    // so we don't notify our view (which would cause exception). 
                    // Will notify our view from here
                    if (!mIsHoming && HasHomed)
                    {
                        PositioningMode = true;
                    }

                    // Makes WPF re-evaluate CanExecute now, so DoHomingCommand follows the flag
                    // without waiting for the next input event.
                    CommandManager.InvalidateRequerySuggested();
                    NotifyPropertyChanged("IsHoming");
                }
            }
        }

        /// <summary>
        /// Gets the state of the driver as a string
        /// </summary>
        public string StateString
        {
            get
            {
                return mMotor.State.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Gets the state of the auto switch
        /// </summary>
        public bool SwitchActive
        {
            get
            {
                return mMotor.HomingSwitchActive;
            }
        }

        /// <summary>
        /// Gets the current velocity in Hz
        /// </summary>
        public int Velocity
        {
            get
            {
                return mMotor.CurrentSpeed;
            }
        }

        /// <summary>
        /// Gets the position of the motor in steps
        /// </summary>
        public int Position
        {
            get
            {
                return mMotor.Position;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether homing has been completed
        /// </summary>
        public bool HasHomed
        {
            get
            {
                return mMotor.HasHomed;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether the motor is moving towards home
        /// </summary>
        public bool IsMovingHome
        {
            get
            {
                // The sign of the driver speed gives the direction: negative is toward home,
                // positive is away. At 0 both IsMovingHome and IsMovingAway are false.
                return mMotor.CurrentSpeed<0;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether the motor is moving away from home
        /// </summary>
        public bool IsMovingAway
        {
            get
            {
                return mMotor.CurrentSpeed>0;
            }
        }

        /// <summary>
        /// Gets or sets the minimum allowed motor position in steps
        /// </summary>
        public int MinPosition
        {
            get
            {
                return mMinPosition;
            }
            set
            {
                if (mMinPosition != value)
                {
                    mMinPosition = value;
                    NotifyPropertyChanged("MinPosition");
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum allowed motor position in steps
        /// </summary>
        public int MaxPosition
        {
            get
            {
                return mMaxPosition;
            }
            set
            {
                if (mMaxPosition != value)
                {
                    mMaxPosition = value;
                    NotifyPropertyChanged("MaxPosition");
                }
            }
        }

        /// <summary>
        /// Get or sets the target position for positioning mode
        /// </summary>
        public int TargetPosition
        {
            get
            {
                return mTargetPosition;
            }
            set
            {
                if (mTargetPosition != value)
                {
                    mTargetPosition = value;
                    // Clamping is skipped during homing, so the target can mirror the live
                    // position that Update copies in, even outside MinPosition..MaxPosition.
                    if (LimitToMinMax && !IsHoming)
                    {
                        // With Min 0 and Max 2000000, 2500000 becomes 2000000 and -5000 becomes 0.
                        if (mTargetPosition < MinPosition)
                        {
                            mTargetPosition = MinPosition;
                        }
                        else if (mTargetPosition > MaxPosition)
                        {
                            mTargetPosition = MaxPosition;
                        }
                    }

                    if (mPositioningMode)
                    {
                        // The target is only sent while the driver is idle (STOP or
                        // TARGET_REACHED). During a ramp the new value is stored and shown, but
                        // the running move is not redirected.
                        if (mMotor.State == Trinamic5031MotorDriver.DriverState.STOP ||
                            mMotor.State == Trinamic5031MotorDriver.DriverState.TARGET_REACHED)
                        {
                            mMotor.SetTargetPos(mTargetPosition);
                        }
                    }
                    NotifyPropertyChanged("TargetPosition");
                }
            }
        }

        /// <summary>
        /// Gets or sets the step size
        /// </summary>
        public int PositioningStepSize
        {
            get
            {
                return mPositioningStepSize;
            }
            set
            {
                if (mPositioningStepSize!=value)
                {
                    mPositioningStepSize = value;
                    NotifyPropertyChanged("PositioningStepSize");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag that indicates whether we shall enforce min and max limits
        /// </summary>
        public bool LimitToMinMax
        {
            get
            {
                return mLimitToMinMax;
            }
            set
            {
                mLimitToMinMax = value;
                NotifyPropertyChanged("LimitToMinMax");
            }
        }

        /// <summary>
        /// Gets or sets the flag for freerun mode
        /// </summary>
        public bool FreerunMode
        {
            get
            {
                return mFreerunMode;
            }
            set
            {
                if (mFreerunMode != value)
                {
                    mFreerunMode = value;
                    NotifyPropertyChanged("FreerunMode");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag for positioning mode
        /// </summary>
        public bool PositioningMode
        {
            get
            {
                return mPositioningMode;
            }
            set
            {
                if (mPositioningMode != value)
                {
                    mPositioningMode = value;
                    // The warning shows once per homing cycle when positioning is enabled without
                    // a completed homing. DoHoming resets the flag.
                    if (mPositioningMode && !HasHomed &&!mHasWarnedNoHoming)
                    {
                        MessageBox.Show("Homing has not been completed, positioning may not be accurate.", "Homing not done", MessageBoxButton.OK, MessageBoxImage.Warning);
                        mHasWarnedNoHoming = true;
                    }
                    NotifyPropertyChanged("PositioningMode");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag for continous motion 
        /// </summary>
        public bool ContinuousMotion
        {
            get
            {
                return mContinuousMotion;
            }
            set
            {
                mContinuousMotion = value;
                NotifyPropertyChanged("ContinuousMotion");
            }
        }

        /// <summary>
        /// Gets the relay command for moving in homing direction
        /// </summary>
        public ICommand MoveHomeCommand
        {
            get
            {
                return new RelayCommand(
                    (p) => {
                        MoveHome(false);
                    });
            }
        }

        /// <summary>
        /// Sets flag for "Move Home" button being pressed
        /// </summary>
        public bool MoveHomePressed
        {
            set
            {
                // Only the release matters here; MoveHomeCommand handles the press. The release
                // stops the motor only in freerun mode, where it otherwise keeps running.
                if (!value && mFreerunMode)
                {
                    StopMove();
                }
            }
        }

        /// <summary>
        /// Gets the relay command for moving in away from home
        /// </summary>
        public ICommand MoveAwayCommand
        {
            get
            {
                return new RelayCommand(
                    (p) => {
                        MoveAway(false);
                    });
            }
        }

        /// <summary>
        /// Sets flag for "Move Away" button being pressed
        /// </summary>
        public bool MoveAwayPressed
        {
            set
            {
                // Same release handling as MoveHomePressed, for the other direction.
                if (!value && mFreerunMode)
                {
                    StopMove();
                }
            }
        }

        /// <summary>
        /// Gets the reflay command for moving to minimum position
        /// </summary>
        public ICommand GoToMinPositionCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        TargetPosition = MinPosition;
                    }
                );
            }
        }

        /// <summary>
        /// Gets the reflay command for moving to center position
        /// </summary>
        public ICommand GoToCenterPositionCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        // Written as Min plus half the span rather than (Min + Max) / 2, so the
                        // sum cannot overflow int. With 0 and 9350000 the target is 4675000. With
                        // Max above Min, an odd span rounds toward Min.
                        TargetPosition = MinPosition + (MaxPosition - MinPosition) / 2;
                    }
                );
            }
        }

        /// <summary>
        /// Gets the reflay command for moving to maximum position
        /// </summary>
        public ICommand GoToMaxPositionCommand
        {
            get
            {
                return new RelayCommand(
                    (p) =>
                    {
                        TargetPosition = MaxPosition;
                    }
                );
            }
        }

        #endregion

        #region Construction and Destruction

        public VMMotor(Trinamic5031MotorDriver motor, string name, VMMotorizedStage stage)
        {
            mMotor = motor;
            Name = name;
            Stage = stage;

            // Register for delegates
            mMotor.TargetPosReachedEvent += HandleTargetPosReached;
            // Dispose removes these handlers again. While they stay subscribed, the driver holds a
            // reference to this view model.
            mMotor.HomingCompletedEvent += HandleHomingCompleted;

            // Default settings
            mFreerunMode = true;
            // When VMMotorizedStage builds the motor, its SetDefaultSettings overwrites the
            // limits, speed and currents set below.
            mPositioningMode = false;
            mContinuousMotion = false;
            mLimitToMinMax = true;
            mMinPosition = 0;
            mMaxPosition = 2000000;
            mPositioningStepSize = 5000;
            mSpeed = Trinamic5031MotorDriver.MinSpeed;
            MinSpeed = Trinamic5031MotorDriver.MinSpeed;
            MaxSpeed = 1500000;
        }

        /// <summary>
        /// Releases resources
        /// </summary>
        public void Dispose()
        {
            // Unregister from delegates
            mMotor.TargetPosReachedEvent -= HandleTargetPosReached;
            mMotor.HomingCompletedEvent -= HandleHomingCompleted;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Updates settings
        /// </summary>
        public void Update()
        {
            // The stage's update timer calls this every 200 ms while the stage is selected. In
            // freerun or homing the target follows the live position, so switching to positioning
            // mode steps from where the motor is.
            if (mFreerunMode || IsHoming)
            {
                TargetPosition = mMotor.Position;
            }

            // Safeguard check to ensure homing flag is cleared if ever switching to STOP state 
            // instead of TMC_5031_DRV_HOLD (which is was a bug in C++ driver lib v1.1.3.0)
            if (IsHoming && mMotor.State != Trinamic5031MotorDriver.DriverState.TMC_5031_DRV_HOLD)
            {
                // Clearing the flag through the setter also switches to positioning mode if the
                // driver reports a completed homing.
                IsHoming = false;
            }

            // Notify view
            NotifyPropertyChanged("StateString");
            NotifyPropertyChanged("SwitchActive");
            NotifyPropertyChanged("Velocity");
            NotifyPropertyChanged("Position");
            NotifyPropertyChanged("IsMovingHome");
            NotifyPropertyChanged("IsMovingAway");
        }

        /// <summary>
        /// Moves the motor towards home/minimum position
        /// </summary>
        public void MoveHome(bool large)
        {
            // When neither freerun nor positioning mode is active, direction input is ignored.
            if (!mFreerunMode && !mPositioningMode)
            {
                return;
            }

            if (mFreerunMode)
            {
                // In continuous mode, a second press in the same direction while ramping stops the
                // motor, so the button acts as a toggle. Otherwise SetFreerun(false) runs toward
                // home; MoveAway uses true.
                if (mContinuousMotion && mMotor.State == Trinamic5031MotorDriver.DriverState.RAMP && IsMovingHome)
                {
                    mMotor.Stop();
                }
                else
                {
                    mMotor.SetFreerun(false);
                }
                if (!mContinuousMotion)
                {
                    // Safety feature to ensure we stop. Compensates for the
                    // fact that key up event is not sent when pressing other
                    // motor direction buttons, which could cause infinite
                    // movement if our window loses focus while pressing
                    ModelMain.Instance.SafeMove(mMotor, 1000);
                }
            }
            else
            {
                // Positioning mode steps the target instead. Shift (large) multiplies the step by
                // 10, so the default 5000 steps becomes 50000. The TargetPosition setter clamps
                // the value and sends it to the driver.
                TargetPosition = TargetPosition - PositioningStepSize * (large ? 10 : 1);
            }
        }

        /// <summary>
        /// Moves the motor away from home/minimum position
        /// </summary>
        public void MoveAway(bool large)
        {
            if (!mFreerunMode && !mPositioningMode)
            {
                return;
            }

            if (mFreerunMode)
            {
                // Mirror of MoveHome: a repeated press in continuous mode while ramping away stops
                // the motor.
                if (mContinuousMotion && mMotor.State == Trinamic5031MotorDriver.DriverState.RAMP && IsMovingAway)
                {
                    mMotor.Stop();
                }
                else
                {
                    mMotor.SetFreerun(true);
                }
                if (!mContinuousMotion)
                {
                    // Safety feature to ensure we stop. Compensates for the
                    // fact that key up event is not sent when pressing other
                    // motor direction buttons, which could cause infinite
                    // movement if our window loses focus while pressing
                    ModelMain.Instance.SafeMove(mMotor, 1000);
                }
            }
            else
            {
                // Same stepping as MoveHome in the opposite direction. A 5000-step size from 20000
                // gives 25000.
                TargetPosition = TargetPosition + PositioningStepSize * (large ? 10 : 1);
            }
        }

        /// <summary>
        /// Stops the freerun mode move 
        /// </summary>
        public void StopMove()
        {
            // Releasing a key or button stops only non-continuous freerun moves. Continuous motion
            // keeps running until the same direction is pressed again or a stop command is used.
            if (mFreerunMode && mMotor.State != Trinamic5031MotorDriver.DriverState.STOP && !mContinuousMotion)
            {
                mMotor.Stop();
                ModelMain.Instance.SafeMove(mMotor, 0);
            }
        }

        /// <summary>
        /// Performs homing procedure
        /// </summary>
        public void DoHoming()
        {
            if (!mIsHoming)
            {
                // The flag is set before the driver starts. A completion event raised during or
                // right after DoHoming then clears it instead of being overwritten. It also turns
                // off clamping in TargetPosition.
                IsHoming = true;
                mMotor.DoHoming();
                // Lets the no-homing warning in PositioningMode appear again if this homing does
                // not complete.
                mHasWarnedNoHoming = false;

                // Ensure view updates, in case homing fails and therefore don't 
                // get delegate called. In case it does get called, it will 
                // notify the view again, but that is no problem
                NotifyPropertyChanged("HasHomed");
            }
        }

        /// <summary>
        /// Re-applies motor settings, in case they have been changed in the meantime
        /// </summary>
        public void ReApplySettings()
        {
            // Pushes the stored speed and currents back to the driver. StopAutomation calls this
            // for every motor.
            mMotor.SetSpeed(mSpeed);
            mMotor.ConfigureCurrents(mCurrentHold, mCurrentRun);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles target position reached event
        /// </summary>
        private void HandleTargetPosReached(Trinamic5031MotorDriver driver)
        {
            // Nothing to do
        }

        /// <summary>
        /// Handles homing complete event
        /// </summary>
        private void HandleHomingCompleted(Trinamic5031MotorDriver driver)
        {
            // Relay homing complete back to motor, to update flags
            TargetPosition = mMotor.Position;
            // The target is set first, while IsHoming is still true, so it is not clamped.
            // Clearing IsHoming afterwards can enable positioning mode, which then starts from the
            // homed position.
            IsHoming = false;
            // HasHomed reads the driver directly, so it needs an explicit notification.
            NotifyPropertyChanged("HasHomed");
        }

        #endregion
    }
}
