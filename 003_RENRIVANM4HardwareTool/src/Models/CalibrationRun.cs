using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using System.Windows.Controls;
using RENRIVAN.Common;
using RENRIVAN.HAL.M4;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.M4HardwareTool.UI.AutomaticCalibration;
using RENRIVAN.ImageApplications.CenterDetection;
using RENRIVAN.Hardware.Trinamic5031;
using RENRIVAN.ImageProcessing;
using RENRIVAN.Hardware.M4;
using System.Threading;
using CameraException = RENRIVAN.M4HardwareTool.UI.CameraException;

namespace RENRIVAN.M4HardwareTool.Models
{
    /// <summary>
    /// Class <c>CalibrationRun</c> handles the position settings hardware integration. And Run the test on the hardware.
    /// It provides methods to start the test and to move the motors.
    /// </summary>
    class CalibrationRun
	{
		private IHardwareM4 mInstrument;
		private ImageData mDarkImage;
		private ImageData mLightImage;
		private double mLightMeanValue;
		private int mZValue;
		public int StartPosX = 4709162;
		public int StartPosY = 2833281;
		public int SearchAreaSize = 40;

		Trinamic5031MotorDriver mMotorX;
		Trinamic5031MotorDriver mMotorY;
		Trinamic5031MotorDriver mMotorZ;

		private const double CameraFieldLength = 0.567;
		private const Int32 CameraFieldLengthInMotorSteps = 47628;
		private const double FocusToTableConstant = -5000;
		private const double FocusToTableScalar = 0.82;
		private const string Prefix = "CalibrationRun_";

		int mPosZ = 50000;
		int mLeftZValue = -1;
		int mRightZValue = -1;
		int mOneCmInSteps = 840711;
		float mTargetLightValue = 60;

		private IntPoint mDarkPointStagePos = new IntPoint(4709162, 1153481);

        private IntPoint mLightPointStagePos = new IntPoint(1349562, 2833281);
        private IntPoint mLeftFocusPointStagePos = new IntPoint(4709162 + 840711, 2833281);
        private IntPoint mRightFocusPointStagePos = new IntPoint(4709162 - 840711, 2833281);
        private IntPoint mCenterPointStagePos = new IntPoint(4709162, 2833281);

        /// <summary>
        /// Constructor of the CalibrationRun class, it just redirect to the base class constructor.
        /// </summary>
        public CalibrationRun() : base()
        {
        }

