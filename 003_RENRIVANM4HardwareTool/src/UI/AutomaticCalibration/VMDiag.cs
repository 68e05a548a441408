/*
 * Drives a diagnostics panel that starts and cancels three long instrument operations: an XY
 * calibration, a Z calibration and a timed drift "long run". It turns their progress reports into
 * bindable symbol, status, details and brush properties. Each operation follows the same path: a
 * command calls its Start method, which creates that operation's CancellationTokenSource, raises a
 * running flag on the shared VMInstrumentHelper, and awaits the run with a Progress<T> whose
 * callback passes each report to per-step Update methods. Each Update method switches on the
 * step's StepStatus and rewrites one row of properties. A cancel command signals the matching
 * token source, and the Start method's finally block clears the source and the flag so a later
 * start can proceed.
 */
using RENRIVAN.ImageProcessing;
using RENRIVAN.M4HardwareTool.Models;
using RENRIVAN.WPFElements;
using System;
using System.CodeDom;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;

namespace RENRIVAN.M4HardwareTool.UI.AutomaticCalibration
{
    /// <summary>
    /// Every public property below stores its value through the base class's SetProperty. The
    /// display properties form rows of Symbol, Status, Details and Color, and each Update method
    /// sets all four of its row in every branch.
    /// </summary>
    public class VMDiag : UIBase.VMBase
    {
        /// <summary>
        /// Converted to text in the constructor to prefill the editable duration, then parsed back
        /// with Int32.TryParse in StartLongRun, so the user can replace 240 with any whole number
        /// of minutes.
        /// </summary>
        private const int SugestedLongrunLength = 240; // in minutes = 4 h

        /// <summary>
        /// The cancel handlers compare these symbols by value. When a run is cancelled, a row whose
        /// symbol still equals InProgressSymbol is reset to NoStatusSymbol, while rows showing
        /// PassedSymbol or FailedSymbol keep their result.
        /// </summary>
        private const string NoStatusSymbol = " ";
        private const string InProgressSymbol = "→ ";
        private const string PassedSymbol = "✓ ";
        private const string FailedSymbol = "✘ ";
        //unicode: ✓✖→

        private const string LightDetectionDefaultString = "Light detection";
        /// <summary>
        /// These default strings, with LightDetectionDefaultString above, are the initial status
        /// text set in the constructor. The Update methods also restore them for InProgress and
        /// NoStatus, and the drift-hole rows keep them on a pass too, so editing one changes all of
        /// these uses.
        /// </summary>
        private const string CenterDetectionDefaultString = "Center detection";
        private const string ZCalibrationDefaultString = "Z-calibration";
        private const string XYCalibrationDefaultString = "XY-calibration";
        private const string CenterHoleDriftDefaultString = "Center hole";
        private const string TopLeftHoleDriftDefaultString = "Top left hole";
        private const string BottomLeftHoleDriftDefaultString = "Bottom left hole";
        private const string BottomRightHoleDriftDefaultString = "Bottom right hole";
        private const string TopRightHoleDriftDefaultString = "Top right hole";

        /// <summary>
        /// One token source per operation. A non-null value marks that operation as running, makes
        /// a second Start call return at once, and is the target of the matching Cancel method.
        /// Each is set back to null in its Start method's finally block.
        /// </summary>
        private CancellationTokenSource mCalibrationXYRunCts = null;
        private CancellationTokenSource mCalibrationZRunCts = null;
        private CancellationTokenSource mLongRunCts = null;

        /// <summary>
        /// Supplies the instrument handed to each run and the three running flags that the Start
        /// methods raise for the whole run and lower in their finally blocks.
        /// </summary>
        private VMInstrumentHelper mInstrumentHelper;

        /// <summary>
        /// Inputs for the XY calibration only. StartXYCalibrationRun copies them onto the
        /// CalibrationRun just before starting, so edits made while a run is in progress apply to
        /// the next run, not the current one.
        /// </summary>
        private int mXYCalibrationStartPosX;
        private int mXYCalibrationStartPosY;
        private int mXYCalibrationSearchSize;

        /// <summary>
        /// Row state for the XY run's light-detection step. The Z run has its own light-detection
        /// row further down, so one run's report does not overwrite the other's.
        /// </summary>
        private string mLightXYDetectionSymbolString;
        private string mLightXYDetectionStatusString;
        private string mLightXYDetectionDetailsString;
        private Brush mLigthXYDetectionStatusColor;

        private string mLightZDetectionSymbolString;
        private string mLightZDetectionStatusString;
        private string mLightZDetectionDetailsString;
        private Brush mLigthZDetectionStatusColor;

        private string mCenterDetectionSymbolString;
        private string mCenterDetectionStatusString;
        private string mCenterDetectionDetailsString;
        private Brush mCenterDetectionStatusColor;

