/*
 * Drives manual stage calibration from a WPF view. Bound commands move the stage in coarse or fine
 * X, Y and focus steps through the shared VMInstrumentHelper, which holds the step targets, and
 * the Apply commands hand the calibration to it. StartManualCalibration must run first: it stores
 * the cancellation token, centres the XY targets and starts the visited-point history. Each XY
 * move except the return to neutral appends the new target to that history, rescales the map if
 * needed and redraws CoveredArea. CoveredArea is a 200-pixel bitmap showing the travelled path in
 * grey, the camera image at the current position and a cross at the map centre.
 */
using RENRIVAN.HAL.M4;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.M4HardwareTool.UI.ManualCalibration
{
    public class VMManualCalibration : VMBase
    {
        /// <summary>
        /// Stage limits in motor steps. Half of MaxXSteps and MaxYSteps is the neutral XY position
        /// and also the centre of the covered-area map.
        /// </summary>
        private static int MinXSteps = 0;
        private static int MaxXSteps = 9418324;

        private static int MinYSteps = 0;
        private static int MaxYSteps = 5666562;

        private static int MinZSteps = 0;
        private static int MaxZSteps = 500000;

        /// <summary>
        /// Each coarse step is half of the frame's step span (24500 of 49000 in X, 25000 of 50000
        /// in Y), so at the initial 30-pixel frame it shifts the drawn frame by 15 pixels. Each
        /// fine step is 1/25 of a coarse step, or 0.6 pixels.
        /// </summary>
        private static int StepSizeX = 24500;
        private static int SmallStepSizeX = 980;

        private static int StepSizeY = 25000;
        private static int SmallStepSizeY = 1000;

        private static int StepSizeZ = 2500;
        private static int SmallStepSizeZ = 250;

        /// <summary>
        /// MoveX and MoveY write these texts after each move, and the GoTo commands parse them
        /// back. The Z text is only ever read here.
        /// </summary>
        public string StageXValueString
        {
            get { return mStageXValueString; }
            set { SetProperty(ref mStageXValueString, value); }
        }

        public string StageYValueString
        {
            get { return mStageYValueString; }
            set { SetProperty(ref mStageYValueString, value); }
        }

        public string StageZValueString
        {
            get { return mStageZValueString; }
            set { SetProperty(ref mStageZValueString, value); }
        }

        /// <summary>
        /// CoveredAreaDrawCurrent replaces this with a new bitmap on each redraw.
        /// </summary>
        public RenderTargetBitmap CoveredArea
        {
            get { return mCoveredArea; }
            set { SetProperty(ref mCoveredArea, value); }
        }

        /// <summary>
        /// A new source is made on each StartManualCalibration. Its token reaches mCancel only if
        /// PrepareManualCalibration passes its null checks.
        /// </summary>
        private CancellationTokenSource mManualCalibrationCts;
        private IHardwareM4 mInstrument;
        private string mStageXValueString;
        private string mStageYValueString;
        private string mStageZValueString;
        private CancellationToken mCancel;
        /// <summary>
        /// One visual is reused for every redraw. The context is open only between RenderOpen and
        /// Close inside CoveredAreaDrawCurrent, and the helper draw methods depend on it being
        /// open.
        /// </summary>
        private DrawingVisual mCoveredAreaDrawingVisual = new DrawingVisual();
        private DrawingContext mCoveredAreaDrawingContext;
        private RenderTargetBitmap mCoveredArea;
        /// <summary>
        /// The map is 200 pixels square. One frame of mCoveredAreaFrameSize pixels stands for 49000
        /// X steps or 50000 Y steps, so pixels per step is the frame size divided by those spans.
        /// </summary>
        private double mCoveredAreaSize = 200;
        private double mCoveredAreaFrameSize = 30;
        private double mCoveredAreaFrameStepsX = 49000;
        private double mCoveredAreaFrameStepsY = 50000;
        /// <summary>
        /// Holds step coordinates rather than pixels, so the whole history is redrawn consistently
        /// after CheckScale changes the scale.
        /// </summary>
        private List<Point> mVisitedPoints = new List<Point>();
        private VMInstrumentHelper mInstrumentHelper;

        public VMManualCalibration(VMInstrumentHelper instrumentHelper)
        {
            this.mInstrumentHelper = instrumentHelper;
        }

        public void StartManualCalibration(IHardwareM4 instrument)
        {
            mManualCalibrationCts = new CancellationTokenSource();
            mInstrument = instrument;
            PrepareManualCalibration(mInstrument, mManualCalibrationCts.Token);
        }

        /// <summary>
        /// Each access builds a new RelayCommand. Positive X steps move right on the map.
        /// </summary>
        public ICommand MoveCameraRightCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveX(StepSizeX); });
            }
        }

        public ICommand MoveCameraRightSlowCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveX(SmallStepSizeX); });
            }
        }

        public ICommand MoveCameraLeftCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveX(-StepSizeX); });
            }
        }

        public ICommand MoveCameraLeftSlowCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveX(-SmallStepSizeX); });
            }
        }

        /// <summary>
        /// Up is negative Y because a larger YStepTarget is drawn lower on the map, where the
        /// bitmap's Y grows downward.
        /// </summary>
        public ICommand MoveCameraUpCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveY(-StepSizeY); });
            }
        }


        public ICommand MoveCameraUpSlowCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveY(-SmallStepSizeY); });
            }
        }

        public ICommand MoveCameraDownCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveY(StepSizeY); });
            }
        }

        public ICommand MoveCameraDownSlowCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveY(SmallStepSizeY); });
            }
        }

        /// <summary>
        /// Focus down is a positive Z step and focus up a negative one.
        /// </summary>
        public ICommand MoveFocusDownCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveZ(StepSizeZ); });
            }
        }
        public ICommand MoveFocusDownSlowCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveZ(SmallStepSizeZ); });
            }
        }

        public ICommand MoveFocusUpCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveZ(-StepSizeZ); });
            }
        }

        public ICommand MoveFocusUpSlowCommand
        {
            get
            {
                return new RelayCommand((p) => { MoveZ(-SmallStepSizeZ); });
            }
        }

        public ICommand GoToXYStringCommand
        {
            get
            {
                return new RelayCommand((p) => { GoToXYString(); });
            }
        }

        public ICommand GoToZStringCommand
        {
            get
            {
                return new RelayCommand((p) => { GoToZString(); });
            }
        }

        public ICommand GoToXYCalibrationPosCommand
        {
            get
            {
                return new RelayCommand((p) => { GoToXYCalibrationPos(); });
            }
        }

        public ICommand GoToZCalibrationPosCommand
        {
            get
            {
                return new RelayCommand((p) => { GoToZCalibrationPos(); });
            }
        }

        public ICommand GoToNeutralPosCommand
        {
            get
            {
                return new RelayCommand((p) => { GoToNeutralPos(); });
            }
        }

        public ICommand ApplyXYCalibrationCommand
        {
            get
            {
                // If the token was never set, mCancel is the default CancellationToken, which can
                // never be cancelled.
                return new RelayCommand(async (p) => { await mInstrumentHelper.ApplyXYCalibration(mCancel); });
            }
        }

        public ICommand ApplyZCalibrationCommand
        {
            get
            {
                return new RelayCommand(async (p) => { await mInstrumentHelper.ApplyZCalibration(mCancel); });
            }
        }

        /// <summary>
        /// The null checks return before any state changes, so targets, history and mCancel keep
        /// their earlier values.
        /// </summary>
        private void PrepareManualCalibration(IHardwareM4 hardwareM4, CancellationToken cancel)
        {
            if (hardwareM4 == null)
            {
                Console.WriteLine("hardwareM4 == null");
                MessageBox.Show("Stage Error. Please restart the Hardware Tool.", "Stage Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (hardwareM4.Stage == null)
            {
                Console.WriteLine("hardwareM4.Stage == null");
                MessageBox.Show("Stage Error. Please restart the Hardware Tool.", "Stage Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            mInstrument = hardwareM4;
            mCancel = cancel;

            mInstrumentHelper.XStepTarget = MaxXSteps / 2;
            mInstrumentHelper.YStepTarget = MaxYSteps / 2;
            mInstrumentHelper.ZStepTarget = MinZSteps;

            StageXValueString = mInstrumentHelper.XStepTarget.ToString();
            StageYValueString = mInstrumentHelper.YStepTarget.ToString();

            mInstrumentHelper.CaptureImage();
            // A new list drops the path from any earlier session, and the first point is the map
            // centre.
            mVisitedPoints = new List<Point>();
            mVisitedPoints.Add(new Point(mInstrumentHelper.XStepTarget, mInstrumentHelper.YStepTarget));
            CoveredAreaDrawCurrent();
        }

        private void GoToXYString()
        {
            // Empty, non-numeric or out-of-range text is not accepted, so the move is never
            // issued.
            int xSteps, ySteps;
            if (!int.TryParse(StageXValueString, out xSteps) || !int.TryParse(StageYValueString, out ySteps))
                return;
            mInstrumentHelper.MoveToXY(xSteps, ySteps);
            // Records the helper's target after MoveToXY rather than the parsed values, so what is
            // plotted is whatever the helper stored.
            mVisitedPoints.Add(new Point(mInstrumentHelper.XStepTarget, mInstrumentHelper.YStepTarget));
            CheckScale();
            CoveredAreaDrawCurrent();
        }

        private void GoToZString()
        {
            int zSteps;
            if (!int.TryParse(StageZValueString, out zSteps))
                return;
            // Z moves are neither recorded in the history nor redrawn.
            mInstrumentHelper.MoveFocusTo(zSteps);
        }

        private void GoToXYCalibrationPos()
        {
            mInstrumentHelper.MoveToXY(mInstrumentHelper.CenterXCalibration, mInstrumentHelper.CenterYCalibration);
            mVisitedPoints.Add(new Point(mInstrumentHelper.XStepTarget, mInstrumentHelper.YStepTarget));
            CheckScale();
            CoveredAreaDrawCurrent();
        }

        private void GoToZCalibrationPos()
        {
            mInstrumentHelper.MoveFocusTo(mInstrumentHelper.ZLevelCalibration);
        }

        /// <summary>
        /// The visited point and the redraw use whatever targets MoveToXY left. The targets are set
        /// explicitly to the neutral values only after the drawing.
        /// </summary>
        private void GoToNeutralPos()
        {
            mInstrumentHelper.MoveToXY(MaxXSteps / 2, MaxYSteps / 2);
            mInstrumentHelper.MoveFocusTo(MinZSteps);
            mVisitedPoints = new List<Point>();
            mVisitedPoints.Add(new Point(mInstrumentHelper.XStepTarget, mInstrumentHelper.YStepTarget));
            CoveredAreaDrawCurrent();
            mInstrumentHelper.XStepTarget = MaxXSteps / 2;
            mInstrumentHelper.YStepTarget = MaxYSteps / 2;
            mInstrumentHelper.ZStepTarget = MinZSteps;
        }

        public void MoveX(int step)
        {
            mInstrumentHelper.MoveX(step);
            mVisitedPoints.Add(new Point(mInstrumentHelper.XStepTarget, mInstrumentHelper.YStepTarget));
            // CheckScale runs before the redraw, so the new point is already drawn at the reduced
            // scale.
            CheckScale();
            StageXValueString = mInstrumentHelper.XStepTarget.ToString();
            CoveredAreaDrawCurrent();
        }


        public void MoveY(int step)
        {
            mInstrumentHelper.MoveY(step);
            mVisitedPoints.Add(new Point(mInstrumentHelper.XStepTarget, mInstrumentHelper.YStepTarget));
            CheckScale();
            StageYValueString = mInstrumentHelper.YStepTarget.ToString();
            CoveredAreaDrawCurrent();
        }

        public void MoveZ(int step)
        {
            mInstrumentHelper.MoveFocus(step);
        }

        public void CoveredAreaDrawCurrent()
        {
            // Example at frame size 30: one coarse right move from centre gives XStepTarget minus
            // 4709162 = 24500. Dividing 24500 by 49000/30 gives 15, so Xpos is 115 and the frame
            // covers pixels 100 to 130.
            var Xpos = mCoveredAreaSize / 2 + (mInstrumentHelper.XStepTarget - MaxXSteps / 2) / (mCoveredAreaFrameStepsX / mCoveredAreaFrameSize);
            var Ypos = mCoveredAreaSize / 2 + (mInstrumentHelper.YStepTarget - MaxYSteps / 2) / (mCoveredAreaFrameStepsY / mCoveredAreaFrameSize);
            var rect = new Rect(Xpos - (mCoveredAreaFrameSize / 2), Ypos - (mCoveredAreaFrameSize / 2), mCoveredAreaFrameSize, mCoveredAreaFrameSize);

            mCoveredAreaDrawingContext = mCoveredAreaDrawingVisual.RenderOpen();
            // Drawing order is background, path, camera image, border inflated by one pixel, then
            // the cross, so later items paint over earlier ones.
            mCoveredAreaDrawingContext.DrawRectangle(Brushes.LightGray, null, new Rect(0, 0, mCoveredAreaSize, mCoveredAreaSize));
            DrawHistoryPath();
            mCoveredAreaDrawingContext.DrawImage(mInstrumentHelper.CameraBitmapImage, rect);
            mCoveredAreaDrawingContext.DrawRectangle(Brushes.Transparent, new Pen(Brushes.Black, 1), Rect.Inflate(rect, 1, 1));
            CoveredAreaDrawCenterCross();
            mCoveredAreaDrawingContext.Close();

            // At 96 dpi one drawing unit is one pixel.
            mCoveredArea = new RenderTargetBitmap((int)mCoveredAreaSize, (int)mCoveredAreaSize, 96, 96, PixelFormats.Pbgra32);
            mCoveredArea.Render(mCoveredAreaDrawingVisual);
            // The field is assigned directly, bypassing the setter, so the change notification is
            // raised here.
            NotifyPropertyChanged(nameof(CoveredArea));
        }

        /// <summary>
        /// The cross is one frame size long and marks the neutral XY position, so it shrinks
        /// whenever CheckScale halves the frame.
        /// </summary>
        private void CoveredAreaDrawCenterCross()
        {
            double offset = mCoveredAreaFrameSize;
            mCoveredAreaDrawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point((mCoveredAreaSize / 2) - (offset / 2), (mCoveredAreaSize / 2)), new Point((mCoveredAreaSize / 2) + (offset / 2), (mCoveredAreaSize / 2)));
            mCoveredAreaDrawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point((mCoveredAreaSize / 2), (mCoveredAreaSize / 2) - (offset / 2)), new Point((mCoveredAreaSize / 2), (mCoveredAreaSize / 2) + (offset / 2)));
        }

        private void DrawHistoryPath()
        {
            { // Draw covered path:
                // Starts at the centre frame and skips index 0, which PrepareManualCalibration and
                // GoToNeutralPos record for the start point.
                var rectCurrent = new Rect((mCoveredAreaSize / 2) - (mCoveredAreaFrameSize / 2), (mCoveredAreaSize / 2) - (mCoveredAreaFrameSize / 2), mCoveredAreaFrameSize, mCoveredAreaFrameSize);
                for (int i = 1; i < mVisitedPoints.Count; i++)
                {
                    var offset = mVisitedPoints[i];
                    var rectNew = new Rect((mCoveredAreaSize / 2) + ((offset.X - MaxXSteps / 2) / (mCoveredAreaFrameStepsX / mCoveredAreaFrameSize)) - (mCoveredAreaFrameSize / 2),
                                           (mCoveredAreaSize / 2) + ((offset.Y - MaxYSteps / 2) / (mCoveredAreaFrameStepsY / mCoveredAreaFrameSize)) - (mCoveredAreaFrameSize / 2),
                                           mCoveredAreaFrameSize, mCoveredAreaFrameSize);

                    // Consecutive frames merge into one grey strip when they share a row or column
                    // and the union grows by at most one frame's area. Example: strip 85–130 and
                    // new frame 115–145 give a union 60 by 30, which is 450 more than 45 by 30, so
                    // they merge. A jump to 145–175 from 85–115 grows the area by 1800 and is
                    // drawn separately, as is any diagonal move.
                    var rectInterseced = Rect.Union(rectCurrent, rectNew);
                    if (rectInterseced.Width == rectNew.Width || rectInterseced.Height == rectNew.Height)
                    {
                        if (((rectInterseced.Width * rectInterseced.Height) - (rectCurrent.Width * rectCurrent.Height)) <= (mCoveredAreaFrameSize * mCoveredAreaFrameSize))
                        {
                            rectCurrent = rectInterseced;
                            continue;
                        }
                    }

                    // A frame that cannot merge ends the current strip. The strip is painted, and
                    // the new frame starts the next one.
                    mCoveredAreaDrawingContext.DrawRectangle(Brushes.Gray, null, rectCurrent);
                    rectCurrent = rectNew;
                }

                //Draw last
                mCoveredAreaDrawingContext.DrawRectangle(Brushes.Gray, null, rectCurrent);
            }
        }

        /// <summary>
        /// Halves the frame once per call when the current centre leaves the 200-pixel map. Example
        /// at size 30: seven coarse right moves put Xpos at 205. Halving to 15 doubles the steps
        /// per pixel and brings Xpos back to 152.5. The smaller scale stays in effect for later
        /// draws.
        /// </summary>
        private void CheckScale()
        {
            // check if current position is out of bound
            var Xpos = mCoveredAreaSize / 2 + (mInstrumentHelper.XStepTarget - MaxXSteps / 2) / (mCoveredAreaFrameStepsX / mCoveredAreaFrameSize);
            var Ypos = mCoveredAreaSize / 2 + (mInstrumentHelper.YStepTarget - MaxYSteps / 2) / (mCoveredAreaFrameStepsY / mCoveredAreaFrameSize);
            if (Xpos > mCoveredAreaSize || Xpos < 0 || Ypos > mCoveredAreaSize || Ypos < 0)
            { //scale down covered area
                mCoveredAreaFrameSize /= 2;
            }
        }
    }
}
