/*
 * Drives a WPF stage-calibration screen. It owns a StageCalibration built from the instrument
 * manager and forwards jog, go-to and apply commands to it. It also runs an automatic XY
 * calibration, an automatic Z calibration and a timed drift run as cancellable async operations.
 * Each run has its own CancellationTokenSource field, which is non-null only while that run is
 * active, and reports through a Progress<T> whose callbacks feed per-row update methods; each of
 * those turns a ProgressStep into a symbol, caption, details text and brush. The stage's live X, Y
 * and Z reach the go-to fields through a PropertyChanged subscription made in the constructor and
 * removed in Dispose, which also disposes the StageCalibration.
 */
using RENRIVAN.Capture;
using RENRIVAN.M4HardwareTool.Models;
using RENRIVAN.M4HardwareTool.UI.ManualCalibration;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RENRIVAN.M4HardwareTool.UI.AutomaticCalibration
{
    /// <summary>
    /// IDisposable is used here to detach from the StageCalibration this class creates and then
    /// dispose it. Without a Dispose call the StageCalibration is never disposed by this class, and
    /// its PropertyChanged event keeps a reference to this view model.
    /// </summary>
    public class VMStageCalibration : VMBase, IDisposable
    {
        /// <summary>
        /// Default text of the duration box, measured in minutes because StartLongRun passes the
        /// parsed number to TimeSpan.FromMinutes. With this value a drift run left at its default
        /// lasts 240 minutes, which is four hours.
        /// </summary>
        private const int SugestedLongrunLength = 240;
        /// <summary>
        /// Row symbols. The cancellation handlers compare the current symbol text with
        /// InProgressSymbol to find rows that a cancelled run left mid-step. Each of these four
        /// strings must therefore stay distinct from the others, or a row could be reset wrongly.
        /// </summary>
        private const string NoStatusSymbol = "●";
        private const string InProgressSymbol = "→";
        private const string PassedSymbol = "✓";
        private const string FailedSymbol = "✘";
        /// <summary>
        /// Default captions. The constructor shows them, and the InProgress and NoStatus branches
        /// restore them. For the hole rows, the caption is also kept on Passed, and only Failed
        /// replaces it with a "... failed" text.
        /// </summary>
        private const string LightDetectionDefaultString = "Light detection";
        private const string CenterDetectionDefaultString = "Center detection";
        private const string ZCalibrationDefaultString = "Z-calibration";
        private const string XYCalibrationDefaultString = "XY-calibration";
        private const string CenterHoleDriftDefaultString = "Center hole";
        private const string TopLeftHoleDriftDefaultString = "Top left hole";
        private const string BottomLeftHoleDriftDefaultString = "Bottom left hole";
        private const string BottomRightHoleDriftDefaultString = "Bottom right hole";
        private const string TopRightHoleDriftDefaultString = "Top right hole";

        /// <summary>
        /// Manager supplied by the creator. Besides building the StageCalibration, it provides the
        /// XY step targets, the current Z step and the M4 hardware that the drift run measures.
        /// </summary>
        private VMInstrumentManager mInstrumentManager;

        /// <summary>
        /// Created once in the constructor and never replaced. This view model subscribes to its
        /// PropertyChanged event and disposes it in Dispose.
        /// </summary>
        public StageCalibration Calibration { get; private set; }

        /// <summary>
        /// Go-to targets bound to the editable position boxes. HandleCalibrationPropertyChanged
        /// overwrites each one with the stage's current value whenever the stage reports a change
        /// on that axis, so a typed value only lasts until the next move on that axis.
        /// </summary>
        private int mGoToPositionX;
        public int GoToPositionX
        {
            get { return mGoToPositionX; }
            set { SetProperty(ref mGoToPositionX, value); }
        }

        private int mGoToPositionY;
        public int GoToPositionY
        {
            get { return mGoToPositionY; }
            set { SetProperty(ref mGoToPositionY, value); }
        }

        private int mGoToPositionZ;
        public int GoToPositionZ
        {
            get { return mGoToPositionZ; }
            set { SetProperty(ref mGoToPositionZ, value); }
        }

        /// <summary>
        /// Each row below is a group of four bindable values: symbol, caption, details text and
        /// brush. They are written by the constructor and by the matching Update...ProgressReport
        /// method, and the symbol alone is also written by the cancellation handler of its run.
        /// </summary>
        private string mLightXYDetectionSymbolString;
        public string LightXYDetectionSymbolString
        {
            get { return mLightXYDetectionSymbolString; }
            set { SetProperty(ref mLightXYDetectionSymbolString, value); }
        }

        private string mLightXYDetectionStatusString;
        public string LightXYDetectionStatusString
        {
            get { return mLightXYDetectionStatusString; }
            set { SetProperty(ref mLightXYDetectionStatusString, value); }
        }

        private string mLightXYDetectionDetailsString;
        public string LightXYDetectionDetailsString
        {
            get { return mLightXYDetectionDetailsString; }
            set { SetProperty(ref mLightXYDetectionDetailsString, value); }
        }

        /// <summary>
        /// The rows use Black for idle or in progress, DarkGreen for passed and DarkRed for failed.
        /// Brushes members are shared frozen instances, so assigning them creates no new objects.
        /// </summary>
        private Brush mLigthXYDetectionStatusColor;
        public Brush LigthXYDetectionStatusColor
        {
            get { return mLigthXYDetectionStatusColor; }
            set { SetProperty(ref mLigthXYDetectionStatusColor, value); }
        }

        private string mLightZDetectionSymbolString;
        public string LightZDetectionSymbolString
        {
            get { return mLightZDetectionSymbolString; }
            set { SetProperty(ref mLightZDetectionSymbolString, value); }
        }

        private string mLightZDetectionStatusString;
        public string LightZDetectionStatusString
        {
            get { return mLightZDetectionStatusString; }
            set { SetProperty(ref mLightZDetectionStatusString, value); }
        }

        private string mLightZDetectionDetailsString;
        public string LightZDetectionDetailsString
        {
            get { return mLightZDetectionDetailsString; }
            set { SetProperty(ref mLightZDetectionDetailsString, value); }
        }

        private Brush mLigthZDetectionStatusColor;
        public Brush LigthZDetectionStatusColor
        {
            get { return mLigthZDetectionStatusColor; }
            set { SetProperty(ref mLigthZDetectionStatusColor, value); }
        }

        private string mCenterDetectionSymbolString;
        public string CenterDetectionSymbolString
        {
            get { return mCenterDetectionSymbolString; }
            set { SetProperty(ref mCenterDetectionSymbolString, value); }
        }

        private string mCenterDetectionStatusString;
        public string CenterDetectionStatusString
        {
            get { return mCenterDetectionStatusString; }
            set { SetProperty(ref mCenterDetectionStatusString, value); }
        }

        private string mCenterDetectionDetailsString;
        public string CenterDetectionDetailsString
        {
            get { return mCenterDetectionDetailsString; }
            set { SetProperty(ref mCenterDetectionDetailsString, value); }
        }

        private Brush mCenterDetectionStatusColor;
        public Brush CenterDetectionStatusColor
        {
            get { return mCenterDetectionStatusColor; }
            set { SetProperty(ref mCenterDetectionStatusColor, value); }
        }

        private string mZCalibrationSymbolString;
        public string ZCalibrationSymbolString
        {
            get { return mZCalibrationSymbolString; }
            set { SetProperty(ref mZCalibrationSymbolString, value); }
        }

        private string mZCalibrationStatusString;
        public string ZCalibrationStatusString
        {
            get { return mZCalibrationStatusString; }
            set { SetProperty(ref mZCalibrationStatusString, value); }
        }

        private string mZCalibrationDetailsString;
        public string ZCalibrationDetailsString
        {
            get { return mZCalibrationDetailsString; }
            set { SetProperty(ref mZCalibrationDetailsString, value); }
        }

        private Brush mZCalibrationStatusColor;
        public Brush ZCalibrationStatusColor
        {
            get { return mZCalibrationStatusColor; }
            set { SetProperty(ref mZCalibrationStatusColor, value); }
        }

        private string mXYCalibrationSymbolString;
        public string XYCalibrationSymbolString
        {
            get { return mXYCalibrationSymbolString; }
            set { SetProperty(ref mXYCalibrationSymbolString, value); }
        }

        private string mXYCalibrationStatusString;
        public string XYCalibrationStatusString
        {
            get { return mXYCalibrationStatusString; }
            set { SetProperty(ref mXYCalibrationStatusString, value); }
        }

        private string mXYCalibrationDetailsString;
        public string XYCalibrationDetailsString
        {
            get { return mXYCalibrationDetailsString; }
            set { SetProperty(ref mXYCalibrationDetailsString, value); }
        }

        private Brush mXYCalibrationStatusColor;
        public Brush XYCalibrationStatusColor
        {
            get { return mXYCalibrationStatusColor; }
            set { SetProperty(ref mXYCalibrationStatusColor, value); }
        }

        /// <summary>
        /// Free text from the duration box. StartLongRun parses it with int.TryParse and treats the
        /// number as minutes, so "90" gives an hour and a half, while "1.5" or an empty box is
        /// rejected with an error message.
        /// </summary>
        private string mLongRunDurationString;
        public string LongRunDurationString
        {
            get { return mLongRunDurationString; }
            set { SetProperty(ref mLongRunDurationString, value); }
        }

        private string mCenterHoleSymbolString;
        public string CenterHoleSymbolString
        {
            get { return mCenterHoleSymbolString; }
            set { SetProperty(ref mCenterHoleSymbolString, value); }
        }

        private string mCenterHoleStatusString;
        public string CenterHoleStatusString
        {
            get { return mCenterHoleStatusString; }
            set { SetProperty(ref mCenterHoleStatusString, value); }
        }

        private string mCenterHoleDetailsString;
        public string CenterHoleDetailsString
        {
            get { return mCenterHoleDetailsString; }
            set { SetProperty(ref mCenterHoleDetailsString, value); }
        }

        private Brush mCenterHoleStatusColor;
        public Brush CenterHoleStatusColor
        {
            get { return mCenterHoleStatusColor; }
            set { SetProperty(ref mCenterHoleStatusColor, value); }
        }

        private string mTopLeftHoleSymbolString;
        public string TopLeftHoleSymbolString
        {
            get { return mTopLeftHoleSymbolString; }
            set { SetProperty(ref mTopLeftHoleSymbolString, value); }
        }

        private string mTopLeftHoleStatusString;
        public string TopLeftHoleStatusString
        {
            get { return mTopLeftHoleStatusString; }
            set { SetProperty(ref mTopLeftHoleStatusString, value); }
        }

        private string mTopLeftHoleDetailsString;
        public string TopLeftHoleDetailsString
        {
            get { return mTopLeftHoleDetailsString; }
            set { SetProperty(ref mTopLeftHoleDetailsString, value); }
        }

        private Brush mTopLeftHoleStatusColor;
        public Brush TopLeftHoleStatusColor
        {
            get { return mTopLeftHoleStatusColor; }
            set { SetProperty(ref mTopLeftHoleStatusColor, value); }
        }

        private string mBottomLeftHoleSymbolString;
        public string BottomLeftHoleSymbolString
        {
            get { return mBottomLeftHoleSymbolString; }
            set { SetProperty(ref mBottomLeftHoleSymbolString, value); }
        }

        private string mBottomLeftHoleStatusString;
        public string BottomLeftHoleStatusString
        {
            get { return mBottomLeftHoleStatusString; }
            set { SetProperty(ref mBottomLeftHoleStatusString, value); }
        }

        private string mBottomLeftHoleDetailsString;
        public string BottomLeftHoleDetailsString
        {
            get { return mBottomLeftHoleDetailsString; }
            set { SetProperty(ref mBottomLeftHoleDetailsString, value); }
        }

        private Brush mBottomLeftHoleStatusColor;
        public Brush BottomLeftHoleStatusColor
        {
            get { return mBottomLeftHoleStatusColor; }
            set { SetProperty(ref mBottomLeftHoleStatusColor, value); }
        }

        private string mBottomRightHoleSymbolString;
        public string BottomRightHoleSymbolString
        {
            get { return mBottomRightHoleSymbolString; }
            set { SetProperty(ref mBottomRightHoleSymbolString, value); }
        }

        private string mBottomRightHoleStatusString;
        public string BottomRightHoleStatusString
        {
            get { return mBottomRightHoleStatusString; }
            set { SetProperty(ref mBottomRightHoleStatusString, value); }
        }

        private string mBottomRightHoleDetailsString;
        public string BottomRightHoleDetailsString
        {
            get { return mBottomRightHoleDetailsString; }
            set { SetProperty(ref mBottomRightHoleDetailsString, value); }
        }

        private Brush mBottomRightHoleStatusColor;
        public Brush BottomRightHoleStatusColor
        {
            get { return mBottomRightHoleStatusColor; }
            set { SetProperty(ref mBottomRightHoleStatusColor, value); }
        }

        private string mTopRightHoleSymbolString;
        public string TopRightHoleSymbolString
        {
            get { return mTopRightHoleSymbolString; }
            set { SetProperty(ref mTopRightHoleSymbolString, value); }
        }

        private string mTopRightHoleStatusString;
        public string TopRightHoleStatusString
        {
            get { return mTopRightHoleStatusString; }
            set { SetProperty(ref mTopRightHoleStatusString, value); }
        }

        private string mTopRightHoleDetailsString;
        public string TopRightHoleDetailsString
        {
            get { return mTopRightHoleDetailsString; }
            set { SetProperty(ref mTopRightHoleDetailsString, value); }
        }

        private Brush mTopRightHoleStatusColor;
        public Brush TopRightHoleStatusColor
        {
            get { return mTopRightHoleStatusColor; }
            set { SetProperty(ref mTopRightHoleStatusColor, value); }
        }

        /// <summary>
        /// Replaced on every drift progress report with that report's generalMessage, copied as-is.
        /// </summary>
        private string mDriftGeneralMessageString;
        public string DriftGeneralMessageString
        {
            get { return mDriftGeneralMessageString; }
            set { SetProperty(ref mDriftGeneralMessageString, value); }
        }

        /// <summary>
        /// One source per kind of run. A non-null field means that run is active: the Start method
        /// returns at once instead of starting a second run, the Cancel method signals this source,
        /// and the run's finally block sets the field back to null.
        /// </summary>
        private CancellationTokenSource mCalibrationXYRunCts;
        private CancellationTokenSource mCalibrationZRunCts;
        private CancellationTokenSource mLongRunCts;

        #region Commands
        // Command to directly move the camera around

        public ICommand StartXYCalibrationRunCommand => new RelayCommand(async p => await StartXYCalibrationRun());

        /// <summary>
        /// Every command property is expression-bodied, so each read builds a new RelayCommand. The
        /// lambdas read fields, Calibration and the instrument manager when the command executes,
        /// not when the binding reads the property.
        /// </summary>
        public ICommand StartZCalibrationRunCommand => new RelayCommand(async p => await StartZCalibrationRun());

        /// <summary>
        /// The start commands await their run inside an async lambda. A second click while a run is
        /// active does nothing because of the source guard at the top of each Start method.
        /// </summary>
        public ICommand StartLongRunCommand => new RelayCommand(async p => await StartLongRun());

        /// <summary>
        /// The cancel commands only signal the token. The run's own catch and finally blocks do the
        /// clean-up once the awaited work throws OperationCanceledException.
        /// </summary>
        public ICommand CancelXYCalibrationRunCommand => new RelayCommand(p => CancelXYCalibrationRun());

        public ICommand CancelZCalibrationRunCommand => new RelayCommand(p => CancelZCalibrationRun());

        public ICommand CancelLongRunCommand => new RelayCommand(p => CancelLongRun());

        public ICommand ApplyXYCalibrationCommand => new RelayCommand(async p => await ApplyXYCalibration());

        /// <summary>
        /// CurrentStepZ is read at the moment of the click, so the Z value applied is whatever the
        /// instrument manager holds at that instant.
        /// </summary>
        public ICommand ApplyZCalibrationCommand => new RelayCommand(async p => await ApplyZCalibration(mInstrumentManager.CurrentStepZ));

        /// <summary>
        /// Jog sizes in motor steps. Each slow step is a fixed fraction of the fast one: 980 is
        /// 1/25 of 24500 in X, 1000 is 1/25 of 25000 in Y, and 250 is 1/10 of 2500 in Z.
        /// </summary>
        private static int StepSizeX = 24500;
        /// <summary>
        /// Right sends +StepSizeX to MoveX and left sends the negated value, so the direction
        /// depends only on the sign passed in.
        /// </summary>
        public ICommand MoveCameraRightCommand => new RelayCommand(p => Calibration.MoveX(StepSizeX));

        private static int SmallStepSizeX = 980;
        public ICommand MoveCameraRightSlowCommand => new RelayCommand(p => Calibration.MoveX(SmallStepSizeX));

        public ICommand MoveCameraLeftCommand => new RelayCommand(p => Calibration.MoveX(-StepSizeX));

        public ICommand MoveCameraLeftSlowCommand => new RelayCommand(p => Calibration.MoveX(-SmallStepSizeX));

        private static int StepSizeY = 25000;
        /// <summary>
        /// Camera up is a negative Y move and down a positive one. Likewise, focus down is positive
        /// Z and focus up is negative, so swapping a sign here reverses the matching on-screen
        /// control.
        /// </summary>
        public ICommand MoveCameraUpCommand => new RelayCommand(p => Calibration.MoveY(-StepSizeY));

        private static int SmallStepSizeY = 1000;
        public ICommand MoveCameraUpSlowCommand => new RelayCommand(p => Calibration.MoveY(-SmallStepSizeY));

        public ICommand MoveCameraDownCommand => new RelayCommand(p => Calibration.MoveY(StepSizeY));

        public ICommand MoveCameraDownSlowCommand => new RelayCommand(p => Calibration.MoveY(SmallStepSizeY));

        private static int StepSizeZ = 2500;
        public ICommand MoveFocusDownCommand => new RelayCommand(p => Calibration.MoveZ(StepSizeZ));

        private static int SmallStepSizeZ = 250;
        public ICommand MoveFocusDownSlowCommand => new RelayCommand(p => Calibration.MoveZ(SmallStepSizeZ));

        public ICommand MoveFocusUpCommand => new RelayCommand(p => Calibration.MoveZ(-StepSizeZ));

        public ICommand MoveFocusUpSlowCommand => new RelayCommand(p => Calibration.MoveZ(-SmallStepSizeZ));

        // Commands to move the stage to defined positions
        public ICommand GoToXYCommand => new RelayCommand(p => Calibration.GoToXY(GoToPositionX, GoToPositionY));

        /// <summary>
        /// GoToXY and GoToZ send the current contents of the go-to fields. Those fields follow the
        /// stage's live position until the user edits them.
        /// </summary>
        public ICommand GoToZCommand => new RelayCommand(p => Calibration.GoToZ(GoToPositionZ));

        /// <summary>
        /// The stored-calibration and neutral-position commands pass no coordinates; the targets
        /// come from StageCalibration itself.
        /// </summary>
        public ICommand GoToXYCalibrationPosCommand => new RelayCommand(p => Calibration.GoToStoredXYCalibration());

        public ICommand GoToZCalibrationPosCommand => new RelayCommand(p => Calibration.GoToStoredZCalibration());

        public ICommand GoToNeutralPosCommand => new RelayCommand(p => Calibration.GoToNeutralPos());

        #endregion

        #region Viewmodel functionality

        /// <summary>
        /// Builds the StageCalibration and subscribes to it before setting any row. Every row then
        /// gets the same idle state that the NoStatus branches produce: NoStatusSymbol, its default
        /// caption and a black brush. Details texts are left unset, and the duration box starts at
        /// the suggested 240 minutes.
        /// </summary>
        public VMStageCalibration(VMInstrumentManager instrumentManager)
        {
            mInstrumentManager = instrumentManager;

            Calibration = new StageCalibration(mInstrumentManager);
            // This subscription keeps GoToPositionX, GoToPositionY and GoToPositionZ in step with
            // the stage. Dispose removes this handler before disposing Calibration.
            Calibration.PropertyChanged += HandleCalibrationPropertyChanged;

            LightXYDetectionStatusString = LightDetectionDefaultString;
            LightXYDetectionSymbolString = NoStatusSymbol;
            LigthXYDetectionStatusColor = Brushes.Black;

            LightZDetectionStatusString = LightDetectionDefaultString;
            LightZDetectionSymbolString = NoStatusSymbol;
            LigthZDetectionStatusColor = Brushes.Black;

            CenterDetectionStatusString = CenterDetectionDefaultString;
            CenterDetectionSymbolString = NoStatusSymbol;
            CenterDetectionStatusColor = Brushes.Black;

            ZCalibrationStatusString = ZCalibrationDefaultString;
            ZCalibrationSymbolString = NoStatusSymbol;
            ZCalibrationStatusColor = Brushes.Black;

            XYCalibrationStatusString = XYCalibrationDefaultString;
            XYCalibrationSymbolString = NoStatusSymbol;
            XYCalibrationStatusColor = Brushes.Black;

            // Kept as text because the box binds to a string. StartLongRun converts it back to a
            // number when a run starts.
            LongRunDurationString = SugestedLongrunLength.ToString();

            CenterHoleStatusString = CenterHoleDriftDefaultString;
            CenterHoleSymbolString = NoStatusSymbol;
            CenterHoleStatusColor = Brushes.Black;

            TopLeftHoleStatusString = TopLeftHoleDriftDefaultString;
            TopLeftHoleSymbolString = NoStatusSymbol;
            TopLeftHoleStatusColor = Brushes.Black;

            BottomLeftHoleStatusString = BottomLeftHoleDriftDefaultString;
            BottomLeftHoleSymbolString = NoStatusSymbol;
            BottomLeftHoleStatusColor = Brushes.Black;

            BottomRightHoleStatusString = BottomRightHoleDriftDefaultString;
            BottomRightHoleSymbolString = NoStatusSymbol;
            BottomRightHoleStatusColor = Brushes.Black;

            TopRightHoleStatusString = TopRightHoleDriftDefaultString;
            TopRightHoleSymbolString = NoStatusSymbol;
            TopRightHoleStatusColor = Brushes.Black;
        }
        /// <summary>
        /// Runs the XY apply on a thread-pool thread under a Job, passing the manager's X and Y
        /// step targets and the job's cancellation. Awaiting the job's task keeps the confirmation
        /// box on the calling context and shows it only after the work has ended. An
        /// OperationCanceledException from the task is caught and nothing is shown.
        /// </summary>
        public async Task ApplyXYCalibration()
        {
            Job calibrationJob = new Job("Apply xy calibration", true);
            try
            {
                // The step targets are read inside the thread-pool lambda, so the values used are
                // the ones current when that lambda runs.
                calibrationJob.Task = Task.Run(() => Calibration.ApplyXYCalibration(mInstrumentManager.XStepTarget, mInstrumentManager.YStepTarget, calibrationJob.Cancellation));
                await calibrationJob.Task;
                MessageBox.Show("Finished applying new settings.", "Center calibration done", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Same pattern as ApplyXYCalibration, but the caller supplies the Z target; the command
        /// passes the manager's CurrentStepZ. Calibration.ApplyZCalibration is awaited inside the
        /// Task.Run lambda, so the job's task completes only when that asynchronous apply has
        /// finished, not when it first yields.
        /// </summary>
        public async Task ApplyZCalibration(int zMotorPos)
        {
            Job calibrationJob = new Job("Apply z calibration", true);
            try
            {
                calibrationJob.Task = Task.Run(async () => await Calibration.ApplyZCalibration(zMotorPos, calibrationJob.Cancellation));
                await calibrationJob.Task;
                MessageBox.Show("Finished applying new settings.", "Focus calibration done", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Running flags bound to the view. Each Start method sets its flag just before the run,
        /// and its finally block clears it again after success, cancellation or an error.
        /// </summary>
        private bool mIsAutomaticXYCalibrationRunRunning;
        public bool IsAutomaticXYCalibrationRunRunning 
        { 
            get { return mIsAutomaticXYCalibrationRunRunning; } 
            set { SetProperty(ref mIsAutomaticXYCalibrationRunRunning, value); } 
        }

        private bool mIsAutomaticZCalibrationRunRunning;
        public bool IsAutomaticZCalibrationRunRunning
        {
            get { return mIsAutomaticZCalibrationRunRunning; }
            set { SetProperty(ref mIsAutomaticZCalibrationRunRunning, value); }
        }

        private bool mIsLongRunRunning;
        public bool IsLongRunRunning
        {
            get { return mIsLongRunRunning; }
            set { SetProperty(ref mIsLongRunRunning, value); }
        }

        /// <summary>
        /// Starts the automatic XY calibration unless one is already active. Progress&lt;T&gt;
        /// captures the synchronization context of the thread that creates it. When this method
        /// runs on the UI thread, each report therefore reaches UpdateXYCalibrationProgressReport
        /// on the UI thread, where bound properties can be set. Cancellation, CalibrationException
        /// and CameraException are handled below; other exceptions leave the method after the
        /// finally block.
        /// </summary>
        private async Task StartXYCalibrationRun()
        {
            // Guard against a second concurrent XY run. The field is non-null only between the
            // assignment below and the finally block.
            if (mCalibrationXYRunCts != null)
            {
                return;
            }
            mCalibrationXYRunCts = new CancellationTokenSource();

            try
            {
                Progress<CalibrationProgress> calibrationProgress = new Progress<CalibrationProgress>(cpr => UpdateXYCalibrationProgressReport(cpr));

                IsAutomaticXYCalibrationRunRunning = true;
                // The token and the progress object are handed to StageCalibration. All row
                // updates come through that progress object, not from this method.
                await Calibration.StartAutomaticXYCalibration(mCalibrationXYRunCts.Token, calibrationProgress);
                // Reached only when the awaited calibration finished without throwing.
                MessageBox.Show("Finished applying new settings.", "Calibration done", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (OperationCanceledException)
            {
                // Only the symbol is reset. The caption, details and brush stay as the last report
                // left them; for a row at InProgress these are already the default caption, empty
                // details and black. Rows that had passed or failed keep their result.
                if (LightXYDetectionSymbolString == InProgressSymbol)
                {
                    LightXYDetectionSymbolString = NoStatusSymbol;
                }
                if (XYCalibrationSymbolString == InProgressSymbol)
                {
                    XYCalibrationSymbolString = NoStatusSymbol;
                }
            }
            catch (CalibrationException exc)
            {
                // Both error dialogs show the exception's own message. The rows keep whatever
                // state the last progress report gave them.
                MessageBox.Show(exc.Message, "Calibration Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (CameraException exc)
            {
                MessageBox.Show(exc.Message, "Camera Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clearing the field re-opens the start guard. After this line, a
                // CancelXYCalibrationRun call finds null and does nothing.
                mCalibrationXYRunCts = null;
                IsAutomaticXYCalibrationRunRunning = false;
            }
        }

        /// <summary>
        /// Z counterpart of StartXYCalibrationRun, with its own source, flag and progress handler.
        /// Each guard checks only its own source, so it does not stop the other kind of calibration
        /// run from starting.
        /// </summary>
        private async Task StartZCalibrationRun()
        {
            if (mCalibrationZRunCts != null)
            {
                return;
            }
            mCalibrationZRunCts = new CancellationTokenSource();

            try
            {
                Progress<CalibrationProgress> calibrationProgress = new Progress<CalibrationProgress>(cpr => UpdateZCalibrationProgressReport(cpr));

                IsAutomaticZCalibrationRunRunning = true;
                await Calibration.StartAutomaticZCalibration(mCalibrationZRunCts.Token, calibrationProgress);
                MessageBox.Show("Finished applying new settings.", "Calibration done", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (OperationCanceledException)
            {
                // Resets the Z light and Z calibration symbols that the cancelled run left at
                // InProgress. The other values in those rows stay as last reported.
                if (LightZDetectionSymbolString == InProgressSymbol)
                {
                    LightZDetectionSymbolString = NoStatusSymbol;
                }
                if (ZCalibrationSymbolString == InProgressSymbol)
                {
                    ZCalibrationSymbolString = NoStatusSymbol;
                }
            }
            catch (CalibrationException exc)
            {
                MessageBox.Show(exc.Message, "Calibration Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (CameraException exc)
            {
                MessageBox.Show(exc.Message, "Camera Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                mCalibrationZRunCts = null;
                IsAutomaticZCalibrationRunRunning = false;
            }
        }

        /// <summary>
        /// Runs a drift measurement on the M4 hardware for the number of minutes in the duration
        /// box, sending per-hole progress to UpdateDriftRunProgressReport. A new DriftRun is
        /// created on each start, so this method carries nothing over from one run to the next.
        /// </summary>
        private async Task StartLongRun()
        {
            if (mLongRunCts != null)
            {
                return;
            }
            mLongRunCts = new CancellationTokenSource();

            try
            {
                Progress<DriftRunProgress> driftRunProgress = new Progress<DriftRunProgress>(drpr => UpdateDriftRunProgressReport(drpr));

                // The running flag is raised before the duration is parsed. An invalid entry
                // therefore leaves the run shown as active while the modal error box is open,
                // until the finally block clears it.
                IsLongRunRunning = true;
                DriftRun run = new DriftRun();
                int duration;
                // Example: "240" parses to 240 and becomes a four-hour TimeSpan. An entry such as
                // "4h", an empty box or a number beyond int range fails TryParse, shows the error
                // and returns, and the finally block still clears the source and the flag.
                if (!int.TryParse(LongRunDurationString, out duration))
                {
                    MessageBox.Show("The duration must be a whole number of minutes.", "Drift Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The token lets CancelLongRun stop the run. If the run throws
                // OperationCanceledException, the catch below resets the hole rows.
                await run.Start(mInstrumentManager.Instrument.HardwareM4, TimeSpan.FromMinutes(duration), mLongRunCts.Token, driftRunProgress, false);
                MessageBox.Show("Drift run finished.", "Drift run done", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (OperationCanceledException)
            {
                // Each of the five hole rows still at InProgress goes back to NoStatusSymbol.
                // Their captions, details strings and brushes stay as last reported.
                if (CenterHoleSymbolString == InProgressSymbol)
                {
                    CenterHoleSymbolString = NoStatusSymbol;
                }
                if (TopLeftHoleSymbolString == InProgressSymbol)
                {
                    TopLeftHoleSymbolString = NoStatusSymbol;
                }
                if (BottomLeftHoleSymbolString == InProgressSymbol)
                {
                    BottomLeftHoleSymbolString = NoStatusSymbol;
                }
                if (BottomRightHoleSymbolString == InProgressSymbol)
                {
                    BottomRightHoleSymbolString = NoStatusSymbol;
                }
                if (TopRightHoleSymbolString == InProgressSymbol)
                {
                    TopRightHoleSymbolString = NoStatusSymbol;
                }
            }
            catch (DriftException exc)
            {
                // DriftException and CameraException are shown to the user and end the run. Any
                // other exception passes on after the finally block.
                MessageBox.Show(exc.Message, "Drift Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (CameraException exc)
            {
                MessageBox.Show(exc.Message, "Camera Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit path, including the early return after a bad duration, so the
                // next StartLongRun is not blocked by a leftover source.
                mLongRunCts = null;
                IsLongRunRunning = false;
            }
        }

        /// <summary>
        /// Signals the XY run's token if one is active and sets the base class's IsBusy to false.
        /// With no active run, the null-conditional call does nothing, but IsBusy is still set to
        /// false.
        /// </summary>
        private void CancelXYCalibrationRun()
        {
            mCalibrationXYRunCts?.Cancel();
            IsBusy = false;
        }

        /// <summary>
        /// Same as CancelXYCalibrationRun, but for the Z run's source.
        /// </summary>
        private void CancelZCalibrationRun()
        {
            mCalibrationZRunCts?.Cancel();
            IsBusy = false;
        }

        /// <summary>
        /// Signals the drift run's token if one is active. Unlike the two calibration cancels, it
        /// leaves IsBusy as it is.
        /// </summary>
        private void CancelLongRun()
        {
            mLongRunCts?.Cancel();
        }

        /// <summary>
        /// Splits one calibration report into its light-detection step and its XY step. The second
        /// call passes a step rather than a CalibrationProgress, so overload resolution picks the
        /// ProgressStep overload further down.
        /// </summary>
        private void UpdateXYCalibrationProgressReport(CalibrationProgress cpr)
        {
            UpdateXYLightDetectionProgressReport(cpr.LightDetectionStep);
            UpdateXYCalibrationProgressReport(cpr.XYCalibrationStep);
        }

        /// <summary>
        /// Z counterpart: it reads the light-detection step and the Z step. Each handler reads only
        /// the steps that belong to its own run.
        /// </summary>
        private void UpdateZCalibrationProgressReport(CalibrationProgress cpr)
        {
            UpdateZLightDetectionProgressReport(cpr.LightDetectionStep);
            UpdateZCalibrationProgressReport(cpr.ZCalibrationStep);
        }

        /// <summary>
        /// Maps HoleProgress entries to rows by fixed index: 0 centre, 1 top left, 2 bottom left, 3
        /// bottom right, 4 top right. The report must carry at least five entries, or indexing
        /// throws before the general message is updated.
        /// </summary>
        private void UpdateDriftRunProgressReport(DriftRunProgress drpr)
        {
            UpdateCenterHoleDriftProgressReport(drpr.HoleProgress[0]);
            UpdateTopLeftHoleDriftProgressReport(drpr.HoleProgress[1]);
            UpdateBottomLeftHoleDriftProgressReport(drpr.HoleProgress[2]);
            UpdateBottomRightHoleDriftProgressReport(drpr.HoleProgress[3]);
            UpdateTopRightHoleDriftProgressReport(drpr.HoleProgress[4]);
            DriftGeneralMessageString = drpr.generalMessage;
        }

        /// <summary>
        /// Turns one light-detection step into the XY light row. Passed and Failed read
        /// DetailValues as a double and format it with N1, which gives one decimal with group
        /// separators in the current culture. For example, 1234.56 shows as "Light level: 1,234.6
        /// per pixel" under an English culture. Any status not listed falls into the NoStatus
        /// branch.
        /// </summary>
        private void UpdateXYLightDetectionProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    LightXYDetectionSymbolString = InProgressSymbol;
                    LightXYDetectionStatusString = LightDetectionDefaultString;
                    LightXYDetectionDetailsString = "";
                    LigthXYDetectionStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    LightXYDetectionSymbolString = PassedSymbol;
                    LightXYDetectionStatusString = "Light detected.";
                    LightXYDetectionDetailsString = "Light level: " + string.Format("{0:N1}", (double)progressStep.DetailValues) +" per pixel";
                    LigthXYDetectionStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    LightXYDetectionSymbolString = FailedSymbol;
                    LightXYDetectionStatusString = "No light detected.";
                    LightXYDetectionDetailsString = "Light level: " + string.Format("{0:N1}", (double)progressStep.DetailValues) + " per pixel";
                    LigthXYDetectionStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    LightXYDetectionSymbolString = NoStatusSymbol;
                    LightXYDetectionStatusString = LightDetectionDefaultString;
                    LightXYDetectionDetailsString = "";
                    LigthXYDetectionStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Same mapping as the XY light row, but written to the Z light row. The Passed and Failed
        /// captions here have no trailing full stop.
        /// </summary>
        private void UpdateZLightDetectionProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    LightZDetectionSymbolString = InProgressSymbol;
                    LightZDetectionStatusString = LightDetectionDefaultString;
                    LightZDetectionDetailsString = "";
                    LigthZDetectionStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    LightZDetectionSymbolString = PassedSymbol;
                    LightZDetectionStatusString = "Light detected";
                    LightZDetectionDetailsString = "Light level: " + string.Format("{0:N1}", (double)progressStep.DetailValues) + " per pixel";
                    LigthZDetectionStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    LightZDetectionSymbolString = FailedSymbol;
                    LightZDetectionStatusString = "No light detected";
                    LightZDetectionDetailsString = "Light level: " + string.Format("{0:N1}", (double)progressStep.DetailValues) + " per pixel";
                    LigthZDetectionStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    LightZDetectionSymbolString = NoStatusSymbol;
                    LightZDetectionStatusString = LightDetectionDefaultString;
                    LightZDetectionDetailsString = "";
                    LigthZDetectionStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Z calibration row. On Passed, DetailValues is read as an int and shown as, for example,
        /// "Z: 12000". Failed leaves the details empty, whereas the light rows show the measured
        /// level on failure too.
        /// </summary>
        private void UpdateZCalibrationProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    ZCalibrationSymbolString = InProgressSymbol;
                    ZCalibrationStatusString = ZCalibrationDefaultString;
                    ZCalibrationDetailsString = "";
                    ZCalibrationStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    ZCalibrationSymbolString = PassedSymbol;
                    ZCalibrationStatusString = "Z calibration done";
                    ZCalibrationDetailsString = "Z: " + ((int)progressStep.DetailValues).ToString();
                    ZCalibrationStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    ZCalibrationSymbolString = FailedSymbol;
                    ZCalibrationStatusString = "Z calibration failed";
                    ZCalibrationDetailsString = "";
                    ZCalibrationStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    ZCalibrationSymbolString = NoStatusSymbol;
                    ZCalibrationStatusString = ZCalibrationDefaultString;
                    ZCalibrationDetailsString = "";
                    ZCalibrationStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// XY calibration row. On Passed, DetailValues is cast to ImageProcessing.IntPoint once per
        /// coordinate, giving for example "X: 150, Y: -20". Failed leaves the details empty.
        /// </summary>
        private void UpdateXYCalibrationProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    XYCalibrationSymbolString = InProgressSymbol;
                    XYCalibrationStatusString = XYCalibrationDefaultString;
                    XYCalibrationDetailsString = "";
                    XYCalibrationStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    XYCalibrationSymbolString = PassedSymbol;
                    XYCalibrationStatusString = "XY calibration done";
                    XYCalibrationDetailsString = "X: " + ((ImageProcessing.IntPoint)progressStep.DetailValues).x.ToString()
                        + ", Y: " + ((ImageProcessing.IntPoint)progressStep.DetailValues).y.ToString();
                    XYCalibrationStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    XYCalibrationSymbolString = FailedSymbol;
                    XYCalibrationStatusString = "XY calibration failed";
                    XYCalibrationDetailsString = "";
                    XYCalibrationStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    XYCalibrationSymbolString = NoStatusSymbol;
                    XYCalibrationStatusString = XYCalibrationDefaultString;
                    XYCalibrationDetailsString = "";
                    XYCalibrationStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Centre hole row. Every branch, NoStatus included, copies DetailValues into the details
        /// text as a string, so the drift run controls that text at every stage. Only Failed
        /// changes the caption, and the brush is black, dark green or dark red depending on status.
        /// </summary>
        private void UpdateCenterHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    CenterHoleSymbolString = InProgressSymbol;
                    CenterHoleStatusString = CenterHoleDriftDefaultString;
                    // Casting a null DetailValues to String yields null, which the bound text
                    // shows as empty.
                    CenterHoleDetailsString = (String)progressStep.DetailValues;
                    CenterHoleStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    CenterHoleSymbolString = PassedSymbol;
                    CenterHoleStatusString = CenterHoleDriftDefaultString;
                    CenterHoleDetailsString = (String)progressStep.DetailValues;
                    CenterHoleStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    CenterHoleSymbolString = FailedSymbol;
                    CenterHoleStatusString = "Center hole failed";
                    CenterHoleDetailsString = (String)progressStep.DetailValues;
                    CenterHoleStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    CenterHoleSymbolString = NoStatusSymbol;
                    CenterHoleStatusString = CenterHoleDriftDefaultString;
                    CenterHoleDetailsString = (String)progressStep.DetailValues;
                    CenterHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Top left hole row. It follows the same rules as the centre hole: details always come
        /// from DetailValues, and the caption changes only on Failed.
        /// </summary>
        private void UpdateTopLeftHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    TopLeftHoleSymbolString = InProgressSymbol;
                    TopLeftHoleStatusString = TopLeftHoleDriftDefaultString;
                    TopLeftHoleDetailsString = (String)progressStep.DetailValues;
                    TopLeftHoleStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    TopLeftHoleSymbolString = PassedSymbol;
                    TopLeftHoleStatusString = TopLeftHoleDriftDefaultString;
                    TopLeftHoleDetailsString = (String)progressStep.DetailValues;
                    TopLeftHoleStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    TopLeftHoleSymbolString = FailedSymbol;
                    TopLeftHoleStatusString = "Top left hole failed";
                    TopLeftHoleDetailsString = (String)progressStep.DetailValues;
                    TopLeftHoleStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    TopLeftHoleSymbolString = NoStatusSymbol;
                    TopLeftHoleStatusString = TopLeftHoleDriftDefaultString;
                    TopLeftHoleDetailsString = (String)progressStep.DetailValues;
                    TopLeftHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Bottom left hole row, fed from HoleProgress index 2, with the same rules as the other
        /// hole rows.
        /// </summary>
        private void UpdateBottomLeftHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    BottomLeftHoleSymbolString = InProgressSymbol;
                    BottomLeftHoleStatusString = BottomLeftHoleDriftDefaultString;
                    BottomLeftHoleDetailsString = (String)progressStep.DetailValues;
                    BottomLeftHoleStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    BottomLeftHoleSymbolString = PassedSymbol;
                    BottomLeftHoleStatusString = BottomLeftHoleDriftDefaultString;
                    BottomLeftHoleDetailsString = (String)progressStep.DetailValues;
                    BottomLeftHoleStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    BottomLeftHoleSymbolString = FailedSymbol;
                    BottomLeftHoleStatusString = "Bottom left hole failed";
                    BottomLeftHoleDetailsString = (String)progressStep.DetailValues;
                    BottomLeftHoleStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    BottomLeftHoleSymbolString = NoStatusSymbol;
                    BottomLeftHoleStatusString = BottomLeftHoleDriftDefaultString;
                    BottomLeftHoleDetailsString = (String)progressStep.DetailValues;
                    BottomLeftHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Bottom right hole row, fed from HoleProgress index 3, with the same rules as the other
        /// hole rows.
        /// </summary>
        private void UpdateBottomRightHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    BottomRightHoleSymbolString = InProgressSymbol;
                    BottomRightHoleStatusString = BottomRightHoleDriftDefaultString;
                    BottomRightHoleDetailsString = (String)progressStep.DetailValues;
                    BottomRightHoleStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    BottomRightHoleSymbolString = PassedSymbol;
                    BottomRightHoleStatusString = BottomRightHoleDriftDefaultString;
                    BottomRightHoleDetailsString = (String)progressStep.DetailValues;
                    BottomRightHoleStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    BottomRightHoleSymbolString = FailedSymbol;
                    BottomRightHoleStatusString = "Bottom right hole failed";
                    BottomRightHoleDetailsString = (String)progressStep.DetailValues;
                    BottomRightHoleStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    BottomRightHoleSymbolString = NoStatusSymbol;
                    BottomRightHoleStatusString = BottomRightHoleDriftDefaultString;
                    BottomRightHoleDetailsString = (String)progressStep.DetailValues;
                    BottomRightHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Top right hole row, fed from HoleProgress index 4, with the same rules as the other hole
        /// rows.
        /// </summary>
        private void UpdateTopRightHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    TopRightHoleSymbolString = InProgressSymbol;
                    TopRightHoleStatusString = TopRightHoleDriftDefaultString;
                    TopRightHoleDetailsString = (String)progressStep.DetailValues;
                    TopRightHoleStatusColor = Brushes.Black;
                    break;

                case StepStatus.Passed:
                    TopRightHoleSymbolString = PassedSymbol;
                    TopRightHoleStatusString = TopRightHoleDriftDefaultString;
                    TopRightHoleDetailsString = (String)progressStep.DetailValues;
                    TopRightHoleStatusColor = Brushes.DarkGreen;
                    break;

                case StepStatus.Failed:
                    TopRightHoleSymbolString = FailedSymbol;
                    TopRightHoleStatusString = "Top right hole failed";
                    TopRightHoleDetailsString = (String)progressStep.DetailValues;
                    TopRightHoleStatusColor = Brushes.DarkRed;
                    break;

                case StepStatus.NoStatus:
                default:
                    TopRightHoleSymbolString = NoStatusSymbol;
                    TopRightHoleStatusString = TopRightHoleDriftDefaultString;
                    TopRightHoleDetailsString = (String)progressStep.DetailValues;
                    TopRightHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Copies the stage's live X, Y or Z into the matching go-to field when StageCalibration
        /// reports that property changed; other property names are ignored. Names are compared
        /// through nameof, so renaming CurrentX, CurrentY or CurrentZ keeps these checks in step at
        /// compile time.
        /// </summary>
        private void HandleCalibrationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Calibration.CurrentX))
            {
                GoToPositionX = Calibration.CurrentX;
            }
            else if (e.PropertyName == nameof(Calibration.CurrentY))
            {
                GoToPositionY = Calibration.CurrentY;
            }
            else if (e.PropertyName == nameof(Calibration.CurrentZ))
            {
                GoToPositionZ = Calibration.CurrentZ;
            }
        }
        #endregion

        /// <summary>
        /// Detaches the handler before disposing the StageCalibration, so changes raised while it
        /// is being disposed no longer reach this view model.
        /// </summary>
        public void Dispose()
        {
            Calibration.PropertyChanged -= HandleCalibrationPropertyChanged;

            Calibration.Dispose();
        }
    }
}
