/*
 * Backs a stage calibration screen by moving the stage through the instrument manager, reading and
 * writing the plate center and Z base level kept in the M4 settings, and starting automatic
 * calibration runs. Each XY move records the commanded target in a list of visited points. That
 * list is redrawn into a 200-pixel overview bitmap with gray patches for visited frames, the
 * latest camera image at the current target and a cross at the stage center. Calls that write
 * settings or run automatic calibration share the manager's IsBusy flag, and a call made while it
 * is set returns without doing anything. InitializeCalibration runs when the manager reports ready
 * status for a non-emulated instrument.
 */
using RENRIVAN.Common;
using RENRIVAN.HAL.M4;
using RENRIVAN.M4HardwareTool.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;

namespace RENRIVAN.M4HardwareTool.UI.ManualCalibration
{
    public class StageCalibration : NotifyPropertyBase, IDisposable
    {
        private static int MinXSteps = 0;
        /// <summary>
        /// Travel limits in motor steps; half of each maximum is the neutral position (X 4709162, Y
        /// 2833281), which maps to the center of the overview bitmap.
        /// </summary>
        private static int MaxXSteps = 9418324;

        private static int MinYSteps = 0;
        private static int MaxYSteps = 5666562;

        private static int MinZSteps = 0;
        private static int MaxZSteps = 500000;

        private CancellationTokenSource mManualCalibrationCts;
        private CancellationToken mCancel;

        /// <summary>
        /// Shared by CoveredAreaDrawCurrent and its drawing helpers, and only usable between the
        /// RenderOpen and Close calls in CoveredAreaDrawCurrent.
        /// </summary>
        private DrawingContext mCoveredAreaDrawingContext;
        private DrawingVisual mCoveredAreaDrawingVisual = new DrawingVisual();

        private VMInstrumentManager mInstrumentManager;

        /// <summary>
        /// The overview canvas is 200 by 200 pixels, and each visited frame is drawn as a square of
        /// mCoveredAreaFrameSize pixels.
        /// </summary>
        private double mCoveredAreaSize = 200;
        private double mCoveredAreaFrameSize = 30;
        /// <summary>
        /// 49000 X steps or 50000 Y steps map to one frame width. With a 30-pixel frame, one pixel
        /// is about 1633 X steps or 1667 Y steps. Halving the frame size in CheckScale halves all
        /// pixel distances from the center.
        /// </summary>
        private double mCoveredAreaFrameStepsX = 49000;
        private double mCoveredAreaFrameStepsY = 50000;

        /// <summary>
        /// Commanded XY targets in order; index 0 is the start position set by
        /// InitializeCalibration.
        /// </summary>
        private List<Point> mVisitedPoints = new List<Point>();

        private int mStoredCalibrationCenterX;
        private int mStoredCalibrationCenterY;
        private int mStoredCalibrationBaseLineZ;
        private int mAutomaticStartPositionX;
        private int mAutomaticStartPositionY;

        private RenderTargetBitmap mCoveredArea;
        private int mXYCalibrationSearchSize;

        public int StoredCalibrationCenterX
        {
            get { return mStoredCalibrationCenterX; }
            private set { SetProperty(ref mStoredCalibrationCenterX, value); }
        }

        public int StoredCalibrationCenterY
        {
            get { return mStoredCalibrationCenterY; }
            private set { SetProperty(ref mStoredCalibrationCenterY, value); }
        }

        public int StoredCalibrationBaseLevelZ
        {
            get { return mStoredCalibrationBaseLineZ; }
            private set { SetProperty(ref mStoredCalibrationBaseLineZ, value); }
        }

        /// <summary>
        /// Read straight from the manager with no backing field, so bindings only see new values
        /// through NotifyCurrentPositionsChanged.
        /// </summary>
        public int CurrentX
        {
            get { return mInstrumentManager.CurrentStepX; }
        }

        public int CurrentY
        {
            get { return mInstrumentManager.CurrentStepY; }
        }

        public int CurrentZ
        {
            get { return mInstrumentManager.CurrentStepZ; }
        }

