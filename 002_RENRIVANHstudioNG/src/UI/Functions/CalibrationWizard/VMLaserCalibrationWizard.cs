/*
 * Connects to a laser unit, checks whether a calibration is needed and runs the automatic laser
 * calibration. Every step goes through RunAsync, which creates a new cancellation source and sets
 * IsRunning. RunAsync also feeds progress reports into Progress and Status, and turns cancellation
 * or failure into a status text. Connecting must come first, because it creates the calibrator,
 * and IsConnected, which the assess and calibrate commands require, is true only once that
 * calibrator exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.Instrument.Laser;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.CalibrationWizard
{
    /// <summary>
    /// Connects to the instrument's laser unit, tells whether a laser calibration is needed and
    /// runs the automatic current and temperature calibration.
    /// </summary>
    public class VMLaserCalibrationWizard : VMView, IDisposable
    {
        private readonly IHoloMonitorM4 mInstrument;
        private readonly IUIServices mUIServices;
        /// <summary>
        /// Created with the wizard and disposed with it; the calibrator uses it once connected.
        /// </summary>
        private readonly M4LaserUnit mLaser = new M4LaserUnit();
        /// <summary>
        /// Null until ConnectAsync succeeds; IsConnected reports whether it is set.
        /// </summary>
        private M4LaserCalibrator mCalibrator;
        private CancellationTokenSource mCancellation;
        private bool mIsRunning;
        private int mProgress;
        private string mStatus = "Connect the laser unit.";

        public bool IsConnected => mCalibrator != null;

        public bool IsRunning
        {
            get { return mIsRunning; }
            private set { SetProperty(ref mIsRunning, value); }
        }

        public int Progress
        {
            get { return mProgress; }
            private set { SetProperty(ref mProgress, value); }
        }

        public string Status
        {
            get { return mStatus; }
            private set { SetProperty(ref mStatus, value); }
        }

        /// <summary>
        /// Connect is enabled only while idle and not connected; assess and calibrate only while
        /// idle and connected.
        /// </summary>
        public ICommand ConnectCommand => new RelayCommand(async p => await RunAsync(ConnectAsync), p => !IsRunning && !IsConnected);
        public ICommand AssessCommand => new RelayCommand(async p => await RunAsync(AssessAsync), p => !IsRunning && IsConnected);
        public ICommand CalibrateCommand => new RelayCommand(async p => await RunAsync(CalibrateAsync), p => !IsRunning && IsConnected);
        public ICommand CancelCommand => new RelayCommand(p => mCancellation?.Cancel(), p => IsRunning);

        public VMLaserCalibrationWizard(IHoloMonitorM4 instrument, IUIServices uiServices)
        {
            mInstrument = instrument;
            mUIServices = uiServices;
            ViewTitle = "Laser calibration - " + instrument.ProductName + " " + instrument.SerialNumber;
        }

        public void Dispose()
        {
            mCancellation?.Cancel();
            // Disposes the laser unit after any running step has been signalled to cancel.
            mLaser.Dispose();
        }

        private async Task RunAsync(Func<CancellationToken, IProgress<ProgressToken>, Task> action)
        {
            // A fresh source per step, so cancelling one step does not affect the next.
            mCancellation = new CancellationTokenSource();
            IsRunning = true;
            // Progress<T> posts reports to the context it was created on; Status is replaced only
            // when a report names an operation.
            var progress = new Progress<ProgressToken>(t => { Progress = t.Progress; if (t.Operation != null) Status = t.Operation; });
            try
            {
                await action(mCancellation.Token, progress);
            }
            catch (OperationCanceledException)
            {
                Status = "Cancelled.";
            }
            catch (Exception ex)
            {
                Status = "Failed.";
                mUIServices.MessageBoxes.Show("Laser calibration", "The laser calibration failed.", ex.Message, MessageIcon.Error, this);
            }
            finally
            {
                IsRunning = false;
            }
        }

        private async Task ConnectAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            Status = "Looking for the laser unit...";
            await mLaser.WaitForConnection(cancel);
            // Ensures a cancelled wait ends here with OperationCanceledException even if
            // WaitForConnection returned normally, before any calibrator is created.
            cancel.ThrowIfCancellationRequested();
            mCalibrator = new M4LaserCalibrator(mLaser, mInstrument);
            // IsConnected is computed, so its change is announced here for bindings.
            NotifyPropertyChanged(nameof(IsConnected));
            Status = "Laser unit connected.";
        }

        private async Task AssessAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Only the outcome text is set here; progress and cancellation go through the passed
            // reporter and token.
            bool needed = await mCalibrator.AssessCalibrationNeededAsync(cancel, progress);
            Status = needed ? "A laser calibration is recommended." : "No laser calibration is needed.";
        }

        private async Task CalibrateAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            bool success = await mCalibrator.PerformAutoLaserCalibrationAsync(cancel, progress);
            // False means the run ended without a good setting; exceptions go to RunAsync instead.
            Status = success ? "Laser calibration completed." : "The laser calibration found no good setting.";
        }
    }
}