        private string mZCalibrationSymbolString;
        private string mZCalibrationStatusString;
        private string mZCalibrationDetailsString;
        private Brush mZCalibrationStatusColor;

        private string mXYCalibrationSymbolString;
        private string mXYCalibrationStatusString;
        private string mXYCalibrationDetailsString;
        private Brush mXYCalibrationStatusColor;

        /// <summary>
        /// Backing text for the long-run length in minutes; it stays text until StartLongRun parses
        /// it.
        /// </summary>
        private string mLongRunDurationString;

        private string mCenterHoleSymbolString;
        private string mCenterHoleStatusString;
        private string mCenterHoleDetailsString;
        private Brush mCenterHoleStatusColor;

        private string mTopLeftHoleSymbolString;
        private string mTopLeftHoleStatusString;
        private string mTopLeftHoleDetailsString;
        private Brush mTopLeftHoleStatusColor;

        private string mBottomLeftHoleSymbolString;
        private string mBottomLeftHoleStatusString;
        private string mBottomLeftHoleDetailsString;
        private Brush mBottomLeftHoleStatusColor;

        private string mBottomRightHoleSymbolString;
        private string mBottomRightHoleStatusString;
        private string mBottomRightHoleDetailsString;
        private Brush mBottomRightHoleStatusColor;

        private string mTopRightHoleSymbolString;
        private string mTopRightHoleStatusString;
        private string mTopRightHoleDetailsString;
        private Brush mTopRightHoleStatusColor;

        /// <summary>
        /// Last general message from a drift report. Unlike the hole rows, nothing resets it on
        /// cancellation, so the last message stays visible.
        /// </summary>
        private string mDriftGeneralMessageString;

        public int XYCalibrationStartPosX
        {
            get => mXYCalibrationStartPosX;
            set => SetProperty(ref mXYCalibrationStartPosX, value);
        }

        public int XYCalibrationStartPosY
        {
            get => mXYCalibrationStartPosY;
            set => SetProperty(ref mXYCalibrationStartPosY, value);
        }

        public int XYCalibrationSearchSize
        {
            get => mXYCalibrationSearchSize;
            set => SetProperty(ref mXYCalibrationSearchSize, value);
        }

        public string LightXYDetectionSymbolString
        {
            get => mLightXYDetectionSymbolString;
            set => SetProperty(ref mLightXYDetectionSymbolString, value);
        }

        public string LightXYDetectionStatusString
        {
            get => mLightXYDetectionStatusString;
            set => SetProperty(ref mLightXYDetectionStatusString, value);
        }

        public string LightXYDetectionDetailsString
        {
            get => mLightXYDetectionDetailsString;
            set => SetProperty(ref mLightXYDetectionDetailsString, value);
        }

        public Brush LigthXYDetectionStatusColor
        {
            get => mLigthXYDetectionStatusColor;
            set => SetProperty(ref mLigthXYDetectionStatusColor, value);
        }

        public string LightZDetectionSymbolString
        {
            get => mLightZDetectionSymbolString;
            set => SetProperty(ref mLightZDetectionSymbolString, value);
        }

        public string LightZDetectionStatusString
        {
            get => mLightZDetectionStatusString;
            set => SetProperty(ref mLightZDetectionStatusString, value);
        }

        public string LightZDetectionDetailsString
        {
            get => mLightZDetectionDetailsString;
            set => SetProperty(ref mLightZDetectionDetailsString, value);
        }

        public Brush LigthZDetectionStatusColor
        {
            get => mLigthZDetectionStatusColor;
            set => SetProperty(ref mLigthZDetectionStatusColor, value);
        }

        public string CenterDetectionSymbolString
        {
            get => mCenterDetectionSymbolString;
            set => SetProperty(ref mCenterDetectionSymbolString, value);
        }

        public string CenterDetectionStatusString
        {
            get => mCenterDetectionStatusString;
            set => SetProperty(ref mCenterDetectionStatusString, value);
        }

        public string CenterDetectionDetailsString
        {
            get => mCenterDetectionDetailsString;
            set => SetProperty(ref mCenterDetectionDetailsString, value);
        }

        public Brush CenterDetectionStatusColor
        {
            get => mCenterDetectionStatusColor;
            set => SetProperty(ref mCenterDetectionStatusColor, value);
        }

        public string ZCalibrationSymbolString
        {
            get => mZCalibrationSymbolString;
            set => SetProperty(ref mZCalibrationSymbolString, value);
        }

        public string ZCalibrationStatusString
        {
            get => mZCalibrationStatusString;
            set => SetProperty(ref mZCalibrationStatusString, value);
        }

        public string ZCalibrationDetailsString
        {
            get => mZCalibrationDetailsString;
            set => SetProperty(ref mZCalibrationDetailsString, value);
        }

