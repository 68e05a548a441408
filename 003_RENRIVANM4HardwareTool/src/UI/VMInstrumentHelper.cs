using RENRIVAN.Hardware;
using RENRIVAN.Hardware.M4;
using RENRIVAN.Hardware.Trinamic5031;
using RENRIVAN.HAL;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RENRIVAN.HAL.M4;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using RENRIVAN.M4HardwareTool.UI.ManualCalibration;

namespace RENRIVAN.M4HardwareTool.UI
{
	/// <summary>
	/// Helper class to find and expose the M4 instrument if possible before showing any windows
	/// </summary>
	public class VMInstrumentHelper : VMBase
	{
        #region SETUP

		//Cancellation token for the instrument find
		private CancellationTokenSource mFindInstrumentCancellation;

		//Flags for writing position to the motors
		private bool mWritingTarget;

		//Fields for the motors
		private Trinamic5031MotorDriver mMotorX;
		private Trinamic5031MotorDriver mMotorY;
		private Trinamic5031MotorDriver mMotorZ;

		//Helper object
		public VMManualCalibration Manual { get; private set; }
    
		//Motor limit values
		static int MinXSteps = 0;
		/// <summary>
		/// The Move methods clamp targets into these inclusive step ranges. Assigning XStepTarget,
		/// YStepTarget or ZStepTarget directly bypasses them.
		/// </summary>
		static int MaxXSteps = 9418324;
		static int MinYSteps = 0;
		static int MaxYSteps = 5666562;
		static int MinZSteps = 0;
		static int MaxZSteps = 500000;

		#endregion //SETUP
        #region PROPERTIES

		//Some properties about the instrument
		private bool mInstrumentAvailable;
		public bool InstrumentAvailable
		{
			get
			{
				return mInstrumentAvailable;
			}

			//Perform some custom assignment operations
			private set
			{
				SetProperty(ref mInstrumentAvailable, value);
				NotifyPropertyChanged(nameof(InstrumentWorkingVisibility));
				// This runs on every true assignment, not only on a change, so the motors are
				// taken again and manual calibration restarts each time. It needs mInstrument to
				// hold an M4Stage, or the cast gives null and the call throws.
				if (value == true)
				{
					//Assign the motors
					var stage = (mInstrument.Stage as M4Stage).GetStageHardware();
					mMotorX = stage.XMotor;
					mMotorY = stage.YMotor;
					mMotorZ = stage.ZMotor;

					//Set the manual calibration
					Manual.StartManualCalibration(Instrument);

					//Notify properties
					NotifyPropertyChanged(nameof(CenterXCalibration));
					NotifyPropertyChanged(nameof(CenterYCalibration));
					NotifyPropertyChanged(nameof(ZLevelCalibration));
				}
			}
		}

		//Warning thing
		public Visibility InstrumentWorkingVisibility
		{
			get
			{
				// Hidden rather than Collapsed, so the warning keeps its layout space when the
				// instrument is available.
				return InstrumentAvailable ? Visibility.Hidden : Visibility.Visible;
			}
		}

		//The instrument object
		private IHardwareM4 mInstrument;
		public IHardwareM4 Instrument
		{
			get
			{
				return mInstrument;
			}
			set
			{
				SetProperty(ref mInstrument, value);
			}
		}

		//The current camera image
		private System.Windows.Media.Imaging.BitmapSource mCameraBitmapImage;
		public System.Windows.Media.Imaging.BitmapSource CameraBitmapImage
		{
			get
			{
				return mCameraBitmapImage;
			}
			set
			{
				SetProperty(ref mCameraBitmapImage, value);
			}
		}

		//The progress of the automatic calibration run page
		private bool mIsAutomaticXYCalibrationRunRunning;
		public bool IsAutomaticXYCalibrationRunRunning
		{
			get
			{
				return mIsAutomaticXYCalibrationRunRunning;
			}
			set
			{
				//Assign the bool, lock out the instrument while it's doing things
				SetProperty(ref mIsAutomaticXYCalibrationRunRunning, value);
				// Each run flag writes InstrumentAvailable directly, so the last flag set decides
				// whether the instrument is locked or reopened.
				InstrumentAvailable = !IsAutomaticXYCalibrationRunRunning;
			}
		}

