/*
 * Calibrates an M4 instrument through its holographic imaging channel and grades diagnostic
 * readings against fixed limit bands. CalibrateAsync turns on auto exposure and polls until
 * exposure, then pattern contrast, fall in their good bands, each with a timeout. It then
 * calibrates the channel, optionally grabs a background image and clears the instrument's
 * calibration flag. A missed band never stops calibration; it only sets the returned warning text.
 * When the instrument has a diagnostics log, exposure, contrast and noise are measured and written
 * to it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Capture.Instrument
{
    /// <summary>
    /// Provides calibration for RENRIVAN M4 instruments.
    /// </summary>
    public class M4Calibrator
    {
        #region Diagnostic Values
        /// <summary>
        /// Each access builds a new struct. Exposure in ms: 0.5 is bad, 1.1 warns, 5 is good, 12
        /// warns, 16 is bad.
        /// </summary>
        public static DiagnosticValueLimits ExposureTimeValueLimits
        {
            get
            {
                return new DiagnosticValueLimits()
                {
                    Minimum = 0,
                    BadLow = 1,
                    WarnLow = 1.3,
                    WarnHigh = 10.0,
                    BadHigh = 15.0,
                    Maximum = 20.0
                };
            }
        }

        /// <summary>
        /// Only the low side is active here, because BadHigh equals Maximum. Below 25 is bad, 25 up
        /// to 35 warns, and 35 or more is good with no upper limit.
        /// </summary>
        public static DiagnosticValueLimits PatternContrastValueLimits
        {
            get
            {
                return new DiagnosticValueLimits()
                {
                    Minimum = 20.0,
                    BadLow = 25.0,
                    WarnLow = 35.0,
                    WarnHigh = 50.0,
                    BadHigh = 50.0,
                    Maximum = 50.0
                };
            }
        }

        /// <summary>
        /// The low side is off because BadLow equals Minimum. Warn is off because WarnHigh exceeds
        /// BadHigh. So noise up to 1.0 is good and anything above 1.0 is bad.
        /// </summary>
        public static DiagnosticValueLimits HologramNoiseValueLimits
        {
            get
            {
                return new DiagnosticValueLimits()
                {
                    Minimum = 0.3,
                    BadLow = 0.3,
                    WarnLow = 0.3,
                    WarnHigh = 1.4,
                    BadHigh = 1.0,
                    Maximum = 1.4
                };
            }
        }

        /// <summary>
        /// A side of the band is checked only when its bad limit lies strictly inside
        /// Minimum..Maximum. Setting BadLow equal to Minimum, or BadHigh equal to Maximum, disables
        /// that side.
        /// </summary>
        public struct DiagnosticValueLimits
        {
            public double Minimum;
            public double Maximum;
            public double BadLow;
            public double WarnLow;
            public double WarnHigh;
            public double BadHigh;

            /// <summary>
            /// A value is good when it is neither warn nor bad.
            /// </summary>
            public bool IsGood(double value)
            {
                return !IsWarn(value) && !IsBad(value);
            }

            public bool IsWarn(double value)
            {
                // The low warn range is [BadLow, WarnLow) and the high warn range is (WarnHigh,
                // BadHigh]. Each range needs its side enabled and the warn limit to lie inside the
                // bad limit.
                if ((BadLow > Minimum) && (WarnLow > BadLow) && (value >= BadLow) && (value < WarnLow))
                    return true;
                if ((BadHigh < Maximum) && (WarnHigh < BadHigh) && (value > WarnHigh) && (value <= BadHigh))
                    return true;
                return false;
            }

            public bool IsBad(double value)
            {
                // Bad means strictly below BadLow or strictly above BadHigh on an enabled side, so
                // a value equal to a bad limit is at most a warning.
                if ((BadLow > Minimum) && (value < BadLow))
                    return true;
                if ((BadHigh < Maximum) && (value > BadHigh))
                    return true;
                return false;
            }
        }

        public struct DiagnosticValues
        {
            public double ExposureTimeMs;
            public double PatternContrast;
            public double HologramNoise;
        }
        #endregion

        #region Private Variables

        private IHoloMonitorM4 mInstrument;
        private Feed.HolographicImagingChannel mChannel;
        #endregion

        public M4Calibrator(IHoloMonitorM4 instrument)
        {
            mInstrument = instrument;
            // The channel is fetched once here and reused by every method except
            // ObtainContrastAndExposure, which asks the instrument again.
            mChannel = instrument.GetHolographicChannel();
        }

        /// <summary>
        /// Calibrates the instrument by taking the background image. Note that hardware focus must already be calibrated.
        /// </summary>
        /// <param name="grabBackground">Flag to grab a background image.</param>
        /// <returns>A string error reason for try failure, otherwise null for success.</returns>
        public async Task<string> CalibrateAsync(bool grabBackground, CancellationToken cancel)
        {
            // The error stays null on success. A contrast failure sets the same text an exposure
            // failure would.
            string error = null;

            Console.WriteLine("M4Calibrator: Calibration of " + mInstrument.SerialNumber + " started at " + DateTime.Now);
            // WaitForExposureAsync polls the exposure chosen by auto exposure until it lands in
            // the good band.
            mChannel.Camera.AutoExposure = true;

            Common.Log.ILogWriter log = mInstrument.GetDiagnosticsLog();
            log?.Write("Calib " + DateTime.Now + ":  ");

            if (!await WaitForExposureAsync(cancel))
            {
                error = GetCalibrationErrorNonOptimal();
            }

            if (!await WaitForContrastAsync(cancel))
            {
                error = GetCalibrationErrorNonOptimal();
            }

            // The channel is calibrated even when either wait timed out.
            mChannel.Calibrate();

            if (grabBackground)
                mChannel.GrabBackgroundImage();

            mInstrument.NeedCalibrationFlag = false;

            // A cancellation seen here throws after calibration and the flag change have already
            // been applied.
            cancel.ThrowIfCancellationRequested();

            string diagReport = string.Empty;
            // Diagnostics are measured only when a log exists, so the console report is empty
            // otherwise.
            if (log != null)
            {
                DiagnosticValues vals = await CalculateDiagnosticsAsync();
                // An example line is "5.2  40  0.85": exposure with one decimal, contrast as a
                // whole number, noise with two decimals.
                diagReport = vals.ExposureTimeMs.ToString("0.0") + "  "
                          + vals.PatternContrast.ToString("#0") + "  "
                          + vals.HologramNoise.ToString("#0.00");
                log?.WriteLine(diagReport);
            }

            Console.WriteLine("M4Calibrator: Calibration of " + mInstrument.SerialNumber + " completed at " + DateTime.Now + (!string.IsNullOrEmpty(diagReport) ? " (" + diagReport + ")" : ""));
            return error;
        }

        public async Task<DiagnosticValues> CalculateDiagnosticsAsync()
        {
            // The image grab and reconstruction run on the thread pool.
            var contrastAndNoise = await Task.Run(() => ObtainContrastAndNoise());

            DiagnosticValues vals = new DiagnosticValues();
            vals.ExposureTimeMs = mChannel.Camera.ExposureTimeMs;
            vals.PatternContrast = contrastAndNoise.Item1;
            vals.HologramNoise = contrastAndNoise.Item2;
            return vals;
        }

        public (double contrast, double exposure) ObtainContrastAndExposure()
        {
            Feed.HolographicImagingChannel channel = mInstrument.GetHolographicChannel();
            global::RENRIVAN.Reconstruction.HolographicReconstructor reconstructor = channel.GetReconstructor();
            // Unlike the other readers, this one passes true to GetCameraImage and also returns
            // the current exposure time.
            using (Common.ImageData holoImage = channel.GetCameraImage(true))
            {
                double exposure = channel.Camera.ExposureTimeMs;
                return (reconstructor.CalculateDiagnosticsContrast(holoImage), exposure);
            }
        }

        private async Task<bool> WaitForExposureAsync(CancellationToken cancel)
        {
            // Polls every 200 ms and returns false once more than 8 s have passed. Cancellation
            // throws instead of returning.
            DateTime start = DateTime.Now;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();

                if (ExposureTimeValueLimits.IsGood(mChannel.Camera.ExposureTimeMs))
                    return true;

                if ((DateTime.Now - start).TotalSeconds > 8.0)
                    return false;

                await Task.Delay(200, cancel);
            }
        }

        private async Task<bool> WaitForContrastAsync(CancellationToken cancel)
        {
            DateTime start = DateTime.Now;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();

                // The contrast is computed on the thread pool. This wait gives up after more than
                // 2 s.
                double contrast = await Task.Run(() => ObtainContrast());
                if (PatternContrastValueLimits.IsGood(contrast))
                    return true;

                if ((DateTime.Now - start).TotalSeconds > 2.0)
                    return false;

                await Task.Delay(200, cancel);
            }
        }

        private double ObtainContrast()
        {
            using (Common.ImageData holoImage = mChannel.GetCameraImage(false))
            {
                // With no image the result is 0.0, which is bad under the contrast limits, so the
                // wait keeps polling.
                if (holoImage != null)
                    return mChannel.GetReconstructor().CalculateDiagnosticsContrast(holoImage);
            }
            return 0.0;
        }

        private (double contrast, double noise) ObtainContrastAndNoise()
        {
            using (Common.ImageData holoImage = mChannel.GetCameraImage(false))
            {
                if (holoImage != null)
                {
                    var reconstructor = mChannel.GetReconstructor();
                    return (reconstructor.CalculateDiagnosticsContrast(holoImage), reconstructor.CalculateDiagnosticsNoise(holoImage));
                }
            }
            // With no image both readings are 0.0.
            return (0.0, 0.0);
        }

        private string GetCalibrationErrorNonOptimal()
        {
            // Both wait failures return this same text, so the caller cannot tell which one
            // failed.
            return "Calibration could not be performed under optimal conditions. Please check the diagnostic values and recalibrate if needed.";
        }
    }
}
