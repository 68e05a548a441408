/*
 * Runs a calibration pass on a holographic monitor and grades exposure time, pattern contrast and
 * hologram noise against fixed limit bands. CalibrateAsync turns on auto exposure and polls until
 * exposure, then contrast, reaches its good band or times out. It then calibrates the channel,
 * optionally grabs a background image and clears the calibration flag. A timeout does not stop
 * calibration; it only makes the method return a warning text instead of null. Contrast and noise
 * are measured afterwards only when a diagnostics log exists.
 */
using RENRIVAN.Common;
using RENRIVAN.Common.Log;
using RENRIVAN.HstudioNG.Models.Instrument.Imaging;
using RENRIVAN.Reconstruction;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.HstudioNG.Models.Instrument
{
    public class M4Calibrator
    {
        public struct DiagnosticValueLimits
        {
            public double Minimum;
            public double Maximum;
            public double BadLow;
            public double WarnLow;
            public double WarnHigh;
            public double BadHigh;

            public bool IsGood(double value)
            {
                // Good means neither warn nor bad, so a value inside a warn zone is not good even
                // though it is not bad.
                return !IsWarn(value) && !IsBad(value);
            }

            public bool IsWarn(double value)
            {
                // A side has a warn zone only when its bad bound lies strictly inside the range
                // and its warn bound strictly inside the bad bound. With the exposure limits, 1.2
                // is warn (1.0 ≤ 1.2 < 1.3) and 12 is warn (10 < 12 ≤ 15).
                return (BadLow > Minimum && WarnLow > BadLow && value >= BadLow && value < WarnLow)
                    || (BadHigh < Maximum && WarnHigh < BadHigh && value > WarnHigh && value <= BadHigh);
            }

            public bool IsBad(double value)
            {
                // A side is checked only when its bad bound lies strictly inside the range, so
                // BadLow equal to Minimum or BadHigh equal to Maximum turns that side off; with
                // the exposure limits 0.8 and 16 are bad.
                return (BadLow > Minimum && value < BadLow)
                    || (BadHigh < Maximum && value > BadHigh);
            }
        }

        /// <summary>
        /// Exposure in milliseconds: good from 1.3 to 10, warn just outside that, bad below 1.0 or
        /// above 15.
        /// </summary>
        public static DiagnosticValueLimits ExposureTimeValueLimits
        {
            get
            {
                return new DiagnosticValueLimits()
                {
                    Minimum = 0.0,
                    BadLow = 1.0,
                    WarnLow = 1.3,
                    WarnHigh = 10.0,
                    BadHigh = 15.0,
                    Maximum = 20.0
                };
            }
        }

        /// <summary>
        /// BadHigh equals Maximum, so only the low side applies: contrast below 25 is bad, 25 up to
        /// 35 is warn, and everything from 35 up is good.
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
        /// BadLow equals Minimum, so only the high side applies; WarnHigh is not below BadHigh, so
        /// there is no warn zone, and noise above 1.0 is bad while 1.0 and below is good.
        /// </summary>
        public static DiagnosticValueLimits HologramNoiseValueLimits
        {
            get
            {
                return new DiagnosticValueLimits()
                {
                    Minimum = 0.3, BadLow = 0.3, WarnLow = 0.3, WarnHigh = 1.4, BadHigh = 1.0, Maximum = 1.4
                };
            }
        }

        public struct DiagnosticValues
        {
            public double ExposureTimeMs;
            public double PatternContrast;
            public double HologramNoise;
        }

        private IHoloMonitorM4 mInstrument;
        private HolographicImagingChannel mChannel;

        public M4Calibrator(IHoloMonitorM4 instrument)
        {
            mInstrument = instrument;
            mChannel = instrument.GetHolographicChannel();
        }

        public async Task<string> CalibrateAsync(bool grabBackground, CancellationToken cancel)
        {
            string error = null;
            Console.WriteLine("M4Calibrator: Calibration of " + mInstrument.SerialNumber + " started at " + DateTime.Now);
            mChannel.Camera.AutoExposure = true;
            ILogWriter log = mInstrument.GetDiagnosticsLog();
            log?.Write("Calib " + DateTime.Now + ":  ");
            // wait for good exposure
            bool exposureOK = await WaitForExposureAsync(cancel);
            if (!exposureOK)
            {
                error = GetCalibrationErrorNonOptimal();
            }
            // Check if we have good contrast. This is also to let algorithms in camera setting adapt to sample experienced when flowcells are switched etc.
            bool contrastOK = await WaitForContrastAsync(cancel);
            if (!contrastOK)
            {
                // Same text as the exposure failure, so one or both timeouts give a single
                // message, and calibration still goes ahead.
                error = GetCalibrationErrorNonOptimal();
            }
            // Calibrate. This does not grab camera frames coming during calibration, which differs from ordinary camera frames in general. Much faster.
            mChannel.Calibrate();
            if (grabBackground)
            {
                mChannel.GrabBackgroundImage();
            }
            // The flag is cleared before the cancellation check, so a cancel arriving now still
            // leaves the instrument marked calibrated.
            mInstrument.NeedCalibrationFlag = false;
            cancel.ThrowIfCancellationRequested();
            // Write diagnostic values to info log
            string diagReport = string.Empty;
            if (log != null)
            {
                DiagnosticValues diagValues = await CalculateDiagnosticsAsync();
                // Gives text such as "5.0  42  0.85": exposure with one decimal, contrast as a
                // whole number, noise with two decimals.
                diagReport = diagValues.ExposureTimeMs.ToString("0.0") + "  " + diagValues.PatternContrast.ToString("#0") + "  " + diagValues.HologramNoise.ToString("#0.00");
                log?.WriteLine(diagReport);
            }
            Console.WriteLine("M4Calibrator: Calibration of " + mInstrument.SerialNumber + " completed at " + DateTime.Now + (!string.IsNullOrEmpty(diagReport) ? " (" + diagReport + ")" : ""));
            return error;
        }

        /// <summary>
        /// Contrast and noise come from one frame grabbed on a thread-pool thread; exposure is read
        /// afterwards.
        /// </summary>
        public async Task<DiagnosticValues> CalculateDiagnosticsAsync()
        {
            (double contrast, double noise) = await Task.Run(() => { return ObtainContrastAndNoise(); });
            return new DiagnosticValues()
            {
                ExposureTimeMs = mChannel.Camera.ExposureTimeMs,
                PatternContrast = contrast,
                HologramNoise = noise
            };
        }

        /// <summary>
        /// Grab camera frame and calculate pattern contast and exposure time.
        /// </summary>
        /// <returns></returns>
        public (double, double) ObtainContrastAndExposure()
        {
            HolographicImagingChannel ch = mInstrument.GetHolographicChannel();
            HolographicReconstructor recon = ch.GetReconstructor();
            using (ImageData image = ch.GetCameraImage(true))
            {
                double expTime = ch.Camera.ExposureTimeMs;
                double contr = recon.CalculateDiagnosticsContrast(image);
                return (contr, expTime);
            }
        }

        /// <summary>
        /// Polls every 200 ms and gives up after a little over 8 s; a cancel also aborts the delay,
        /// which then throws.
        /// </summary>
        private async Task<bool> WaitForExposureAsync(CancellationToken cancel)
        {
            DateTime start = DateTime.Now;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                if (ExposureTimeValueLimits.IsGood(mChannel.Camera.ExposureTimeMs))
                {
                    return true;
                }
                if ((DateTime.Now - start).TotalSeconds > 8.0)
                {
                    return false;
                }
                await Task.Delay(200, cancel);
            }
        }

        /// <summary>
        /// Same polling with a 2 s budget, but each round grabs and analyses a new frame off the
        /// calling thread.
        /// </summary>
        private async Task<bool> WaitForContrastAsync(CancellationToken cancel)
        {
            DateTime start = DateTime.Now;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                double contrast = await Task.Run(() => { return ObtainContrast(); });
                if (PatternContrastValueLimits.IsGood(contrast))
                {
                    return true;
                }
                if ((DateTime.Now - start).TotalSeconds > 2.0)
                {
                    return false;
                }
                await Task.Delay(200, cancel);
            }
        }


        /// <summary>
        /// Returns 0.0 when no frame is available, which counts as bad contrast and so keeps the
        /// contrast wait polling.
        /// </summary>
        private double ObtainContrast()
        {
            using (ImageData firstFrame = mChannel.GetCameraImage(false))
            {
                if (firstFrame != null)
                {
                    return mChannel.GetReconstructor().CalculateDiagnosticsContrast(firstFrame);
                }
            }
            return 0.0;
        }

        private (double, double) ObtainContrastAndNoise()
        {
            using (ImageData firstFrame = mChannel.GetCameraImage(false))
            {
                if (firstFrame != null)
                {
                    HolographicReconstructor recon = mChannel.GetReconstructor();
                    return (recon.CalculateDiagnosticsContrast(firstFrame),
                        recon.CalculateDiagnosticsNoise(firstFrame));
                }
            }
            return (0.0, 0.0);
        }

        private string GetCalibrationErrorNonOptimal()
        {
            return "Calibration could not be performed under optimal conditions. Please check the diagnostic values and recalibrate if needed.";
        }
    }
}