		//the progress of the automatic z level calibration run
		private bool mIsAutomaticZCalibrationRunRunning;
		public bool IsAutomaticZCalibrationRunRunning
		{
			get
			{
				return mIsAutomaticZCalibrationRunRunning;
			}
			set
			{
				SetProperty(ref mIsAutomaticZCalibrationRunRunning, value);
				InstrumentAvailable = !mIsAutomaticZCalibrationRunRunning;
			}
		}

		//The progress of the long run run
		private bool mIsLongRunRunning;
		public bool IsLongRunRunning
		{
			get
			{
				return mIsLongRunRunning;
			}
			set
			{
				SetProperty(ref mIsLongRunRunning, value);
				InstrumentAvailable = !mIsLongRunRunning;
			}
		}

		//Properties for the center calibration
		public int CenterXCalibration
		{
			get
			{
				// Returns 0 while no instrument has been found. The value is read from the
				// settings on every get, which is why InstrumentAvailable raises a notification
				// for these after a calibration.
				return mInstrument != null ? (mInstrument as M4).GetSettings().StageToBody.PlateCenterXStep : 0;
			}
		}
		public int CenterYCalibration
		{
			get
			{
				return mInstrument != null ? (mInstrument as M4).GetSettings().StageToBody.PlateCenterYStep : 0;
			}
		}

		//Properties for the focus level calibration
		public int ZLevelCalibration
		{
			get
			{
				return mInstrument != null ? (mInstrument as M4).GetSettings().StageToBody.TableObjectiveLevelZStep : 0;
			}
		}

		//Properties for actually positioning the motors
		//One property to convert the target x and y position 
		private int mXStepTarget;
		public int XStepTarget
		{
			get
			{
				return mXStepTarget;
			}
			set
			{
				// Raises no change notification, unlike ZStepTarget. Every assignment tries to
				// start a move. While a move is running, the new value is used only if that move
				// has not yet finished the X axis.
				mXStepTarget = value;
				// The task is not awaited, so exceptions from the move or from the capture that
				// follows are not observed here.
				WriteTargetPositionAsync();
			}
		}
		private int mYStepTarget;
		public int YStepTarget
		{
			get
			{
				return mYStepTarget;
			}
			set
			{
				mYStepTarget = value;
				//Perform the async motor move operation with the possibly updated value (that result from the recalibration if the other position was set)
				WriteTargetPositionAsync();
			}
		}

		//Focus motor position target
		private int mZStepTarget;
		public int ZStepTarget
		{
			get
			{
				return mZStepTarget;
			}
			set
			{
				SetProperty(ref mZStepTarget, value);
				//Update the motor position
				WriteTargetPositionAsync();

				//Update the manual calibration text visuals
				Manual.StageZValueString = mZStepTarget.ToString();
				NotifyPropertyChanged(nameof(Manual.StageZValueString));
			}
		}


        #endregion PROPERTIES
        #region METHODS


        /// <summary>
        /// Constructor to find the instrument
        /// </summary>
        public VMInstrumentHelper()
		{
			//Initialize to not available
			InstrumentAvailable = false;

			//Perform the find
			RunInstrumentFind();
            // RunInstrumentFind is not awaited. The search goes on after the constructor returns
            // and sets InstrumentAvailable to true only when an instrument opens without error.
            Manual = new VMManualCalibration(this);
        }

		/// <summary>
		/// Properly cancels the find if it's still working, automatically disposes of the found instrument
		/// </summary>
		public void Dispose()
		{
			//Dispose the find and instrument
			mFindInstrumentCancellation?.Cancel();
			// Cancelling stops a search that is still running. Close runs only if a search has
			// already stored an instrument.
			mInstrument?.Close();
		}

		/// <summary>
		/// Calibrate the stage coordinates to the settings from the textboxes using default values. Automatically saves the current settings
		/// </summary>
		public async Task ApplyXYCalibration(CancellationToken cancel)
		{
			// Uses the current stage targets as the new plate centre.
			await ApplyXYCalibration(mXStepTarget, mYStepTarget, cancel);
		}