        /// <summary>
        /// Start the test and run the test of the hardware according to the given parameters.
        /// </summary>
        /// <param name="instrument">The target instance of the Instrument model.</param>
        /// <param name="calibrateXY">Boolean. Set to True if you want to calibrate also the XY axis.</param>
        /// <param name="calibrateZ">Boolean. Set to True if you want to calibrate also the Z axis.</param>
        /// <param name="cancel">CancellationToken in order to cancel the execution of the calibration.</param>
        /// <param name="progress">IProgress in order to report the progress of the calibration.</param>
        /// <returns>Task as part of the asynchronous pattern.</returns>
        public async Task Start(IHardwareM4 instrument, bool calibrateXY, bool calibrateZ, CancellationToken cancel, IProgress<CalibrationProgress> progress)
		{
			try
			{
				cancel.ThrowIfCancellationRequested();

				CalibrationProgress DataForProgress = new CalibrationProgress
				{
					LightDetectionStep = new ProgressStep { ProgressStatus = StepStatus.InProgress },
					ZCalibrationStep = new ProgressStep { ProgressStatus = StepStatus.NoStatus },
					XYCalibrationStep = new ProgressStep { ProgressStatus = StepStatus.NoStatus }
				};

				progress.Report(DataForProgress);

				mInstrument = instrument;
				M4MotorizedTable stage = (instrument.Stage as M4Stage).GetStageHardware();
				mMotorX = stage.XMotor;
				mMotorY = stage.YMotor;
				mMotorZ = stage.ZMotor;

				CenterDetectionHandler centerHandler = new CenterDetectionHandler();
				// Positioning settings are reset to fixed defaults first, so an axis not
				// calibrated in this run is saved with the default value, not the previous
				// calibration.
				M4Settings settings = GetM4SettingsWithPositioningDefaults();

				if (calibrateXY)
				{
					Console.WriteLine("XY Calibration run started");
				}
				else if (calibrateZ)
				{
					Console.WriteLine("Z Calibration run started");
				}
				else
				{
					Console.WriteLine("Starting a calibration run");
				}

				ClearLogImageFolder();
				// Fixed 5 ms exposure with auto-exposure off keeps dark and light images
				// comparable for subtraction.
				mInstrument.Camera.AutoExposure = false;
				mInstrument.Camera.ExposureTimeMs = 5;

				//Take a dark image at the dark area, to be later subtracted
				await GoToMotorStepAsync(mMotorX, mDarkPointStagePos.x, cancel);
				await GoToMotorStepAsync(mMotorY, mDarkPointStagePos.y, cancel);
				await GoToMotorStepAsync(mMotorZ, mPosZ, cancel);

				mDarkImage = CaptureImage();
				IPInputImage darkInputImage = new IPInputImage(mDarkImage.Width, mDarkImage.Height, IPImage.DataFormat.Uint8, mDarkImage.Data, mDarkImage.DataRowStridePixels);
				darkInputImage.Min = 0;
				darkInputImage.Max = 255;

				SaveImageToLog(mDarkImage, "darkImage1");

				//Top light on 
				await GoToMotorStepAsync(mMotorX, mLightPointStagePos.x, cancel);
				await GoToMotorStepAsync(mMotorY, mLightPointStagePos.y, cancel);
				await GoToMotorStepAsync(mMotorZ, mPosZ, cancel);

				Console.WriteLine("Exposure time set to " + mInstrument.Camera.ExposureTimeMs.ToString() + " ms (before)");
				mLightImage = CaptureImage(true);
				Console.WriteLine("Exposure time set to " + mInstrument.Camera.ExposureTimeMs.ToString() + " ms (after)");
				IPInputImage lightInputImage = new IPInputImage(mLightImage.Width, mLightImage.Height, IPImage.DataFormat.Uint8, mLightImage.Data, mLightImage.DataRowStridePixels);
				lightInputImage.Min = 0;
				lightInputImage.Max = 255;

				SaveImageToLog(mLightImage, "lightImage");

				//Check laser power
				mLightMeanValue = centerHandler.CalcLightPerPixel(lightInputImage, darkInputImage);
				// A mean light per pixel below 10 (on a 0–255 scale after dark subtraction) is
				// treated as no laser light.
				if (mLightMeanValue < 10)
				{
					Console.WriteLine("No light detected (intensity per pixel: " + mLightMeanValue + ")");
					DataForProgress.LightDetectionStep.ProgressStatus = StepStatus.Failed;
					DataForProgress.LightDetectionStep.DetailValues = mLightMeanValue;
					progress.Report(DataForProgress);
					throw new CalibrationException("Calibration run failed due to no light detected\n • Ensure that the laser is correctly attached and working.\n • Ensure that the calibration plate is placed on the stage with the large hole to the right.");
				}
				else
				{
					Console.WriteLine("Light detected (intensity per pixel: " + mLightMeanValue + ")");
					DataForProgress.LightDetectionStep.ProgressStatus = StepStatus.Passed;
					DataForProgress.LightDetectionStep.DetailValues = mLightMeanValue;
				}

				// Update image
				await GoToMotorStepAsync(mMotorY, mDarkPointStagePos.y, cancel);
				await GoToMotorStepAsync(mMotorX, mDarkPointStagePos.x, cancel);
				await GoToMotorStepAsync(mMotorZ, mPosZ, cancel);

				mDarkImage = CaptureImage();
				SaveImageToLog(mDarkImage, "darkImage2");

				//Z calibration
				if (calibrateZ)
				{
					DataForProgress.ZCalibrationStep.ProgressStatus = StepStatus.InProgress;
					progress.Report(DataForProgress);

					mLeftFocusPointStagePos = await LocateWithSpiral(mLeftFocusPointStagePos, "SearchImageLeftZ", 40, true, cancel);
					if (mLeftFocusPointStagePos.x != -1000)
					{
						mLeftZValue = await GetZValue(mLeftFocusPointStagePos, cancel);
						// The calibration holes are taken to be one centimetre (840711 steps)
						// apart in X, so the right hole is expected 2 cm in negative X from the
						// left one and the centre 1 cm away.
						mRightFocusPointStagePos.x = mLeftFocusPointStagePos.x - (2 * mOneCmInSteps);
						mRightFocusPointStagePos.y = mLeftFocusPointStagePos.y;

						mCenterPointStagePos.x = mLeftFocusPointStagePos.x - mOneCmInSteps;
						mCenterPointStagePos.y = mLeftFocusPointStagePos.y;


					}
					if (mLeftZValue == -1)
					{
						await GoToMotorStepAsync(mMotorZ, mPosZ, cancel);
						Console.WriteLine("No z-focus detected on the left hole");
						string message = "No z-focus detected on the left hole. Please ensure the calibration plate's position. Click OK to continuing calibration.";
						string caption = "Focus calibration error";
						MessageBoxButton button = MessageBoxButton.OK;
						MessageBoxImage icon = MessageBoxImage.Warning;
						System.Windows.MessageBox.Show(message, caption, button, icon);
					}

					mRightFocusPointStagePos = await LocateWithSpiral(mRightFocusPointStagePos, "SearchImageRight", 40, true, cancel);
					if (mRightFocusPointStagePos.x != -1000)
					{
						mRightZValue = await GetZValue(mRightFocusPointStagePos, cancel);
						if (mLeftFocusPointStagePos.x != -1000)
						{
							// When both holes are found, their midpoint replaces the estimate
							// derived from one hole plus the nominal spacing.
							mCenterPointStagePos.x = (mRightFocusPointStagePos.x + mLeftFocusPointStagePos.x) / 2;
							mCenterPointStagePos.y = (mRightFocusPointStagePos.y + mLeftFocusPointStagePos.y) / 2;
						}
						else
						{
							mCenterPointStagePos.x = mRightFocusPointStagePos.x + mOneCmInSteps;
							mCenterPointStagePos.y = mRightFocusPointStagePos.y;
						}
					}
					// Z calibration fails only if neither side focused; one missing side only
					// warns and falls back to the other value.
					if (mLeftZValue == -1 && mRightZValue == -1)
					{
						await GoToMotorStepAsync(mMotorZ, mPosZ, cancel);
						Console.WriteLine("Calibratio run failed due to no z-focus detected");
						DataForProgress.ZCalibrationStep.ProgressStatus = StepStatus.Failed;
						progress.Report(DataForProgress);
						throw new CalibrationException("No z-focus detected. Calibration canceled. Please ensure the calibration plate's position");
					}
					else if (mRightZValue == -1)
					{
						await GoToMotorStepAsync(mMotorZ, mPosZ, cancel);
						Console.WriteLine("No z-focus detected on the right hole");

						string message = "No z-focus detected on the right hole. Please ensure the calibration plate's position. Click OK to continuing calibration.";
						string caption = "Focus calibration error";
						MessageBoxButton button = MessageBoxButton.OK;
						MessageBoxImage icon = MessageBoxImage.Warning;
						System.Windows.MessageBox.Show(message, caption, button, icon);
					}
					mZValue = CalcZVal(mLeftZValue, mRightZValue);
					await GoToMotorStepAsync(mMotorZ, mZValue, cancel);

					// Converts the focus Z into the stored table level: for example, a focus of
					// 265000 gives 265000 × 0.82 − 5000 = 212300.
					mZValue = (Int32)(mZValue * FocusToTableScalar + FocusToTableConstant);
					settings.StageToBody.TableObjectiveLevelZStep = mZValue;
					Console.WriteLine("Z focus level calibrated to " + mZValue);

					DataForProgress.ZCalibrationStep.ProgressStatus = StepStatus.Passed;
					DataForProgress.ZCalibrationStep.DetailValues = mZValue;

				}
				//XY calibration
				if (calibrateXY)
				{
					// XY search always restarts from the configured start position, discarding any
					// centre estimated during Z calibration.
					mCenterPointStagePos = new IntPoint(StartPosX, StartPosY);
					DataForProgress.XYCalibrationStep.ProgressStatus = StepStatus.InProgress;
					progress.Report(DataForProgress);

					mCenterPointStagePos = await LocateWithSpiral(mCenterPointStagePos, "SearchImageXYCenter", SearchAreaSize, false, cancel);
					if (mCenterPointStagePos.x == -1000)
					{
						
						Console.WriteLine("Calibratio run failed to find center hole. Looking for adjacent holes.");

						//Try to find the left center hole
						mLeftFocusPointStagePos = await LocateWithSpiral(mLeftFocusPointStagePos, "SearchImageXYLeft", size:20, adjustZ:false, cancel:cancel);
						if (mLeftFocusPointStagePos.x == -1000)
						{
							Console.WriteLine("Calibratio run XY calibration failed over center left hole");
							DataForProgress.XYCalibrationStep.ProgressStatus = StepStatus.Failed;
							progress.Report(DataForProgress);
							throw new CalibrationException("Calibration was canceled after the center hole was not detected.\nEnsure that the calibration plate is correctly placed and that the small center holes are clean.\nIf this issue persist, try the manual center point calibration.");
						}

						//If left center hole found, try to find the right center hole
						Console.WriteLine("Left hole found. Looking for right holes.");
						// Only x is re-derived here; y still comes from the earlier right-hole
						// position or its initial value.
						mRightFocusPointStagePos.x = mLeftFocusPointStagePos.x - (2 * mOneCmInSteps);
						mRightFocusPointStagePos = await LocateWithSpiral(mRightFocusPointStagePos, "SearchImageXYRight", size: 12, adjustZ: false, cancel: cancel);
						if (mRightFocusPointStagePos.x == -1000)
						{
							Console.WriteLine("Calibratio run XY calibration failed over center right hole");
							DataForProgress.XYCalibrationStep.ProgressStatus = StepStatus.Failed;
							progress.Report(DataForProgress);
							throw new CalibrationException("Calibration was canceled after the center hole was not detected.\nEnsure that the calibration plate is correctly placed and that the small center holes are clean.\nIf this issue persist, try the manual center point calibration.");
						}

						//If we have both center holes, let's calculate the center point
						mCenterPointStagePos.x = (mLeftFocusPointStagePos.x + mRightFocusPointStagePos.x) / 2;
						mCenterPointStagePos.y = (mLeftFocusPointStagePos.y + mRightFocusPointStagePos.y) / 2;

					}

					settings.StageToBody.PlateCenterXStep = mCenterPointStagePos.x;
					settings.StageToBody.PlateCenterYStep = mCenterPointStagePos.y;
					Console.WriteLine("Center calibrated to (" + mCenterPointStagePos.x + ", " + mCenterPointStagePos.y + ")");

					DataForProgress.XYCalibrationStep.ProgressStatus = StepStatus.Passed;
					DataForProgress.XYCalibrationStep.DetailValues = mCenterPointStagePos;
				}

				progress.Report(DataForProgress);

				// The settings are written to the calibration backup before they are applied to
				// the instrument.
				await M4Utils.SaveSettingsAsync(mInstrument as M4, settings, App.Paths.CalibrationBackup);
				await M4Utils.ApplySettingsAsync(mInstrument as M4, settings, cancel);

			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Set the target motor (step motor) position according to the given parameters.
		/// </summary>
		/// <param name="motor">The shown motor.</param>
		/// <param name="motorStepVal">Value as integer of the target step position.</param>
		/// <param name="cancel">Default CancellationToken in order to cancel the execution of the test.</param>
		public async Task GoToMotorStepAsync(Trinamic5031MotorDriver motor, Int32 motorStepVal, CancellationToken cancel = default)
		{
			var tcs = new TaskCompletionSource<bool>();

			// The handler is added on every call and never removed, so each motor accumulates one
			// handler per move; TrySetResult keeps stale handlers from throwing when later moves
			// complete.
			motor.TargetPosReachedEvent += (source) => tcs.TrySetResult(true);

			motor.SetTargetPos(motorStepVal);
			// Registering cancellation after SetTargetPos means a cancelled token stops the wait
			// but not the motor move already commanded.
			using (cancel.Register(() => tcs.TrySetCanceled()))
				try
				{
					await tcs.Task;
				}
				catch (OperationCanceledException)
				{
					throw;
				}
		}

		/// <summary>
		/// Set the instrument to search on a spiral pattern for a calibration holes/plate.
		/// </summary>
		/// <param name="findPoint">IntPoint in x,y starting point to start the search.</param>
		/// <param name="logImageString">Name of the images that are going to be saved in the local disc.</param>
		/// <param name="size">Size of the spiral pattern.</param>
		/// <param name="adjustZ">Boolean. Set to True if you want to calibrate also the Z axis.</param>
		/// <param name="cancel">Default CancellationToken in order to cancel the execution of the test.</param>
		/// <returns>IntPoint (x: -1000, y:-1000) is returned if it cannot find the pinholes.</returns>
		private async Task<IntPoint> LocateWithSpiral(IntPoint findPoint, string logImageString, int size = 40, bool adjustZ = true, CancellationToken cancel = default)
		{
			IntPoint foundPoint;
			foundPoint = await Locate(findPoint, logImageString + "0", adjustZ, cancel);
			// The spiral runs only if the hole is not visible from the starting point; -1000 in x
			// is the "not found" marker used throughout.
			if (foundPoint.x == -1000)
			{
				IntPoint tmpPosition = new IntPoint(findPoint.x, findPoint.y);
				int count = 0;
				for (int i = 0; i < size; i++)
				{
					int jumps, sign;
					// Spiral walk: segment lengths go 1,1,2,2,3,3,… camera fields, alternating Y
					// and X, and the sign flips every two segments. For example, i=0 gives +Y×1,
					// i=1 gives +X×1, i=2 gives -Y×2, i=3 gives -X×2.
					jumps = (i / 2) + 1;
					sign = (i % 4 < 2) ? 1 : -1;
					for (int j = 1; j <= jumps; j++)
					{
						cancel.ThrowIfCancellationRequested();
						count++;
						if (i % 2 == 0)
							tmpPosition.y = tmpPosition.y + CameraFieldLengthInMotorSteps * sign;
						else
							tmpPosition.x = tmpPosition.x + CameraFieldLengthInMotorSteps * sign;
						Console.WriteLine("Search attempt #" + count + "(" + (findPoint.x - tmpPosition.x) / CameraFieldLengthInMotorSteps + "," + (findPoint.y - tmpPosition.y) / CameraFieldLengthInMotorSteps + ")");
						foundPoint = await Locate(tmpPosition, logImageString + count, adjustZ, cancel);
						if (foundPoint.x != -1000)
							break;
					}
					if (foundPoint.x != -1000)
						break;
				}
			}
			return foundPoint;
		}

		/// <summary>
		/// Set the instrument to search for the calibration holes/plate.
		/// </summary>
		/// <param name="findPoint">IntPoint in x,y starting point to start the search.</param>
		/// <param name="logImageString">Name of the images that are going to be saved in the local disc.</param>
		/// <param name="adjustZ">Boolean. Set to True if you want to calibrate also the Z axis.</param>
		/// <param name="cancel">Default CancellationToken in order to cancel the execution of the test.</param>
		/// <returns>IntPoint (x: -1000, y:-1000) is returned if it cannot find the pinholes.</returns>
		private async Task<IntPoint> Locate(IntPoint findPoint, string logImageString, bool adjustZ = true, CancellationToken cancel = default)
		{
			if (mMotorX == null || mMotorY == null || mMotorZ == null)
			{
				return CenterDetectionHandler.NotFound;
			}
			// This buffer is reused for every snapshot in this call, so each ImageData built from
			// it sees the latest frame.
			IntPtr holeImageBuffer = Marshal.AllocHGlobal(mInstrument.Camera.RequiredBufferSizeBytes);
			Int32 tolerance = 1;
			Int32 maxIterations = 16;
			Int32 pixelMotorStepsX = 56;
			Int32 pixelMotorStepsY = 50;
			IntPoint foundPoint;
			ImageData currentImage = null;

			CenterDetectionHandler centerHandler = new CenterDetectionHandler();
			IPInputImage darkInputImage = new IPInputImage(mDarkImage.Width, mDarkImage.Height, IPImage.DataFormat.Uint8, mDarkImage.Data, mDarkImage.DataRowStridePixels);
			darkInputImage.Min = 0;
			darkInputImage.Max = 255;

			//Move away the Z tube reducing the colision possibilities
			await GoToMotorStepAsync(mMotorX, findPoint.x, cancel);
			await GoToMotorStepAsync(mMotorY, findPoint.y, cancel);
			if (adjustZ == true)
			{
				await GoToMotorStepAsync(mMotorZ, mPosZ, cancel);
			}

			//Capture the image after moving the motors
			if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
			{
				throw new CameraException("Camera error when taking an image searching for a hole");
			}

			currentImage = new ImageData(
				mInstrument.Camera.ImageWidth,
				mInstrument.Camera.ImageHeight,
				holeImageBuffer,
				mInstrument.Camera.ImageWidth,
				mInstrument.Camera.PixelFormat);

			IPInputImage holeInputImage = new IPInputImage(currentImage.Width, currentImage.Height, IPImage.DataFormat.Uint8, currentImage.Data, currentImage.DataRowStridePixels);
			holeInputImage.Min = 0;
			holeInputImage.Max = 255;


			foundPoint = centerHandler.CalcCenterPointByLight(holeInputImage, darkInputImage, mTargetLightValue);

			SaveImageToLog(currentImage, logImageString);
			if (foundPoint.x == -1000 && foundPoint.y == -1000)
			{
				Marshal.FreeHGlobal(holeImageBuffer);
				return CenterDetectionHandler.NotFound;
			}

			Console.WriteLine("Found a hole!");

			//Center target short distances adjustments, by moving an amount proportional to the distance in camera pixels
			//until the target is the center of the camera, or it reaches a limit of iterations
			for (int j = 0; j < maxIterations; j++)
			{
				// Each pixel offset from the image centre maps to a fixed number of motor steps
				// (56 in X, 50 in Y), so the stage moves proportionally toward the hole. findPoint
				// is updated before the tolerance check, so even the final pass applies its
				// residual correction.
				findPoint.x = findPoint.x + (foundPoint.x - (mInstrument.Camera.ImageWidth / 2)) * pixelMotorStepsX;
				findPoint.y = findPoint.y + (foundPoint.y - (mInstrument.Camera.ImageHeight / 2)) * pixelMotorStepsY;
				// Centred means within 1 pixel of the image middle on both axes; otherwise up to
				// 16 correction moves are tried.
				if (Math.Abs(foundPoint.x - (mInstrument.Camera.ImageWidth / 2)) <= tolerance && Math.Abs(foundPoint.y - (mInstrument.Camera.ImageHeight / 2)) <= tolerance)
				{
					Console.WriteLine("Centered!");
					break;
				}
				else
				{
					Console.WriteLine("Looking closer... (" + j + ")");
					await GoToMotorStepAsync(mMotorX, findPoint.x, cancel);
					await GoToMotorStepAsync(mMotorY, findPoint.y, cancel);

					if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
					{
						throw new CameraException("Camera error when taking an image searching for a hole");
					}
					currentImage = new ImageData(
						mInstrument.Camera.ImageWidth,
						mInstrument.Camera.ImageHeight,
						holeImageBuffer,
						mInstrument.Camera.ImageWidth,
						mInstrument.Camera.PixelFormat);

					holeInputImage = new IPInputImage(currentImage.Width, currentImage.Height, IPImage.DataFormat.Uint8, currentImage.Data, currentImage.DataRowStridePixels);
					holeInputImage.Min = 0;
					holeInputImage.Max = 255;

					SaveImageToLog(currentImage, logImageString + "-" + j);

					foundPoint = centerHandler.CalcCenterPointByLight(holeInputImage, darkInputImage, mTargetLightValue);

					// If the hole disappears mid-correction, the loop stops and the last corrected
					// stage position is still returned as found.
					if (foundPoint.x == -1000 && foundPoint.y == -1000)
					{
						Console.WriteLine("Lost it...");
						break;
					}
				}
			}

			IntPoint finalPoint = new IntPoint(findPoint.x, findPoint.y);

			Console.WriteLine("Hole found at (" + findPoint.x + "," + findPoint.y + ")");
			await GoToMotorStepAsync(mMotorX, findPoint.x, cancel);
			await GoToMotorStepAsync(mMotorY, findPoint.y, cancel);
			if (adjustZ == true)
			{
				await GoToMotorStepAsync(mMotorZ, mPosZ, cancel);
			}
			if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
			{
				throw new CameraException("Camera error when taking an image searching for a hole");
			}

			// Only this last ImageData is given the FreeHGlobal callback, so the shared buffer is
			// released once through it; the early-return path frees it directly.
			currentImage = new ImageData(
					mInstrument.Camera.ImageWidth,
					mInstrument.Camera.ImageHeight,
					holeImageBuffer,
					mInstrument.Camera.ImageWidth,
					mInstrument.Camera.PixelFormat,
					() => Marshal.FreeHGlobal(holeImageBuffer));

			SaveImageToLog(currentImage, logImageString + "findpoint");

			return finalPoint;
		}

		/// <summary>
		/// Get the integer Z calibrated value, according to the light intensity and the target light value defined.
		/// </summary>
		/// <param name="xyStagePos">Intpoint (x,y positions) target starting point to calculate the Z value.</param>
		/// <param name="cancel">Default CancellationToken in order to cancel the execution of the test.</param>
		/// <returns>The calibrated integer Z value.</returns>
		private async Task<int> GetZValue(IntPoint xyStagePos, CancellationToken cancel = default)
		{
			ImageData currentImage = null;
			CenterDetectionHandler centerHandler = new CenterDetectionHandler();
			IPInputImage darkInputImage = new IPInputImage(mDarkImage.Width, mDarkImage.Height, IPImage.DataFormat.Uint8, mDarkImage.Data, mDarkImage.DataRowStridePixels);
			darkInputImage.Min = 0;
			darkInputImage.Max = 255;

			IntPtr holeImageBuffer = Marshal.AllocHGlobal(mInstrument.Camera.RequiredBufferSizeBytes);


			int startZ = 0;
			int stepZ = 5000;
			var i = 0;
			List<int> zVals = new List<int>();
			List<double> zFocusVals = new List<double>();
			List<double> rollingMeanZFocusVals = new List<double>();
			List<double> normalizedMeanZVals = new List<double>();
			List<IntPoint> posList = new List<IntPoint>();
			double dist = 0;
			int peakZVal = 0;
			IntPoint stagePos = xyStagePos;
			int stopZ = 500000;
			do
			{
				zVals.Add(startZ + i * stepZ);
				if (zVals.Last() >= stopZ)
				{
					Marshal.FreeHGlobal(holeImageBuffer);
					return -1;
				}

				await GoToMotorStepAsync(mMotorZ, zVals.Last(), cancel);

				IntPoint locatedPos = await Locate(stagePos, "ZSearch" + zVals.Last(), false, cancel);
				if (locatedPos.x != -1000)
				{
					stagePos = locatedPos;
				}
				posList.Add(stagePos);

				// This snapshot's result is discarded; only the second capture is checked and
				// used.
				mInstrument.Camera.TakeSnapshot(holeImageBuffer, false);
				if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
				{
					throw new CameraException("Camera error when taking an image searching for Z focus");
				}

				currentImage = new ImageData(
					mInstrument.Camera.ImageWidth,
					mInstrument.Camera.ImageHeight,
					holeImageBuffer,
					mInstrument.Camera.ImageWidth,
					mInstrument.Camera.PixelFormat);

				IPInputImage zInputImage = new IPInputImage(currentImage.Width, currentImage.Height, IPImage.DataFormat.Uint8, currentImage.Data, currentImage.DataRowStridePixels);
				zInputImage.Min = 0;
				zInputImage.Max = 255;

				SaveImageToLog(currentImage, "zCalImage_" + zVals.Last());

				zFocusVals.Add(centerHandler.CalcZVal(zInputImage, darkInputImage));

				// if there is a new focus peak, then update the found Z search value
				int range = Math.Min(zFocusVals.Count - 1, 20);
				// The window covers at most the last 21 samples (the newest plus up to 20 before
				// it), so a value counts as the focus peak only if it is the highest in that
				// window; with i equal to zFocusVals.Count - 1, i - range never goes below zero.
				if (zFocusVals.Last() == zFocusVals.GetRange(i - range, range + 1).Max())
				{
					peakZVal = zVals.Last();
				}

				// The rolling and normalized lists are passed by ref and grow on every call, so
				// they must persist across iterations of the sweep rather than be recreated.
				if (CalcIfStop(zFocusVals, ref rollingMeanZFocusVals, ref normalizedMeanZVals))
				{
					break;
				}

				if (i > 5)
				{
					double xDist = posList[i].x - posList[i - 3].x;
					double yDist = posList[i].y - posList[i - 3].y;
					dist = Math.Sqrt(xDist * xDist + yDist * yDist);
				}
				i++;
			} while (dist < 2000);

			// Fine sweep around the coarse peak: ±2 coarse steps (±10000) in 40 intervals, so
			// stepSize = 20000 / 40 = 500 steps between samples.
			int minFocus = peakZVal - 2 * stepZ;
			int maxFocus = peakZVal + 2 * stepZ;
			int numTestVals = 41;
			int stepSize = (maxFocus - minFocus) / (numTestVals - 1);
			zVals.Clear();
			zFocusVals.Clear();
			// Reset to 0 so the first sample of each sweep becomes the peak whenever its focus
			// value is positive; if every value is 0 or less, peakZVal keeps the previous sweep's
			// value.
			double maxZFocusVal = 0;
			i = 0;

			while (i < numTestVals)
			{
				zVals.Add(minFocus + stepSize * i);

				await GoToMotorStepAsync(mMotorZ, zVals.Last(), cancel);

				if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
				{
					throw new CameraException("Camera error when taking an image searching for Z focus");
				}

				currentImage = new ImageData(
					mInstrument.Camera.ImageWidth,
					mInstrument.Camera.ImageHeight,
					holeImageBuffer,
					mInstrument.Camera.ImageWidth,
					mInstrument.Camera.PixelFormat);

				IPInputImage zInputImage = new IPInputImage(currentImage.Width, currentImage.Height, IPImage.DataFormat.Uint8, currentImage.Data, currentImage.DataRowStridePixels);
				zInputImage.Min = 0;
				zInputImage.Max = 255;

				zFocusVals.Add(centerHandler.CalcZVal(zInputImage, darkInputImage));

				if (zFocusVals.Last() > maxZFocusVal)
				{
					maxZFocusVal = zFocusVals.Last();
					peakZVal = zVals.Last();
				}
				i++;
			}

			// Finest sweep: ±stepZ/5 = ±1000 around the refined peak, 41 samples, stepSize = 2000
			// / 40 = 50 steps.
			minFocus = peakZVal - (stepZ / 5);
			maxFocus = peakZVal + (stepZ / 5);
			numTestVals = 41;
			stepSize = (maxFocus - minFocus) / (numTestVals - 1);
			zVals.Clear();
			zFocusVals.Clear();
			maxZFocusVal = 0;

			i = 0;

			while (i < numTestVals)
			{
				zVals.Add(minFocus + stepSize * i);

				await GoToMotorStepAsync(mMotorZ, zVals.Last(), cancel);

				if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
				{
					throw new CameraException("Camera error when taking an image searching for Z focus");
				}

				currentImage = new ImageData(
					mInstrument.Camera.ImageWidth,
					mInstrument.Camera.ImageHeight,
					holeImageBuffer,
					mInstrument.Camera.ImageWidth, mInstrument.Camera.PixelFormat);

				IPInputImage zInputImage = new IPInputImage(currentImage.Width, currentImage.Height, IPImage.DataFormat.Uint8, currentImage.Data, currentImage.DataRowStridePixels);
				zInputImage.Min = 0;
				zInputImage.Max = 255;

				zFocusVals.Add(centerHandler.CalcZVal(zInputImage, darkInputImage));

				if (zFocusVals.Last() > maxZFocusVal)
				{
					maxZFocusVal = zFocusVals.Last();
					peakZVal = zVals.Last();
				}
				i++;
			}

			Console.WriteLine("Z value found at " + peakZVal);

			Marshal.FreeHGlobal(holeImageBuffer);

			return peakZVal;
		}

		/// <summary>
		/// Helper method to check the results of the Z focus search.
		/// When the list of zFocusVals satisfies a rolling mean closeness, the search is considered complete.
		/// </summary>
		/// <param name="zFocusVals">List of current Z sampled values</param>
		/// <param name="rollingMeanZFocusVals">List of current Rolling Mean of the sampled values</param>
		/// <param name="normalizedMeanZVals">List of current normalized Z sampled values</param>
		/// <returns>Boolean: True, so the Z focus search can be considered complete.</returns>
		private Boolean CalcIfStop(List<double> zFocusVals, ref List<double> rollingMeanZFocusVals, ref List<double> normalizedMeanZVals)
		{
			//These could possibly be tweaked
			int minZVals = 9; //need at least this number of data points before starting to check if the rolling mean is sufficiently steady
			int meanNum = 3; //number of data points to calculate the rolling mean
			int numberOfValsThatCanBeLess = 7; //number of entries into the vector that can be less in its value than the previous entries
			int compareVal = 5; //number of entries into the vector to start checking if it should stop
			double lowestAcceptableRollingNormAvg = 0.8; //lowest value the normalized rolling average can have relative to the other rolling average values

			// At least minZVals + max(meanNum, numberOfValsThatCanBeLess) - 1 = 9 + 7 - 1 = 15
			// samples are needed before any rolling mean is recorded.
			if (zFocusVals.Count < minZVals + Math.Max(meanNum, numberOfValsThatCanBeLess) - 1)
			{
				return false;
			}

			// The "rolling mean" averages the last minZVals (9) samples, not meanNum.
			double rollingMean = zFocusVals.GetRange(zFocusVals.Count - minZVals, minZVals).Average();
			rollingMeanZFocusVals.Add(rollingMean);
			if (rollingMeanZFocusVals.Count < 2)
			{
				return false;
			}

			double rollingMin = rollingMeanZFocusVals.Min();
			double rollingMax = rollingMeanZFocusVals.Max();

			// Scales the newest rolling mean to 0..1 against all rolling means so far; if all are
			// equal, this divides 0 by 0 and gives NaN.
			double normalizedMean = (rollingMean - rollingMin) / (rollingMax - rollingMin);
			normalizedMeanZVals.Add(normalizedMean);

			// this must be the last val
			// start looking for stopping once we've hit the hump
			if (normalizedMeanZVals.Count() < Math.Max(meanNum, 1 + numberOfValsThatCanBeLess))
			{
				return false;
			}

			// Stopping is considered only after the curve has fallen to 0.8 or below of its
			// observed range, i.e. past the focus hump.
			if (normalizedMean > lowestAcceptableRollingNormAvg)
			{
				return false;
			}

			//make sure we don't stop too soon
			for (int x = 0; x < numberOfValsThatCanBeLess; x++)
			{
				// for the last entries it seems to get stuck at this value when it hasn't actually reached the end.
				// to fix this problem we just stop checking after a certain point.
				if (x > compareVal && normalizedMeanZVals.ElementAt(normalizedMeanZVals.Count - 2 - x) > 0.95) 
				{
					break;
				}
				if (normalizedMeanZVals.ElementAt(normalizedMeanZVals.Count - 1 - x) >= normalizedMeanZVals.ElementAt(normalizedMeanZVals.Count - 2 - x))
				{
					return false;
				}
			}

			//check if the rolling normalized average meanNum has a certain number of zeros close to the last value
			for (int y = meanNum - 1; y < normalizedMeanZVals.Count(); y++)
			{
				double tempMeanCalc = 0;
				for (int x = 0; x < meanNum; x++)
				{
					tempMeanCalc += normalizedMeanZVals.ElementAt(y - x);
				}
				//the more epsilon to add here the more precise we are but the longer it will take
				if (tempMeanCalc > (meanNum - .001))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Helper method to calculte the expected center values on the calibration plate.
		/// </summary>
		/// <param name="leftZValue">Integer left calculated z value to be compared with the right value.</param>
		/// <param name="rightZValue">Integer right calculated z value to be compared with the left value.</param>
		/// <returns>Integer of calculated Z value expected to be on the calibration plate center.</returns>
		private Int32 CalcZVal(int leftZValue, int rightZValue)
		{
			int maxZVar = 30000;
			if (leftZValue == -1)
			{
				return rightZValue;
			}
			if (rightZValue == -1)
			{
				return leftZValue;
			}

			// When the two Z values differ by more than 30000 steps, the higher one is used alone
			// rather than the average; -1 means that side was not found.
			if (leftZValue > rightZValue + maxZVar)
			{
				return leftZValue;
			}
			if (rightZValue > leftZValue + maxZVar)
			{
				return rightZValue;
			}
			return (leftZValue + rightZValue) / 2;
		}


		/// <summary>
		/// Helpe method to capture the image returned by the instrument camera.
		/// </summary>
		/// <param name="waitForExposure">Boolean, set to true to wait for the exposure to finish.</param>
		/// <returns>ImageData with the image captured by the instrument camera.</returns>
		private ImageData CaptureImage(Boolean waitForExposure = false)
		{
			IntPtr imageBuffer = Marshal.AllocHGlobal(mInstrument.Camera.RequiredBufferSizeBytes);
			if (!mInstrument.Camera.TakeSnapshot(imageBuffer, waitForExposure))
			{
				throw new CameraException("Camera error when taking an image.");
			}

			var image = new ImageData(
				mInstrument.Camera.ImageWidth,
				mInstrument.Camera.ImageHeight,
				imageBuffer,
				mInstrument.Camera.ImageWidth,
				mInstrument.Camera.PixelFormat,
				() => Marshal.FreeHGlobal(imageBuffer));
			return image;


		}

		/// <summary>
		/// Function to generates a M4Setting default positioning values for the instrument.
		/// </summary>
		/// <returns>M4Settings complete object with default positioning configuration.</returns>
		private M4Settings GetM4SettingsWithPositioningDefaults()
		{

			M4Settings settings = M4Utils.GetSettings(mInstrument as M4);
			settings.Stage.X.MinStep = 0;
			settings.Stage.X.MaxStep = 9244000;
			settings.Stage.X.StepsPerMm = 83990;
			settings.Stage.X.Reversed = false;
			settings.Stage.Y.MinStep = 0;
			settings.Stage.Y.MaxStep = 5711320;
			settings.Stage.Y.StepsPerMm = 83990;
			settings.Stage.Y.Reversed = false;
			settings.Stage.Z.MinStep = 0;
			settings.Stage.Z.MaxStep = 587930;
			settings.Stage.Z.StepsPerMm = 83990;
			settings.Stage.Z.Reversed = true;
			settings.StageToBody.PlateCenterXStep = 4622000;
			settings.StageToBody.PlateCenterYStep = 2844000;
			settings.StageToBody.TableObjectiveLevelZStep = 265000;
			settings.StageToBody.CalibrationHolderRevision = 1;

			return settings;
		}

		/// <summary>
		/// Helper method to save a image in the local disc.
		/// </summary>
		/// <param name="imageData">ImageData object with the current frame(ed image).</param>
		/// <param name="name">Name that the image gets to identify it in the saved folder.</param>
		private void SaveImageToLog(ImageData imageData, string name)
		{
			BitmapSource bitmap = imageData.ToBitmap();
			// Log images are saved at a quarter of the linear size.
			bitmap = new TransformedBitmap(bitmap, new ScaleTransform(.25, .25));

			string filename = Prefix + name + ".jpg";
			ImageFileHandling.SaveBitmapAsImage(GetLogImageFolder() + "\\" + filename, bitmap);
		}

		/// <summary>
		/// Helper method to clear the log image folder.
		/// </summary>
		private void ClearLogImageFolder()
		{
			DirectoryInfo dir = new DirectoryInfo(GetLogImageFolder());
			foreach (FileInfo file in dir.GetFiles())
			{
				// Only files with this class's prefix and a .jpg extension are deleted, leaving
				// other logs in the shared folder.
				if (file.Name.StartsWith(Prefix) && file.Name.EndsWith(".jpg"))
				{
					file.Delete();
				}
			}
		}

		/// <summary>
		/// Helper method to get the default log image folder in order to save the images of the calibration process.
		/// </summary>
		/// <returns>The string path of where the images shall be saved.</returns>
		private string GetLogImageFolder()
		{
			string myPicsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			var assemblyTitle = AssemblyData.Title;
			var assemblyCompany = "Example Instruments";

			string logImageFolderPath = Path.Combine(myPicsPath, assemblyCompany, assemblyTitle, "Logs", "images");

			if (!Directory.Exists(logImageFolderPath)) { Directory.CreateDirectory(logImageFolderPath); }
			return logImageFolderPath;
		}

	}
}