        public Brush ZCalibrationStatusColor
        {
            get => mZCalibrationStatusColor;
            set => SetProperty(ref mZCalibrationStatusColor, value);
        }

        public string XYCalibrationSymbolString
        {
            get => mXYCalibrationSymbolString;
            set => SetProperty(ref mXYCalibrationSymbolString, value);
        }

        public string XYCalibrationStatusString
        {
            get => mXYCalibrationStatusString;
            set => SetProperty(ref mXYCalibrationStatusString, value);
        }
        public string XYCalibrationDetailsString
        {
            get => mXYCalibrationDetailsString;
            set => SetProperty(ref mXYCalibrationDetailsString, value);
        }
        public Brush XYCalibrationStatusColor
        {
            get => mXYCalibrationStatusColor;
            set => SetProperty(ref mXYCalibrationStatusColor, value);
        }

        /// <summary>
        /// Kept as a string because it backs free-text entry. StartLongRun rejects anything
        /// Int32.TryParse refuses, such as "4.5" or "abc", with an error box before any run starts.
        /// </summary>
        public string LongRunDurationString
        {
            get => mLongRunDurationString;
            set => SetProperty(ref mLongRunDurationString, value);
        }

        public string CenterHoleSymbolString
        {
            get => mCenterHoleSymbolString;
            set => SetProperty(ref mCenterHoleSymbolString, value);
        }
        public string CenterHoleStatusString
        {
            get => mCenterHoleStatusString;
            set => SetProperty(ref mCenterHoleStatusString, value);
        }
        public string CenterHoleDetailsString
        {
            get => mCenterHoleDetailsString;
            set => SetProperty(ref mCenterHoleDetailsString, value);
        }
        public Brush CenterHoleStatusColor
        {
            get => mCenterHoleStatusColor;
            set => SetProperty(ref mCenterHoleStatusColor, value);
        }

        public string TopLeftHoleSymbolString
        {
            get => mTopLeftHoleSymbolString;
            set => SetProperty(ref mTopLeftHoleSymbolString, value);
        }
        public string TopLeftHoleStatusString
        {
            get => mTopLeftHoleStatusString;
            set => SetProperty(ref mTopLeftHoleStatusString, value);
        }
        public string TopLeftHoleDetailsString
        {
            get => mTopLeftHoleDetailsString;
            set => SetProperty(ref mTopLeftHoleDetailsString, value);
        }
        public Brush TopLeftHoleStatusColor
        {
            get => mTopLeftHoleStatusColor;
            set => SetProperty(ref mTopLeftHoleStatusColor, value);
        }

        public string BottomLeftHoleSymbolString
        {
            get => mBottomLeftHoleSymbolString;
            set => SetProperty(ref mBottomLeftHoleSymbolString, value);
        }
        public string BottomLeftHoleStatusString
        {
            get => mBottomLeftHoleStatusString;
            set => SetProperty(ref mBottomLeftHoleStatusString, value);
        }
        public string BottomLeftHoleDetailsString
        {
            get => mBottomLeftHoleDetailsString;
            set => SetProperty(ref mBottomLeftHoleDetailsString, value);
        }
        public Brush BottomLeftHoleStatusColor
        {
            get => mBottomLeftHoleStatusColor;
            set => SetProperty(ref mBottomLeftHoleStatusColor, value);
        }

        public string BottomRightHoleSymbolString
        {
            get => mBottomRightHoleSymbolString;
            set => SetProperty(ref mBottomRightHoleSymbolString, value);
        }
        public string BottomRightHoleStatusString
        {
            get => mBottomRightHoleStatusString;
            set => SetProperty(ref mBottomRightHoleStatusString, value);
        }
        public string BottomRightHoleDetailsString
        {
            get => mBottomRightHoleDetailsString;
            set => SetProperty(ref mBottomRightHoleDetailsString, value);
        }
        public Brush BottomRightHoleStatusColor
        {
            get => mBottomRightHoleStatusColor;
            set => SetProperty(ref mBottomRightHoleStatusColor, value);
        }

        public string TopRightHoleSymbolString
        {
            get => mTopRightHoleSymbolString;
            set => SetProperty(ref mTopRightHoleSymbolString, value);
        }
        public string TopRightHoleStatusString
        {
            get => mTopRightHoleStatusString;
            set => SetProperty(ref mTopRightHoleStatusString, value);
        }
        public string TopRightHoleDetailsString
        {
            get => mTopRightHoleDetailsString;
            set => SetProperty(ref mTopRightHoleDetailsString, value);
        }
        public Brush TopRightHoleStatusColor
        {
            get => mTopRightHoleStatusColor;
            set => SetProperty(ref mTopRightHoleStatusColor, value);
        }