		/// <summary>
		/// Calibrate the stage coordinates to the given values. Automatically saves the current settings
		/// </summary>
		public async Task ApplyXYCalibration(int xMotorPos, int yMotorPos, CancellationToken cancel)
		{
            //Assume that the field has at least gotten unfocused
            if (!mWritingTarget)
			{
				//Lock out the program
				InstrumentAvailable = false;

				// The whole calibration is skipped without a message while a move is in progress.
				// The values are saved with the calibration backup path before they are applied.
				// If the save or the apply throws, InstrumentAvailable stays false.
				var settings = (mInstrument as M4).GetSettings();
                //Update the steps in the table
                settings.StageToBody.PlateCenterXStep = xMotorPos;
                settings.StageToBody.PlateCenterYStep = yMotorPos;

                //Save and apply the settings
                await (mInstrument as M4).SaveSettingsAsync(settings, App.Paths.CalibrationBackup);
				await (mInstrument as M4).ApplySettingsAsync(settings, cancel);

				//Print something useful
				Console.WriteLine($"VMDiag: Instrument ({Instrument.SerialNumber}) ready.");

				//Reopen the instrument again, done
				InstrumentAvailable = true;
				MessageBox.Show("Finished applying new settings.", "Center calibration done", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
		}

		/// <summary>
		/// Calibrates the focus level to the settings values saved from the textbox using default values. Automatically saves the current settings
		/// </summary>
		public async Task ApplyZCalibration(CancellationToken cancel)
		{
			await ApplyZCalibration(mZStepTarget, cancel);
		}

		/// <summary>
		/// Calibrates the focus level to the settings given without using the calibration textbox. Automatically saves the current settings
		/// </summary>
		public async Task ApplyZCalibration(int zMotorPos, CancellationToken cancel)
		{
            // Same rules as the XY calibration: nothing happens while a move is running, and the
            // values are saved before they are applied.
            if (!mWritingTarget)
            {
            //Lock out the program
            InstrumentAvailable = false;

            //Retrieve the settings
            var settings = (mInstrument as M4).GetSettings();
            //Update the focus property
            settings.StageToBody.TableObjectiveLevelZStep = zMotorPos;

            //Save and apply the settings
            await (mInstrument as M4).SaveSettingsAsync(settings, App.Paths.CalibrationBackup);
            await (mInstrument as M4).ApplySettingsAsync(settings, cancel);

			//Get the motors again
			var stage = (mInstrument.Stage as M4Stage).GetStageHardware();
			// The motor references are taken again after the apply. Setting InstrumentAvailable to
			// true below takes them once more.
			mMotorX = stage.XMotor;
			mMotorY = stage.YMotor;
			mMotorZ = stage.ZMotor;

			//Print something useful
			Console.WriteLine($"VMDiag: Instrument ({Instrument.SerialNumber}) ready.");

			//Reopen the instrument again, done
			InstrumentAvailable = true;
            MessageBox.Show("Finished applying new settings.", "Focus calibration done", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

		/// <summary>
		/// Captures an image from the instrument camera and exposes it as a bitmap
		/// </summary>
		public System.Windows.Media.Imaging.BitmapSource CaptureImage()
		{
            //Setup the output object
            IntPtr imageBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(mInstrument.Camera.RequiredBufferSizeBytes);
			// imageBuffer is passed to ImageData below with a callback that releases it with
			// FreeHGlobal.
			bool snapSucceeded = mInstrument.Camera.TakeSnapshot(imageBuffer);
			if (!snapSucceeded)
			{
				throw new CameraException("Camera error when taking an image.");
			}

			//Setup the image handling object
			CameraBitmapImage = new ImageData(mInstrument.Camera.ImageWidth, mInstrument.Camera.ImageHeight, imageBuffer, mInstrument.Camera.ImageWidth, mInstrument.Camera.PixelFormat, () => System.Runtime.InteropServices.Marshal.FreeHGlobal(imageBuffer)).ToBitmap();
			NotifyPropertyChanged(nameof(CameraBitmapImage));

			return CameraBitmapImage;
		}
		#region XY Positioning

		/// <summary>
		/// Moves the X motor by the given step, within the motor limits
		/// </summary>
		public void MoveX(int step)
		{
			// Clamps the sum into MinXSteps..MaxXSteps. For example, a target of 9418000 moved by
			// 500 becomes 9418324.
			XStepTarget = Math.Max(Math.Min(XStepTarget + step, MaxXSteps), MinXSteps);
		}
		public void MoveY(int step)
		{
			YStepTarget = Math.Max(Math.Min(YStepTarget + step, MaxYSteps), MinYSteps);
		}
		/// <summary>
		/// X is assigned first and starts the move. The Y assignment then returns at once because a
		/// move is running, and the running move's Y loop picks up the new Y target.
		/// </summary>
		public void MoveToXY(int xStepPos, int yStepPos)
		{
			XStepTarget = Math.Max(Math.Min(xStepPos, MaxXSteps), MinXSteps);
			YStepTarget = Math.Max(Math.Min(yStepPos, MaxYSteps), MinYSteps);
		}
        #endregion //XY Positioning
        #region Focus Positioning

        /// <summary>
        /// Adds the step to the focus position and moves the focus
        /// </summary>
        public void MoveFocus(int step)
		{
            //Calculate the new coordinate
            ZStepTarget = Math.Max(Math.Min(ZStepTarget + step, MaxZSteps), MinZSteps);
		}
        /// <summary>
        /// Moves the focus to the exact step
        /// </summary>
		public void MoveFocusTo(int zStepPos)
		{
			// Clamped into MinZSteps..MaxZSteps. For example, -20 becomes 0 and 600000 becomes
			// 500000.
			ZStepTarget = Math.Max(Math.Min(zStepPos, MaxZSteps), MinZSteps);
		}
        #endregion //Focus Positioning
        #endregion METHODS
        #region TASKS
        private async Task RunInstrumentFind()
        {
            // Only one search runs at a time. The source is cleared at the end, so a later call
            // searches again.
            if (mFindInstrumentCancellation == null) // single-run
            {
                var finder = new VMInstrumentFinder();
                mFindInstrumentCancellation = new CancellationTokenSource();

                await finder.RunAsync(mFindInstrumentCancellation.Token);
                if (finder.Instrument != null)
                {
                    mInstrument = finder.Instrument;
                    //Detect if the instrument was not able to open properly
                    if (finder.HasError)
                    {
                        Console.WriteLine($"VMDiag: Instrument ({mInstrument.SerialNumber}) error: {finder.Error}");
                    }
                    else
                    {
                        //Instrument got opened properly, get the motors and post the message
                        var stage = (mInstrument.Stage as M4Stage).GetStageHardware();
                        mMotorX = stage.XMotor;
                        mMotorY = stage.YMotor;
                        mMotorZ = stage.ZMotor;
                        Console.WriteLine($"VMDiag: Instrument ({mInstrument.SerialNumber}) ready.");

                        //Reopen the instrument again, done
                        InstrumentAvailable = true;
                    }
                }
                else
                {
                    Console.WriteLine($"VMDiag: Could not find instrument.");
                }

                mFindInstrumentCancellation = null;
            }
        }

        /// <summary>
        /// Async method to move the motors independently but in a loop so that they don't move without all being done
        /// </summary>
        private async Task WriteTargetPositionAsync()
		{
            //Check if we're already doing this or if the target can be set un-asynchronously
            if (!mWritingTarget)
            {
                // The flag is set before the first await, so target assignments made during the
                // move return at once. Axes move one after another in the order X, Y, Z. After
                // arriving, each axis compares its position with its target again and moves again
                // if the target changed.
                mWritingTarget = true;
                do
                {
                    await GoToMotorStepAsync(mMotorX, mXStepTarget);
                } while (mMotorX.Position != mXStepTarget);
                do
                {
                    await GoToMotorStepAsync(mMotorY, mYStepTarget);
                } while (mMotorY.Position != mYStepTarget);
                do
                {
                    await GoToMotorStepAsync(mMotorZ, mZStepTarget);
                } while (mMotorZ.Position != mZStepTarget);

                //Couple of repeated statements that we want to do after the movements are done
                CaptureImage();
                Manual.CoveredAreaDrawCurrent();

                mWritingTarget = false;
            }

        }

		/// <summary>
		/// Move a single motor and await until the motor movement is stopped and the target is reached
		/// </summary>
		private async Task GoToMotorStepAsync(Trinamic5031MotorDriver motor, int motorStepVal, CancellationToken cancel = default)
        {
            // The handler is subscribed before SetTargetPos, so a reached event raised right away
            // is not missed. With the default token the wait has no timeout and ends only when the
            // event fires.
            var tcs = new TaskCompletionSource<bool>();
            motor.TargetPosReachedEvent += (s) => tcs.TrySetResult(true);
            motor.SetTargetPos(motorStepVal);

            // Support cancellation
            using (cancel.Register(() => tcs.TrySetCanceled()))
            {
                try
                {
                    await tcs.Task;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
            }
        }
        #endregion //TASKS
    }
}