        public int AutomaticStartPositionX
        {
            get { return mAutomaticStartPositionX; }
            set { SetProperty(ref mAutomaticStartPositionX, value); }
        }

        public int AutomaticStartPositionY
        {
            get { return mAutomaticStartPositionY; }
            set { SetProperty(ref mAutomaticStartPositionY, value); }
        }

        public RenderTargetBitmap CoveredArea
        {
            get { return mCoveredArea; }
            set { SetProperty(ref mCoveredArea, value); }
        }

        public int XYCalibrationSearchSize
        {
            get { return mXYCalibrationSearchSize; }
            set { SetProperty(ref mXYCalibrationSearchSize, value); }
        }

        public StageCalibration(VMInstrumentManager instrumentManager) : base(null)
        {
            mInstrumentManager = instrumentManager;
            // The manager's TargetReached event is what refreshes CurrentX, CurrentY and CurrentZ
            // after a move.
            mInstrumentManager.TargetReached += () =>
            {
                NotifyCurrentPositionsChanged();
            };
            mInstrumentManager.PropertyChanged += HandleInstrumentManagerPropertyChanged;
            // Integer halves of the maximums, so the default automatic start is the neutral
            // position.
            AutomaticStartPositionX = MaxXSteps / 2;
            AutomaticStartPositionY = MaxYSteps / 2;
            XYCalibrationSearchSize = 40;
        }

        public void Dispose()
        {
            // deregister all
            mInstrumentManager.PropertyChanged -= HandleInstrumentManagerPropertyChanged;
        }