        public string DriftGeneralMessageString
        {
            get => mDriftGeneralMessageString;
            set => SetProperty(ref mDriftGeneralMessageString, value);
        }
        /// <summary>
        /// Each read of these properties builds a new RelayCommand. The lambda awaits the Start
        /// method, and that method's early return on a non-null token source keeps a second click
        /// from starting a duplicate run.
        /// </summary>
        public ICommand StartXYCalibrationRunCommand => new RelayCommand(async p => await StartXYCalibrationRun());
        public ICommand StartZCalibrationRunCommand => new RelayCommand(async p => await StartZCalibrationRun());
        public ICommand StartLongRunCommand => new RelayCommand(async p => await StartLongRun());

        /// <summary>
        /// Evaluated from App.IsDeveloperMode on every read. It raises no change notification, so
        /// the view uses the value that holds when it binds.
        /// </summary>
        public System.Windows.Visibility DeveloperModeOnly => (App.IsDeveloperMode) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Cancelling only signals the token; the run stops when CalibrationRun or DriftRun
        /// observes it. If the run then throws OperationCanceledException, the Start method's
        /// handler blanks the rows still marked in progress.
        /// </summary>
        public ICommand CancelXYCalibrationRunCommand => new RelayCommand(p => CancelXYCalibrationRun());
        public ICommand CancelZCalibrationRunCommand => new RelayCommand(p => CancelZCalibrationRun());
        public ICommand CancelLongRunCommand => new RelayCommand(p => CancelLongRun());

        /// <summary>
        /// Assigns start values through the public properties, so each assignment goes through
        /// SetProperty. Only the Status and Color of each row are seeded; Symbol and Details stay
        /// null until the first progress report writes them.
        /// </summary>
        public VMDiag(VMInstrumentHelper instrumentHelper)
        {
            mInstrumentHelper = instrumentHelper;

            // Initialize parameters to start values
            XYCalibrationStartPosX = 4709162;
            XYCalibrationStartPosY = 2833281;
            // Prefilled XY start position and search size; the user can overwrite all three before
            // starting an XY run.
            XYCalibrationSearchSize = 40;

            // default statuses
            LightXYDetectionStatusString = LightDetectionDefaultString;
            // Black is the neutral brush. The Update methods switch to DarkGreen on a pass,
            // DarkRed on a failure, and back to Black in the other states.
            LigthXYDetectionStatusColor = Brushes.Black;
            LightZDetectionStatusString = LightDetectionDefaultString;
            LigthZDetectionStatusColor = Brushes.Black;

            CenterDetectionStatusString = CenterDetectionDefaultString;
            CenterDetectionStatusColor = Brushes.Black;

            ZCalibrationStatusString = ZCalibrationDefaultString;
            ZCalibrationStatusColor = Brushes.Black;

            XYCalibrationStatusString = XYCalibrationDefaultString;
            XYCalibrationStatusColor = Brushes.Black;

            // Long run
            LongRunDurationString = SugestedLongrunLength.ToString();

            // Drift status texts
            CenterHoleStatusString = CenterHoleDriftDefaultString;
            CenterHoleStatusColor = Brushes.Black;

            TopLeftHoleStatusString = TopLeftHoleDriftDefaultString;
            TopLeftHoleStatusColor = Brushes.Black;

            BottomLeftHoleStatusString = BottomLeftHoleDriftDefaultString;
            BottomLeftHoleStatusColor = Brushes.Black;

            BottomRightHoleStatusString = BottomRightHoleDriftDefaultString;
            BottomRightHoleStatusColor = Brushes.Black;

            TopRightHoleStatusString = TopRightHoleDriftDefaultString;
            TopRightHoleStatusColor = Brushes.Black;
        }

