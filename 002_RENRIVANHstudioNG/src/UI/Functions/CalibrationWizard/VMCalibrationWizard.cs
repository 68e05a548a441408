/*
 * Drives an instrument calibration from the UI and shows three diagnostic values checked against
 * the calibrator's limits. CalibrateAsync runs the calibrator with the chosen background option
 * and a fresh cancellation source, then reads the diagnostics; UpdateDiagnosticsAsync only reads
 * them. Both set IsRunning while they run, which disables the start commands and enables Cancel.
 * Status reports progress and outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.CalibrationWizard
{
    /// <summary>
    /// Calibrates an instrument with an empty holder: waits for good exposure and contrast,
    /// calibrates, optionally takes a new background image, and shows the diagnostic values.
    /// </summary>
    public class VMCalibrationWizard : VMView, IDisposable
    {
        private readonly IHoloMonitorM4 mInstrument;
        private readonly IUIServices mUIServices;
        private readonly M4Calibrator mCalibrator;
        /// <summary>
        /// Replaced at each calibration start; Cancel and Dispose signal the current one.
        /// </summary>
        private CancellationTokenSource mCancellation;
        private bool mIsRunning;
        /// <summary>
        /// By default a new background image is taken with the calibration.
        /// </summary>
        private bool mGrabBackground = true;
        private string mStatus = "Remove any vessel from the holder, then start the calibration.";

        public VMQualityValue ExposureTime { get; } = new VMQualityValue("Exposure time (ms)", M4Calibrator.ExposureTimeValueLimits);
        public VMQualityValue PatternContrast { get; } = new VMQualityValue("Pattern contrast", M4Calibrator.PatternContrastValueLimits);
        public VMQualityValue HologramNoise { get; } = new VMQualityValue("Hologram noise", M4Calibrator.HologramNoiseValueLimits);
        /// <summary>
        /// A new list on each read, holding the same three objects in this order.
        /// </summary>
        public List<VMQualityValue> Diagnostics => new List<VMQualityValue> { ExposureTime, PatternContrast, HologramNoise };

        public bool GrabBackground
        {
            get { return mGrabBackground; }
            set { SetProperty(ref mGrabBackground, value); }
        }

        public bool IsRunning
        {
            get { return mIsRunning; }
            private set { SetProperty(ref mIsRunning, value); }
        }

        public string Status
        {
            get { return mStatus; }
            private set { SetProperty(ref mStatus, value); }
        }

        public ICommand CalibrateCommand => new RelayCommand(async p => await CalibrateAsync(), p => !IsRunning);
        public ICommand UpdateDiagnosticsCommand => new RelayCommand(async p => await UpdateDiagnosticsAsync(), p => !IsRunning);
        public ICommand CancelCommand => new RelayCommand(p => mCancellation?.Cancel(), p => IsRunning);

        public VMCalibrationWizard(IHoloMonitorM4 instrument, IUIServices uiServices)
        {
            mInstrument = instrument;
            mUIServices = uiServices;
            // Uses the instrument's own calibrator when it offers one; otherwise builds one for
            // this instrument.
            mCalibrator = instrument.GetCalibrator() ?? new M4Calibrator(instrument);
            ViewTitle = "Calibration - " + instrument.ProductName + " " + instrument.SerialNumber;
        }

        public void Dispose()
        {
            mCancellation?.Cancel();
        }

        private async Task CalibrateAsync()
        {
            mCancellation = new CancellationTokenSource();
            IsRunning = true;
            try
            {
                Status = "Calibrating...";
                // A non-null string is the calibrator's problem report and becomes the status
                // after the diagnostics are shown.
                string error = await mCalibrator.CalibrateAsync(GrabBackground, mCancellation.Token);
                // Diagnostics are read even when an error string came back, so the values show the
                // state after the attempt.
                await ShowDiagnosticsAsync();
                Status = error ?? "Calibration completed.";
            }
            catch (OperationCanceledException)
            {
                // Cancellation only changes the status and shows no message box.
                Status = "Calibration cancelled.";
            }
            catch (Exception ex)
            {
                Status = "Calibration failed.";
                mUIServices.MessageBoxes.Show("Calibration", "The calibration failed.", ex.Message, MessageIcon.Error, this);
            }
            finally
            {
                // Cleared on every outcome, so the start commands become available again.
                IsRunning = false;
            }
        }

        private async Task UpdateDiagnosticsAsync()
        {
            // Blocks calibration while the diagnostics are read; finally clears it even if reading
            // fails.
            IsRunning = true;
            try
            {
                await ShowDiagnosticsAsync();
            }
            finally
            {
                IsRunning = false;
            }
        }

        private async Task ShowDiagnosticsAsync()
        {
            var values = await mCalibrator.CalculateDiagnosticsAsync();
            // Each value goes into its quality value, whose limits were set when the wizard was
            // built.
            ExposureTime.Value = values.ExposureTimeMs;
            PatternContrast.Value = values.PatternContrast;
            HologramNoise.Value = values.HologramNoise;
        }
    }
}