        public void InitializeCalibration(IHardwareM4 instrument)
        {
            // A new token source is made on every call, including calls that stop at the null
            // checks below.
            mManualCalibrationCts = new CancellationTokenSource();

            // check for null reference
            if (instrument == null)
            {
                Console.WriteLine("hardwareM4 == null");
                MessageBox.Show("Stage Error. Please restart the Hardware Tool.", "Stage Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (instrument.Stage == null)
            {
                Console.WriteLine("hardwareM4.Stage == null");
                MessageBox.Show("Stage Error. Please restart the Hardware Tool.", "Stage Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // go to starting position
            mInstrumentManager.XStepTarget = MaxXSteps / 2;
            mInstrumentManager.YStepTarget = MaxYSteps / 2;
            mInstrumentManager.ZStepTarget = MinZSteps;

            // Rereads the stored values so the displayed plate center and Z level match the
            // instrument settings.
            UpdateCalibrationValuesFromStored();

            // The history restarts with the start target as its first point; DrawHistoryPath skips
            // that point and begins from the center frame instead.
            mVisitedPoints = new List<Point>();
            mVisitedPoints.Add(new Point(mInstrumentManager.XStepTarget, mInstrumentManager.YStepTarget));

            mInstrumentManager.CaptureImage();
            CoveredAreaDrawCurrent();
        }

        public async Task ApplyXYCalibration(int xMotorPos, int yMotorPos, CancellationToken cancel)
        {
            // The finally block clears the busy flag even when the settings update throws. The
            // exception then propagates and the log line below is skipped.
            if (!mInstrumentManager.IsBusy)
            {
                mInstrumentManager.IsBusy = true;
                try
                {
                    // update settings for targeting correctly
                    M4Settings settings = M4Utils.GetSettings(mInstrumentManager.Instrument.HardwareM4 as M4);
                    settings.StageToBody.PlateCenterXStep = xMotorPos;
                    settings.StageToBody.PlateCenterYStep = yMotorPos;
                    await mInstrumentManager.UpdateSettingsAsync(cancel, settings);
                    UpdateCalibrationValuesFromStored();
                }
                finally
                {
                    mInstrumentManager.IsBusy = false;
                }
                Console.WriteLine("StageCalibration: XY calibration applied. New positions X:" + xMotorPos + ", Y:" + yMotorPos);
            }
        }

        public async Task ApplyZCalibration(int zMotorPos, CancellationToken cancel)
        {
            if (!mInstrumentManager.IsBusy)
            {
                mInstrumentManager.IsBusy = true;
                try
                {
                    // update settings for targeting correctly
                    M4Settings settings = M4Utils.GetSettings(mInstrumentManager.Instrument.HardwareM4 as M4);
                    settings.StageToBody.TableObjectiveLevelZStep = zMotorPos;
                    await mInstrumentManager.UpdateSettingsAsync(cancel, settings);
                    UpdateCalibrationValuesFromStored();
                }
                finally
                {
                    mInstrumentManager.IsBusy = false;
                }
                Console.WriteLine("StageCalibration: Z calibration applied. New position: " + zMotorPos);
            }
        }

        public void GoToXY(int xPos, int yPos)
        {
            // Records the requested target rather than the reported position, so the history shows
            // where the stage was sent even before it arrives.
            mInstrumentManager.MoveXY(xPos, yPos);

            mVisitedPoints.Add(new Point(xPos, yPos));
            // Scale is checked before drawing so that a target off the canvas is drawn with the
            // reduced frame size.
            CheckScale();
            CoveredAreaDrawCurrent();
        }

        public void GoToZ(int zPos)
        {
            mInstrumentManager.MoveZ(zPos);
        }

        public void GoToStoredZCalibration()
        {
            mInstrumentManager.MoveZ(StoredCalibrationBaseLevelZ);
        }
        
        public void GoToStoredXYCalibration()
        {
            // GoToXY already records and draws this point; the lines below record the manager's
            // targets once more and redraw.
            GoToXY(StoredCalibrationCenterX, StoredCalibrationCenterY);

            mVisitedPoints.Add(new Point(mInstrumentManager.XStepTarget, mInstrumentManager.YStepTarget));
            CheckScale();
            CoveredAreaDrawCurrent();
        }

        public void GoToNeutralPos()
        {
            GoToXY(MaxXSteps / 2, MaxYSteps / 2);
            mInstrumentManager.MoveZ(MinZSteps);
        }

        public void MoveX(int step)
        {
            mInstrumentManager.StepX(step);
            // The image is captured after stepping so the overview can place it at the new target.
            // Z moves neither capture nor redraw, since the overview shows only X and Y.
            mInstrumentManager.CaptureImage();

            mVisitedPoints.Add(new Point(mInstrumentManager.XStepTarget, mInstrumentManager.YStepTarget));
            CheckScale();
            CoveredAreaDrawCurrent();
        }

        public void MoveY(int step)
        {
            mInstrumentManager.StepY(step);
            mInstrumentManager.CaptureImage();

            mVisitedPoints.Add(new Point(mInstrumentManager.XStepTarget, mInstrumentManager.YStepTarget));
            CheckScale();
            CoveredAreaDrawCurrent();
        }

        public void MoveZ(int step)
        {
            mInstrumentManager.StepZ(step);
        }

        public async Task StartAutomaticXYCalibration(CancellationToken cancel, IProgress<CalibrationProgress> progress)
        {
            if (!mInstrumentManager.IsBusy)
            {
                mInstrumentManager.IsBusy = true;
                try
                {
                    // Start position and search size come from the bindable properties, which
                    // default to the neutral position and 40.
                    CalibrationRun cal = new CalibrationRun() { StartPosX = AutomaticStartPositionX, StartPosY = AutomaticStartPositionY, SearchAreaSize = XYCalibrationSearchSize };
                    // The two flags here are the reverse of those in StartAutomaticZCalibration.
                    // Stored values are reread afterwards because the run may have changed the
                    // settings.
                    await cal.Start(mInstrumentManager.Instrument.HardwareM4, true, false, cancel, progress);
                    UpdateCalibrationValuesFromStored();
                }
                finally
                {
                    mInstrumentManager.IsBusy = false;
                }
            }
        }

        public async Task StartAutomaticZCalibration(CancellationToken cancel, IProgress<CalibrationProgress> progress)
        {
            if (!mInstrumentManager.IsBusy)
            {
                mInstrumentManager.IsBusy = true;
                try
                {
                    // The Z run gets no start position or search size.
                    CalibrationRun cal = new CalibrationRun();
                    await cal.Start(mInstrumentManager.Instrument.HardwareM4, false, true, cancel, progress);
                    UpdateCalibrationValuesFromStored();
                }
                finally
                {
                    mInstrumentManager.IsBusy = false;
                }
            }
        }

        private void UpdateCalibrationValuesFromStored()
        {
            // Calls GetSettings once for each of the three values.
            StoredCalibrationCenterX = M4Utils.GetSettings(mInstrumentManager.Instrument.HardwareM4 as M4).StageToBody.PlateCenterXStep;
            StoredCalibrationCenterY = M4Utils.GetSettings(mInstrumentManager.Instrument.HardwareM4 as M4).StageToBody.PlateCenterYStep;
            StoredCalibrationBaseLevelZ = M4Utils.GetSettings(mInstrumentManager.Instrument.HardwareM4 as M4).StageToBody.TableObjectiveLevelZStep;
        }

        private void HandleInstrumentManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // register to status changed and x,y updates here
            if (e.PropertyName == nameof(mInstrumentManager.IsStatusReady))
            {
                // Initialization follows every report of ready status, which also resets the
                // visited-point history.
                if (mInstrumentManager.IsStatusReady)
                {
                    if (mInstrumentManager.Instrument != null && !mInstrumentManager.Instrument.IsEmulation)
                        InitializeCalibration(mInstrumentManager.Instrument.HardwareM4);
                }
            }
            else if (e.PropertyName == nameof(mInstrumentManager.XStepTarget) || e.PropertyName == nameof(mInstrumentManager.YStepTarget))
            {
                // Redraws on target changes reported by the manager, so targets changed outside
                // this class also update the overview.
                CoveredAreaDrawCurrent();
            }
        }

        private void NotifyCurrentPositionsChanged()
        {
            NotifyPropertyChanged(nameof(CurrentX));
            NotifyPropertyChanged(nameof(CurrentY));
            NotifyPropertyChanged(nameof(CurrentZ));
        }

        private void CoveredAreaDrawCurrent()
        {
            // Maps the target to canvas pixels around the center at 100. For example, X target
            // 4758162 is 49000 steps right of neutral, giving 49000 / (49000 / 30) = 30, so sx is
            // 130.
            double sx = mCoveredAreaSize / 2 + (mInstrumentManager.XStepTarget - MaxXSteps / 2.0) / (mCoveredAreaFrameStepsX / mCoveredAreaFrameSize);
            double sy = mCoveredAreaSize / 2 + (mInstrumentManager.YStepTarget - MaxYSteps / 2.0) / (mCoveredAreaFrameStepsY / mCoveredAreaFrameSize);

            // Square frame centered on the mapped point.
            Rect posRect = new Rect(sx - mCoveredAreaFrameSize / 2, sy - mCoveredAreaFrameSize / 2, mCoveredAreaFrameSize, mCoveredAreaFrameSize);

            // RenderOpen replaces the visual's previous content, so each call redraws the whole
            // picture. Items are drawn as background, history, camera image, border and cross, so
            // later ones cover earlier ones.
            mCoveredAreaDrawingContext = mCoveredAreaDrawingVisual.RenderOpen();
            mCoveredAreaDrawingContext.DrawRectangle(System.Windows.Media.Brushes.LightGray, null, new Rect(0, 0, mCoveredAreaSize, mCoveredAreaSize));

            DrawHistoryPath();

            mCoveredAreaDrawingContext.DrawImage(mInstrumentManager.CameraBitmapImage, posRect);
            // Inflated by one pixel so the border lies just outside the camera image.
            mCoveredAreaDrawingContext.DrawRectangle(System.Windows.Media.Brushes.Transparent, new Pen(System.Windows.Media.Brushes.Black, 1), Rect.Inflate(posRect, 1, 1));

            CoveredAreaDrawCenterCross();

            mCoveredAreaDrawingContext.Close();
            // A new bitmap is created on every call and assigned to the bindable property before
            // rendering into it.
            CoveredArea = new RenderTargetBitmap((int)mCoveredAreaSize, (int)mCoveredAreaSize, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            CoveredArea.Render(mCoveredAreaDrawingVisual);
        }

        private void CoveredAreaDrawCenterCross()
        {
            // The cross is as long as one frame and marks the canvas center, which is the neutral
            // stage position.
            double lineLength = mCoveredAreaFrameSize;
            mCoveredAreaDrawingContext.DrawLine(new Pen(System.Windows.Media.Brushes.Black, 1), new Point(mCoveredAreaSize / 2 - lineLength / 2, mCoveredAreaSize / 2), new Point(mCoveredAreaSize / 2 + lineLength / 2, mCoveredAreaSize / 2));
            mCoveredAreaDrawingContext.DrawLine(new Pen(System.Windows.Media.Brushes.Black, 1), new Point(mCoveredAreaSize / 2, mCoveredAreaSize / 2 - lineLength / 2), new Point(mCoveredAreaSize / 2, mCoveredAreaSize / 2 + lineLength / 2));
        }

        private void DrawHistoryPath()
        {
            // Starts from the center frame, which stands for the start point at index 0.
            Rect rectUnion = new Rect(mCoveredAreaSize / 2 - mCoveredAreaFrameSize / 2, mCoveredAreaSize / 2 - mCoveredAreaFrameSize / 2, mCoveredAreaFrameSize, mCoveredAreaFrameSize);
            Rect rect, rectNew;

            for (int i = 1; i < mVisitedPoints.Count; i++)
            {
                Point p = mVisitedPoints[i];
                rect = new Rect(mCoveredAreaSize / 2 + (p.X - MaxXSteps / 2.0) / (mCoveredAreaFrameStepsX / mCoveredAreaFrameSize) - mCoveredAreaFrameSize / 2, mCoveredAreaSize / 2 + (p.Y - MaxYSteps / 2.0) / (mCoveredAreaFrameStepsY / mCoveredAreaFrameSize) - mCoveredAreaFrameSize / 2, mCoveredAreaFrameSize, mCoveredAreaFrameSize);
                rectNew = Rect.Union(rectUnion, rect);

                // Merges when the union stays one frame wide or one frame high and grows by at
                // most one frame's area. With a 30-pixel frame, a 49000-step move right gives a 60
                // by 30 union that grows by 900 and merges. A 60000-step move gives about 66.7 by
                // 30 and a growth near 1100, so it is drawn separately. A diagonal move makes the
                // union wider and taller, so it also splits.
                if ((rectNew.Width == rect.Width || rectNew.Height == rect.Height) && (rectNew.Width * rectNew.Height) - (rectUnion.Width * rectUnion.Height) <= (mCoveredAreaFrameSize * mCoveredAreaFrameSize))
                {
                    rectUnion = rectNew;
                }

                else
                {
                    // Draws the finished patch and starts a new one from the current frame.
                    mCoveredAreaDrawingContext.DrawRectangle(System.Windows.Media.Brushes.Gray, null, rectUnion);
                    rectUnion = rect;
                }
            }
            // The last patch is only drawn here, after the loop.
            mCoveredAreaDrawingContext.DrawRectangle(System.Windows.Media.Brushes.Gray, null, rectUnion);
        }

        private void CheckScale()
        {
            double sx = mCoveredAreaSize / 2 + (mInstrumentManager.XStepTarget - MaxXSteps / 2.0) / (mCoveredAreaFrameStepsX / mCoveredAreaFrameSize);
            double sy = mCoveredAreaSize / 2 + (mInstrumentManager.YStepTarget - MaxYSteps / 2.0) / (mCoveredAreaFrameStepsY / mCoveredAreaFrameSize);

            // With a 30-pixel frame, a target 170000 X steps right of neutral maps to about 204
            // pixels, so the frame halves to 15 and the same target then maps to about 151.
            if (sx > mCoveredAreaSize || sx < 0 || sy > mCoveredAreaSize || sy < 0)
            {
                // Halves only once per call. Nothing in this class increases the size again, and
                // InitializeCalibration keeps the current size.
                mCoveredAreaFrameSize /= 2;
            }
        }
    }
}