        /// <summary>
        /// Starts an XY calibration unless one is already running. The CalibrationRun receives the
        /// start position and search size from the bound inputs, and its progress drives the XY
        /// light-detection and XY-calibration rows. Success, calibration errors and camera errors
        /// each end in a message box. A cancellation ends without a box after blanking unfinished
        /// rows. The token source and running flag are cleared in finally whatever the outcome.
        /// </summary>
        private async Task StartXYCalibrationRun()
        {
            // The field is set before the first await, so a second call made while a run is being
            // awaited finds it non-null and returns without doing anything.
            if (mCalibrationXYRunCts != null)
                return;

            mCalibrationXYRunCts = new CancellationTokenSource();

            try
            {
                // Progress<T> captures the synchronization context that is current when it is
                // constructed. When this runs on the UI thread, reports are posted back there, so
                // the bound properties are set on the dispatcher thread.
                var prog = new Progress<CalibrationProgress>(cpr => UpdateXYCalibrationProgressReport(cpr));
                // while this run is running disable the startup sequence button
                mInstrumentHelper.IsAutomaticXYCalibrationRunRunning = true;

                // The search parameters are copied here, once, so the run does not see later edits
                // to the input fields.
                CalibrationRun calibrationRun = new CalibrationRun();
                calibrationRun.StartPosX = XYCalibrationStartPosX;
                calibrationRun.StartPosY = XYCalibrationStartPosY;
                calibrationRun.SearchAreaSize = XYCalibrationSearchSize;

                // The Z start passes these two flags the other way round (false, true). The report
                // handler used here reads only LightDetectionStep and XYCalibrationStep.
                await calibrationRun.Start(mInstrumentHelper.Instrument, true, false, mCalibrationXYRunCts.Token, prog);

                // The message box blocks until dismissed, and only then does finally clear the
                // token source and running flag, so the operation still counts as running while
                // the box is open.
                MessageBox.Show("Finished applying new settings.", "Calibration done", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException ex)
            {
                // Rows whose symbol still shows the arrow get a blank symbol. Their status text,
                // details and colour stay as the last report left them, and rows that already
                // passed or failed are untouched.
                if (LightXYDetectionSymbolString == InProgressSymbol)
                    LightXYDetectionSymbolString = NoStatusSymbol;
                if (XYCalibrationSymbolString == InProgressSymbol)
                    XYCalibrationSymbolString = NoStatusSymbol;
            }
            catch (CalibrationException ex)
            {
                // Calibration and camera failures are shown with the exception message. Any other
                // exception type is not caught here and leaves the method after finally has run.
                MessageBox.Show(ex.Message, "Calibration Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (CameraException ex)
            {
                MessageBox.Show(ex.Message, "Camera Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clearing the source re-arms the guard at the top, and lowering the flag releases
                // whatever the helper holds back while the XY run is active. This runs on success,
                // cancellation, handled errors and uncaught ones alike.
                mCalibrationXYRunCts = null;
                mInstrumentHelper.IsAutomaticXYCalibrationRunRunning = false;
            }
        }

        /// <summary>
        /// Same shape as StartXYCalibrationRun but for Z. It uses its own token source and running
        /// flag, so the guards here do not block an XY run and a Z run from each other. Its
        /// progress drives the Z light-detection and Z-calibration rows.
        /// </summary>
        private async Task StartZCalibrationRun()
        {
            if (mCalibrationZRunCts != null)
                return;

            mCalibrationZRunCts = new CancellationTokenSource();

            try
            {
                var prog = new Progress<CalibrationProgress>(cpr => UpdateZCalibrationProgressReport(cpr));
                // while this run is running disable the startup sequence button
                mInstrumentHelper.IsAutomaticZCalibrationRunRunning = true;

                // No start position or search size is set on this run; only the XY start copies
                // the bound inputs.
                CalibrationRun calibrationRun = new CalibrationRun();
                // Passes false, true where the XY start passes true, false.
                // UpdateZCalibrationProgressReport reads LightDetectionStep and ZCalibrationStep
                // from each report.
                await calibrationRun.Start(mInstrumentHelper.Instrument, false, true, mCalibrationZRunCts.Token, prog);


                MessageBox.Show("Finished applying new settings.", "Calibration done", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException ex)
            {
                if (LightZDetectionSymbolString == InProgressSymbol)
                    LightZDetectionSymbolString = NoStatusSymbol;
                if (ZCalibrationSymbolString == InProgressSymbol)
                    ZCalibrationSymbolString = NoStatusSymbol;
            }
            catch (CalibrationException ex)
            {
                MessageBox.Show(ex.Message, "Calibration Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (CameraException ex)
            {
                MessageBox.Show(ex.Message, "Camera Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                mCalibrationZRunCts = null;
                mInstrumentHelper.IsAutomaticZCalibrationRunRunning = false;
            }
        }

        /// <summary>
        /// Runs a drift run for the number of minutes typed into LongRunDurationString, using its
        /// own token source and the IsLongRunRunning flag. Progress drives the five hole rows and
        /// the general message. A cancellation blanks hole rows still in progress, and a
        /// DriftException or CameraException is shown in a message box.
        /// </summary>
        private async Task StartLongRun()
        {
            if (mLongRunCts != null)
                return;

            mLongRunCts = new CancellationTokenSource();

            try
            {
                // Progress object and DriftRun are built before the duration is parsed; if parsing
                // fails, both are simply dropped.
                var prog = new Progress<DriftRunProgress>(drpr => UpdateDriftRunProgressReport(drpr));
                // while this run is running disable the startup sequence button
                mInstrumentHelper.IsLongRunRunning = true;

                DriftRun driftRun = new DriftRun();

                int lengthInMinutes;
                // Parsing happens after IsLongRunRunning is raised, so an invalid entry raises and
                // lowers the flag within this one call. Example: "240" parses to 240 and becomes a
                // four-hour TimeSpan, while "2h" fails. Zero or negative whole numbers parse
                // successfully and are passed on unchanged.
                if (!Int32.TryParse(LongRunDurationString, out lengthInMinutes))
                {
                    MessageBox.Show("The run length must be a whole number of minutes.", "Drift Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning from inside try still runs the finally block, which nulls
                    // mLongRunCts and lowers IsLongRunRunning, so the user can correct the value
                    // and start again.
                    return;
                }
                // TimeSpan.FromMinutes turns the parsed count into the run length; for example, 90
                // becomes one hour thirty minutes.
                await driftRun.Start(mInstrumentHelper.Instrument, TimeSpan.FromMinutes(lengthInMinutes), mLongRunCts.Token, prog, false);


                MessageBox.Show("Drift run finished.", "Drift run done", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException ex)
            {
                //long drift run was canceled
                if (CenterHoleSymbolString == InProgressSymbol)
                    CenterHoleSymbolString = NoStatusSymbol;
                // Each of the five hole rows is checked on its own, so a hole that already passed
                // or failed keeps its mark while any hole still marked in progress is blanked.
                if (TopLeftHoleSymbolString == InProgressSymbol)
                    TopLeftHoleSymbolString = NoStatusSymbol;
                if (BottomLeftHoleSymbolString == InProgressSymbol)
                    BottomLeftHoleSymbolString = NoStatusSymbol;
                if (BottomRightHoleSymbolString == InProgressSymbol)
                    BottomRightHoleSymbolString = NoStatusSymbol;
                if (TopRightHoleSymbolString == InProgressSymbol)
                    TopRightHoleSymbolString = NoStatusSymbol;
            }
            catch (DriftException ex)
            {
                // Drift and camera failures are shown with the exception message; other exception
                // types pass through after finally.
                MessageBox.Show(ex.Message, "Drift Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (CameraException ex)
            {
                MessageBox.Show(ex.Message, "Camera Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // As in the calibration starts, this clears the guard and the running flag on
                // every exit path, including the early return for an unparsable duration.
                mLongRunCts = null;
                mInstrumentHelper.IsLongRunRunning = false;
            }
        }

        /// <summary>
        /// Does nothing when no XY run is active, because the field is null then. Calling Cancel on
        /// a source that is already cancelled has no further effect.
        /// </summary>
        private void CancelXYCalibrationRun()
        {
            mCalibrationXYRunCts?.Cancel();
        }

        private void CancelZCalibrationRun()
        {
            mCalibrationZRunCts?.Cancel();
        }

        private void CancelLongRun()
        {
            mLongRunCts?.Cancel();
        }

        /// <summary>
        /// Called for every XY progress report, rewriting both the light-detection row and the
        /// XY-calibration row from the same report. The inner call with a ProgressStep resolves to
        /// the overload further down that fills the XY-calibration row, not back to this method.
        /// </summary>
        private void UpdateXYCalibrationProgressReport(CalibrationProgress cpr)
        {
            UpdateXYLightDetectionProgressReport(cpr.LightDetectionStep);
            UpdateXYCalibrationProgressReport(cpr.XYCalibrationStep);
        }

        /// <summary>
        /// Z counterpart of the XY report handler. The second call, given a ProgressStep, resolves
        /// to the overload that fills the Z-calibration row.
        /// </summary>
        private void UpdateZCalibrationProgressReport(CalibrationProgress cpr)
        {
            UpdateZLightDetectionProgressReport(cpr.LightDetectionStep);
            UpdateZCalibrationProgressReport(cpr.ZCalibrationStep);
        }

        /// <summary>
        /// Requires HoleProgress to have at least five entries; with fewer, the indexing throws
        /// inside the progress callback. Every report rewrites all five hole rows and then the
        /// general message.
        /// </summary>
        private void UpdateDriftRunProgressReport(DriftRunProgress drpr)
        {
            // 5 ProgressSteps
            // [0] - center hole
            // [1] - top left
            // [2] - bottom left
            // [3] - bottom right
            // [4] - top right
            UpdateCenterHoleDriftProgressReport(drpr.HoleProgress[0]);
            UpdateTopLeftHoleDriftProgressReport(drpr.HoleProgress[1]);
            UpdateBottomLeftHoleDriftProgressReport(drpr.HoleProgress[2]);
            UpdateBottomRightHoleDriftProgressReport(drpr.HoleProgress[3]);
            UpdateTopRightHoleDriftProgressReport(drpr.HoleProgress[4]);

            // Copied as reported, replacing the previous message.
            DriftGeneralMessageString = drpr.generalMessage;
        }

        /// <summary>
        /// Maps one light-detection step onto the XY row. InProgress and NoStatus both show the
        /// default text with empty details and a black brush, differing only in symbol. Passed and
        /// Failed both show the measured level, so a failure still reports how much light was seen.
        /// Any StepStatus value not listed falls into the default branch.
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
                    LightXYDetectionStatusString = "Light detected";
                    // DetailValues is cast to double. N1 formats it with one decimal and the
                    // current culture's group separator, so 1234.56 shows as "Light level: 1,234.6
                    // per pixel" under an English culture.
                    LightXYDetectionDetailsString = "Light level: " + string.Format("{0:N1}", (double) progressStep.DetailValues) + " per pixel";
                    LigthXYDetectionStatusColor = Brushes.DarkGreen;
                    break;
                case StepStatus.Failed:
                    LightXYDetectionSymbolString = FailedSymbol;
                    LightXYDetectionStatusString = "No light detected";
                    LightXYDetectionDetailsString = "Light level: " + string.Format("{0:N1}", (double) progressStep.DetailValues) + " per pixel";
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
        /// Same mapping as the XY light-detection method, writing the Z run's light-detection row
        /// instead.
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
                    LightZDetectionDetailsString = "Light level: " + string.Format("{0:N1}", (double) progressStep.DetailValues) + " per pixel";
                    LigthZDetectionStatusColor = Brushes.DarkGreen;
                    break;
                case StepStatus.Failed:
                    LightZDetectionSymbolString = FailedSymbol;
                    LightZDetectionStatusString = "No light detected";
                    LightZDetectionDetailsString = "Light level: " + string.Format("{0:N1}", (double) progressStep.DetailValues) + " per pixel";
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
        /// Maps the Z-calibration step onto its row. Only Passed fills the details, with the
        /// resulting Z value; Failed clears them and shows red failure text.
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
                    // DetailValues is cast to int here, so a value of 1500 shows as "Z: 1500".
                    ZCalibrationDetailsString = "Z: " + ((int) progressStep.DetailValues).ToString();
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
        /// Maps the XY-calibration step onto its row. Only Passed fills the details, with the found
        /// position; every other state clears them.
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
                    // DetailValues is cast to IntPoint twice, once per coordinate. A point with x
                    // 120 and y -35 shows as "X: 120, Y: -35".
                    XYCalibrationDetailsString = "X: " + ((IntPoint) progressStep.DetailValues).x + ", Y: " + ((IntPoint) progressStep.DetailValues).y;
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
        /// Maps one hole's step onto the center-hole row, fed by HoleProgress[0]. Unlike the
        /// calibration rows, the details come from DetailValues in every state. Only Failed changes
        /// the status text, so a pass shows through the tick and green brush alone.
        /// </summary>
        private void UpdateCenterHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    CenterHoleSymbolString = InProgressSymbol;
                    CenterHoleStatusString = CenterHoleDriftDefaultString;
                    // DetailValues is cast to string in every state of a drift step. Null passes
                    // through, and any other type makes the cast throw inside the progress
                    // callback.
                    CenterHoleDetailsString = (string) progressStep.DetailValues;
                    CenterHoleStatusColor = Brushes.Black;
                    break;
                case StepStatus.Passed:
                    CenterHoleSymbolString = PassedSymbol;
                    CenterHoleStatusString = CenterHoleDriftDefaultString;
                    CenterHoleDetailsString = (string) progressStep.DetailValues;
                    CenterHoleStatusColor = Brushes.DarkGreen;
                    break;
                case StepStatus.Failed:
                    CenterHoleSymbolString = FailedSymbol;
                    CenterHoleStatusString = "Center hole failed";
                    CenterHoleDetailsString = (string) progressStep.DetailValues;
                    CenterHoleStatusColor = Brushes.DarkRed;
                    break;
                case StepStatus.NoStatus:
                default:
                    CenterHoleSymbolString = NoStatusSymbol;
                    CenterHoleStatusString = CenterHoleDriftDefaultString;
                    CenterHoleDetailsString = (string) progressStep.DetailValues;
                    CenterHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Same mapping as the center-hole method, applied to the top-left row that HoleProgress[1]
        /// feeds.
        /// </summary>
        private void UpdateTopLeftHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    TopLeftHoleSymbolString = InProgressSymbol;
                    TopLeftHoleStatusString = TopLeftHoleDriftDefaultString;
                    TopLeftHoleDetailsString = (string) progressStep.DetailValues;
                    TopLeftHoleStatusColor = Brushes.Black;
                    break;
                case StepStatus.Passed:
                    TopLeftHoleSymbolString = PassedSymbol;
                    TopLeftHoleStatusString = TopLeftHoleDriftDefaultString;
                    TopLeftHoleDetailsString = (string) progressStep.DetailValues;
                    TopLeftHoleStatusColor = Brushes.DarkGreen;
                    break;
                case StepStatus.Failed:
                    TopLeftHoleSymbolString = FailedSymbol;
                    TopLeftHoleStatusString = "Top left hole failed";
                    TopLeftHoleDetailsString = (string) progressStep.DetailValues;
                    TopLeftHoleStatusColor = Brushes.DarkRed;
                    break;
                case StepStatus.NoStatus:
                default:
                    TopLeftHoleSymbolString = NoStatusSymbol;
                    TopLeftHoleStatusString = TopLeftHoleDriftDefaultString;
                    TopLeftHoleDetailsString = (string) progressStep.DetailValues;
                    TopLeftHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Same mapping as the center-hole method, applied to the bottom-left row that
        /// HoleProgress[2] feeds.
        /// </summary>
        private void UpdateBottomLeftHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    BottomLeftHoleSymbolString = InProgressSymbol;
                    BottomLeftHoleStatusString = BottomLeftHoleDriftDefaultString;
                    BottomLeftHoleDetailsString = (string) progressStep.DetailValues;
                    BottomLeftHoleStatusColor = Brushes.Black;
                    break;
                case StepStatus.Passed:
                    BottomLeftHoleSymbolString = PassedSymbol;
                    BottomLeftHoleStatusString = BottomLeftHoleDriftDefaultString;
                    BottomLeftHoleDetailsString = (string) progressStep.DetailValues;
                    BottomLeftHoleStatusColor = Brushes.DarkGreen;
                    break;
                case StepStatus.Failed:
                    BottomLeftHoleSymbolString = FailedSymbol;
                    BottomLeftHoleStatusString = "Bottom left hole failed";
                    BottomLeftHoleDetailsString = (string) progressStep.DetailValues;
                    BottomLeftHoleStatusColor = Brushes.DarkRed;
                    break;
                case StepStatus.NoStatus:
                default:
                    BottomLeftHoleSymbolString = NoStatusSymbol;
                    BottomLeftHoleStatusString = BottomLeftHoleDriftDefaultString;
                    BottomLeftHoleDetailsString = (string) progressStep.DetailValues;
                    BottomLeftHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Same mapping as the center-hole method, applied to the bottom-right row that
        /// HoleProgress[3] feeds.
        /// </summary>
        private void UpdateBottomRightHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    BottomRightHoleSymbolString = InProgressSymbol;
                    BottomRightHoleStatusString = BottomRightHoleDriftDefaultString;
                    BottomRightHoleDetailsString = (string) progressStep.DetailValues;
                    BottomRightHoleStatusColor = Brushes.Black;
                    break;
                case StepStatus.Passed:
                    BottomRightHoleSymbolString = PassedSymbol;
                    BottomRightHoleStatusString = BottomRightHoleDriftDefaultString;
                    BottomRightHoleDetailsString = (string) progressStep.DetailValues;
                    BottomRightHoleStatusColor = Brushes.DarkGreen;
                    break;
                case StepStatus.Failed:
                    BottomRightHoleSymbolString = FailedSymbol;
                    BottomRightHoleStatusString = "Bottom right hole failed";
                    BottomRightHoleDetailsString = (string) progressStep.DetailValues;
                    BottomRightHoleStatusColor = Brushes.DarkRed;
                    break;
                case StepStatus.NoStatus:
                default:
                    BottomRightHoleSymbolString = NoStatusSymbol;
                    BottomRightHoleStatusString = BottomRightHoleDriftDefaultString;
                    BottomRightHoleDetailsString = (string) progressStep.DetailValues;
                    BottomRightHoleStatusColor = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Same mapping as the center-hole method, applied to the top-right row that
        /// HoleProgress[4] feeds, the last of the five rows each drift report rewrites.
        /// </summary>
        private void UpdateTopRightHoleDriftProgressReport(ProgressStep progressStep)
        {
            switch (progressStep.ProgressStatus)
            {
                case StepStatus.InProgress:
                    TopRightHoleSymbolString = InProgressSymbol;
                    TopRightHoleStatusString = TopRightHoleDriftDefaultString;
                    TopRightHoleDetailsString = (string) progressStep.DetailValues;
                    TopRightHoleStatusColor = Brushes.Black;
                    break;
                case StepStatus.Passed:
                    TopRightHoleSymbolString = PassedSymbol;
                    TopRightHoleStatusString = TopRightHoleDriftDefaultString;
                    TopRightHoleDetailsString = (string) progressStep.DetailValues;
                    TopRightHoleStatusColor = Brushes.DarkGreen;
                    break;
                case StepStatus.Failed:
                    TopRightHoleSymbolString = FailedSymbol;
                    TopRightHoleStatusString = "Top right hole failed";
                    TopRightHoleDetailsString = (string) progressStep.DetailValues;
                    TopRightHoleStatusColor = Brushes.DarkRed;
                    break;
                case StepStatus.NoStatus:
                default:
                    TopRightHoleSymbolString = NoStatusSymbol;
                    TopRightHoleStatusString = TopRightHoleDriftDefaultString;
                    TopRightHoleDetailsString = (string) progressStep.DetailValues;
                    TopRightHoleStatusColor = Brushes.Black;
                    break;
            }
        }
    }
}
