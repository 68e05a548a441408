/*
 * Searches for a laser current and temperature that give high, steady contrast readings, applies
 * them and saves them to the laser unit's EEPROM. PerformAutoLaserCalibrationAsync first takes
 * exclusive instrument access. PrepareForCalibration then fixes the ranges and allocates the
 * mAllSamples grid, PerformCalibrationSweep fills its cells through GetSample, and
 * CalculateBestCalibration picks the winning cell. AssessCalibrationNeededAsync works separately:
 * it samples contrast over time and recommends calibration when thresholds fail. The old path
 * hands the whole job to OldM4LaserCalibrator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4Laser;
using RENRIVAN.UIBase;
using RENRIVAN.HstudioNG.Utilities;


namespace RENRIVAN.Capture.Instrument.Laser
{
    public class M4LaserCalibrator : VMBase
    {
        /// <summary>
        /// Accumulates the contrast readings taken for one grid cell of current and base
        /// temperature.
        /// </summary>
        private class Sample
        {
            public float Current;
            public float Temp;
            public double SumContrast;
            public double MaxContrast;
            public double MinContrast;
            public int NumSamples;


            /// <summary>
            /// An empty sample reports an average of -1.
            /// </summary>
            public double AverageValue => NumSamples == 0 ? -1 : SumContrast / NumSamples;
            /// <summary>
            /// Spread is penalized: the score is the minimum minus three times the range. Example:
            /// min 40 and max 42 give 40 - 2*3 = 34. An empty sample scores 0.
            /// </summary>
            public double EvaluationValue => NumSamples == 0 ? 0 : MinContrast - (MaxContrast - MinContrast) * 3;

            public Sample(float current, float temp)
            {
                Current = current;
                Temp = temp;
                NumSamples = 0;
                SumContrast = 0;
            }

            public void AddSample(double contrastValue, double exposureTimeMs)
            {
                // The first reading sets both min and max, because their defaults of 0 would
                // otherwise distort the range.
                if(NumSamples == 0)
                {
                    MinContrast = MaxContrast = contrastValue;
                }
                else
                {
                    MinContrast = Math.Min(contrastValue, MinContrast);
                    MaxContrast = Math.Max(contrastValue, MaxContrast);
                }

                SumContrast += contrastValue;
                ++NumSamples;
            }
        }


        /// <summary>
        /// SetProperty raises change notification for bindings through VMBase.
        /// </summary>
        public M4LaserUnit Laser
        {
            get => mLaser;
            set => SetProperty(ref mLaser, value);
        }


        private M4LaserUnit mLaser;
        private IHoloMonitorM4 mInstrument;

        private float mStartCurrent;
        private float mEndCurrent;
        private float mCurrentStep;

        private float mStartTemp;
        private float mEndTemp;
        private float mTempStep;
        private float mTempAdjustment;

        private int mNumberOfContrastMeasurements;
        private Sample[,] mAllSamples;
        /// <summary>
        /// This holds the running maximum of per-cell averages during the sweep, starting at 30. A
        /// reading below mAcceptanceLevel times this value ends a cell's measurements early.
        /// </summary>
        private double mLargestAverageContrastValue = 30;
        private double mAcceptanceLevel = 0.85;
        /// <summary>
        /// When this is false, the sweep replaces the instrument's contrast with one computed from
        /// a raw camera image.
        /// </summary>
        private bool mUseNewContrast = false;

        public M4LaserCalibrator(M4LaserUnit laser, IHoloMonitorM4 instrument)
        {
            mLaser = laser;
            mInstrument = instrument;
        }
        

        /// <summary>
        /// Returns true if a calibration is recommended, or false if no calibration is needed.
        /// </summary>
        public async Task<bool> AssessCalibrationNeededAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Progress: 5 once access is granted, and the internal assessment is mapped up to 100.
            var progGen = new ProgressGenerator(progress);
            try
            {
                // try to gain exclusive access to machine
                using (var instrumentAccess = mInstrument.GetAccessObject())
                {
                    progGen.Report("Waiting for instrument access");
                    // This waits until exclusive access is granted; the using block disposes the
                    // access object on every exit path.
                    await instrumentAccess.RequestAccessAsync(cancel);

                    progGen.Report(5, "Assessing stability");
                    return await AssessCalibrationNeededInternalAsync(cancel, progGen.ObserveTo(100).NewTokenProgress());
                }
            }
            finally
            {
                // Runs on success, cancellation or error, so observers always see completion.
                progGen.Report(100);
            }
        }


        /// <summary>
        /// Runs an auto-calibration of the current and temperature of the laser. This sets both values to a best-found
        /// value, and saves those parameters to the EEPROM of the laser unit.
        /// </summary>
        public async Task<bool> PerformAutoLaserCalibrationAsync(CancellationToken cancel, IProgress<ProgressToken> progress, bool useNewContrast = false)
        {
            var progGen = new ProgressGenerator(progress);

            // These are captured before the sweep so that the catch block can restore them if
            // calibration fails.
            float startCurrent = mLaser.Laser.LaserCurrentMa;
            float startTemp = mLaser.Laser.TargetTemperature;
            // Obtained outside the try block so that the finally block disposes it whether or not
            // access was granted.
            var instrumentAccess = mInstrument.GetAccessObject();
            // Stored in a field because PerformCalibrationSweep reads it.
            mUseNewContrast = useNewContrast;


            try
            {
                // try to gain exclusive access to machine
                progGen.Report("Waiting for instrument access");
                await instrumentAccess.RequestAccessAsync(cancel);


                Console.WriteLine("M4LaserCalibrator: Starting calibration sweep.");


                // Prepare for sweep
                PrepareForCalibration();


                // Do the sweep. After this procedure is finished, the suggested optimal laser current and temperature
                // should be found in mAllSamples.
                progGen.Report("Scanning");
                await PerformCalibrationSweep(cancel, progGen.ObserveTo(100).NewTokenProgress());
                

                // If there are fewer than five currents, no window exists and the result is null.
                // The following line then throws, which routes to the catch block that restores
                // the start values.
                Sample bestSample = CalculateBestCalibration();
                Console.WriteLine($"M4LaserCalibrator: Best sample at {bestSample.Temp}°C, {bestSample.Current}mA. Contrast avg: {bestSample.AverageValue}");
                

                // set and apply laser values, and save it to the EPPROM of the unit
                progGen.Report("Calibration complete, adjusting to new settings");
                // The current is set before the temperature, in the same order as the sweep, so
                // the temperature settles at the chosen current.
                await mLaser.SetCurrentAsync(bestSample.Current, cancel);
                await mLaser.SetAndStabilizeTemperatureAsync(bestSample.Temp, cancel);


                progGen.Report(90, "Assessing stability");
                bool assessment = true;


                if (assessment)
                {
                    Console.WriteLine("M4LaserCalibrator: Calibration completed successfully, saving new settings.");
                }
                else
                {
                    Console.WriteLine("M4LaserCalibrator: Calibration completed poorly, saving new settings anyways.");
                }

                // Persists the currently applied current and temperature.
                mLaser.Laser.SaveParametersToEEPROM();
                
                return assessment;
            }
            catch
            {
                // Any exception, including cancellation, lands here. Failures while restoring are
                // swallowed so that the original exception is rethrown with its stack intact.
                Console.WriteLine("M4LaserCalibrator: Calibration aborted.");
                // if we don't keep it, restore previous values
                try
                {
                    mLaser.Laser.LaserCurrentMa = startCurrent;
                    mLaser.Laser.TargetTemperature = startTemp;
                }
                catch { }

                throw;
            }
            finally
            {
                instrumentAccess.Dispose();
                progGen.Report(100);
            }
        }


        /// <summary>
        /// Delegates the scan to OldM4LaserCalibrator and passes this calibrator to it. It returns
        /// true whenever the scan finishes without throwing, and restores the start values
        /// otherwise.
        /// </summary>
        public async Task<bool> PerformOldAutoLaserCalibrationAsync(CancellationToken cancel, IProgress<ProgressToken> progress, bool useNewContrast = false)
        {
            var progGen = new ProgressGenerator(progress);

            float startCurrent = mLaser.Laser.LaserCurrentMa;
            float startTemp = mLaser.Laser.TargetTemperature;
            var instrumentAccess = mInstrument.GetAccessObject();


            try
            {
                // try to gain exclusive access to machine
                progGen.Report("Waiting for instrument access");
                await instrumentAccess.RequestAccessAsync(cancel);


                Console.WriteLine("M4LaserCalibrator: Starting old calibration sweep.");
                OldM4LaserCalibrator calibrator = new OldM4LaserCalibrator();
                progGen.Report("Initializing laser calibration");
                calibrator.Initialize(this, cancel, progGen.ObserveTo(100).NewTokenProgress(), useNewContrast);
                progGen.Report("");
                await calibrator.RunScanAsync(cancel);

                return true;
            }
            catch
            {
                Console.WriteLine("M4LaserCalibrator: Old Calibration aborted.");
                // if we don't keep it, restore previous values
                try
                {
                    mLaser.Laser.LaserCurrentMa = startCurrent;
                    mLaser.Laser.TargetTemperature = startTemp;
                }
                catch { }

                throw;
            }
            finally
            {
                instrumentAccess.Dispose();
                progGen.Report(100);
            }
        }


        /// <summary>
        /// Each call triggers a fresh measurement, so GetContrast and GetExposure never share one
        /// reading.
        /// </summary>
        public async Task<double> GetContrast()
        {
            return (await Task.Run(() => mInstrument.GetCalibrator().ObtainContrastAndExposure())).Item1;
        }
        

        /// <summary>
        /// Item2 of the same call shape as GetContrast, from a separate measurement.
        /// </summary>
        public async Task<double> GetExposure()
        {
            return (await Task.Run(() => mInstrument.GetCalibrator().ObtainContrastAndExposure())).Item2;
        }


        /// <summary>
        /// Copies one camera snapshot into a managed array through an unmanaged buffer of
        /// RequiredBufferSizeBytes.
        /// </summary>
        public byte[] GetImage()//Only used in old contrast calculation at the moment.
        {
            int snapshotSize = mInstrument.GetCamera().RequiredBufferSizeBytes;
            IntPtr dest = Marshal.AllocHGlobal(snapshotSize);

            mInstrument.GetCamera().TakeSnapshot(dest, true);

            byte[] result = new byte[snapshotSize];
            Marshal.Copy(dest, result, 0, snapshotSize);
            Marshal.FreeHGlobal(dest);
            
            return result;
        }


        // Implementations

        private async Task<bool> AssessCalibrationNeededInternalAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var pg = new ProgressGenerator(progress);
            
            // Up to 120 readings 500 ms apart, which is about one minute, stopping early at any
            // reading below 35.
            int numSamples = 120;
            int sleepTimeMs = 500;
            
            var cList = await SampleContrastAsync(numSamples, TimeSpan.FromMilliseconds(sleepTimeMs), 35, cancel, pg.ObserveTo(100).NewTokenProgress());

            double minContrast = cList.Min();
            double avgContrast = cList.Average();
            double stdevContrast = Statistics.StdDev(cList);
            
            Console.WriteLine($"M4LaserCalibrator: Sampled pattern contrast: Min = {minContrast}, Avg = {avgContrast}, Std.dev = {stdevContrast}");
            pg.Report($"Pattern contrast: Min = {minContrast:0.0}, Avg = {avgContrast:0.0}, Std.dev = {stdevContrast:0.0}");
            
            // The non-short-circuit | evaluates all three checks. Calibration is recommended if
            // the minimum is below 35, the average is below 40, or the standard deviation exceeds
            // 1. Example: min 38, avg 42, std.dev 1.3 gives true. An early stop always yields
            // true, because the stopping reading is below 35.
            if(minContrast < 35 | avgContrast < 40 | stdevContrast > 1)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Samples contrast values for pre-set amounts of time.
        /// </summary>
        private async Task<List<double>> SampleContrastAsync(int numSamples, TimeSpan interval, double abortLimitLow, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // The returned list includes the reading that triggered an abort.
            var contrasts = new List<double>();
            var pg = new ProgressGenerator(progress);
            pg.PrepareTicks(numSamples, 100);
            
            for(int i = 0; i < numSamples; ++i)
            {
                cancel.ThrowIfCancellationRequested();
                contrasts.Add(await Task.Run(() => mInstrument.GetCalibrator().ObtainContrastAndExposure().Item1));
                pg.Report($"#{i+1}/{numSamples}: {contrasts[contrasts.Count - 1]:0.0}");

                // That reading gets no tick, so progress stops short of 100 on abort.
                if(contrasts[contrasts.Count - 1] < abortLimitLow)
                {
                    break;
                }

                pg.Tick(1);
                // No delay is added after the final reading.
                if(i + 1 < numSamples)
                {
                    await Task.Delay(interval, cancel);
                }
            }
            
            return contrasts;
        }


        private void PrepareForCalibration()
        {
            // Auto exposure is switched on so that the reported exposure time follows image
            // brightness. The sweep rejects readings whose exposure falls outside a set range.
            mLaser.Laser.IsLaserOn = true;
            mInstrument.GetHolographicChannel().Camera.AutoExposure = true;

            mEndCurrent = mLaser.Laser.LaserMaxCurrentMa;
            // The current range is 80% to 100% of the laser's maximum, in 0.2 mA steps.
            mStartCurrent = mEndCurrent * 0.8f;
            mCurrentStep = 0.2f;

            mEndTemp = 29;
            mStartTemp = 24;
            mTempStep = 0.5f;
            // Each 0.5 °C base temperature is also visited at plus and minus this offset, and
            // those readings are pooled into the same cell.
            mTempAdjustment = 0.03f;

            mNumberOfContrastMeasurements = 5;

            // calculate how many samples to take, and prepare the storage for them
            int numCurrentsSampled = (int)((mEndCurrent + 0.001f - mStartCurrent) / mCurrentStep) + 1;
            int numTemperaturesSampled = (int)((mEndTemp - mStartTemp) / mTempStep) + 1;
            // Indexed [current, temperature]. GetSample and CalculateBestCalibration rely on this
            // order.
            mAllSamples = new Sample[numCurrentsSampled, numTemperaturesSampled];
        }


        /// <summary>
        /// Runs the sweep of the laser by calibration values.
        /// </summary>
        private async Task PerformCalibrationSweep(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var pg = new ProgressGenerator(progress);
            // Ticks are counted as three sub-temperatures per base temperature column.
            pg.PrepareTicks(mAllSamples.GetLength(1) * 3, 100);

            for (float baseTemp = mStartTemp; baseTemp <= mEndTemp; baseTemp += mTempStep)
            {
                // The offsets are baseTemp - 0.03, baseTemp and baseTemp + 0.03. Each cell can
                // therefore gather up to 3 × 5 readings.
                for (float temp = baseTemp - mTempAdjustment; temp <= baseTemp + mTempAdjustment; temp += mTempAdjustment)
                {
                    pg.Report($"Adjusting temperature to {temp:0.00}°C");
                    // The current is reset to the start before each temperature change, as in the
                    // logger.
                    await mLaser.SetCurrentAsync(mStartCurrent, cancel);
                    await mLaser.SetAndStabilizeTemperatureAsync(temp, cancel);

                    for (float current = mStartCurrent; current <= mEndCurrent + 0.001f; current += mCurrentStep)
                    {
                        // The cell is keyed by baseTemp, not temp, so readings at the
                        // sub-temperatures accumulate together.
                        var sample = GetSample(baseTemp, current);

                        await mLaser.SetCurrentAsync(current, cancel);
                        
                        for (int measurementNo = 0; measurementNo < mNumberOfContrastMeasurements; measurementNo++)
                        {
                            cancel.ThrowIfCancellationRequested();

                            var contrastAndExposure = await Task.Run(() => mInstrument.GetCalibrator().ObtainContrastAndExposure());
                            if(!mUseNewContrast)
                            {
                                var image = GetImage();
                                
                                // Only the contrast is replaced, by a value computed from a
                                // 1024×1024 image; the exposure still comes from the instrument
                                // reading.
                                contrastAndExposure.Item1 = OldM4LaserCalibrator.CalculateContrastValue(image, 1024, 1024);
                            }


                            pg.Report($"Scanning at {temp:0.00}°C, {current:0.0} mA: Contrast {contrastAndExposure.Item1:0}, exposure {contrastAndExposure.Item2:0.0} ms");
                            Console.WriteLine($"M4LaserCalibrator: {temp,6:0.00}°C {current,5:0.0}mA : {contrastAndExposure.Item2,4:0.0}ms {contrastAndExposure.Item1,3:0}");
                            sample.AddSample(contrastAndExposure.Item1, contrastAndExposure.Item2);

                            // check if exposure is out of bounds and perform a step adjustment.
                            if (contrastAndExposure.Item2 < 2.9 | contrastAndExposure.Item2 > 8.1 )
                            {
                                // An exposure outside 2.9–8.1 ms zeroes the sum. The average
                                // becomes 0, min and max collapse to 0, and the score becomes 0.
                                // The remaining readings at this current are skipped.
                                sample.SumContrast = 0;
                                sample.MaxContrast = sample.MinContrast = sample.AverageValue;
                                break;
                            }

                            if (contrastAndExposure.Item1 < mLargestAverageContrastValue * mAcceptanceLevel)
                            {
                                // The sum is halved and min and max are set to the new average, so
                                // the score equals that average. Example: with the largest average
                                // at 50, the threshold is 42.5. Readings 45 and then 40 give a sum
                                // of 85, halved to 42.5 over 2 samples, which is an average of
                                // 21.25.
                                sample.SumContrast /= 2;
                                sample.MaxContrast = sample.MinContrast = sample.AverageValue;
                                break;
                            }
                        }

                        // This runs after every current, so the rejection threshold only rises as
                        // the sweep goes on, starting at 30 × 0.85 = 25.5.
                        mLargestAverageContrastValue = Math.Max(sample.AverageValue, mLargestAverageContrastValue);
                    }

                    pg.Tick(1);
                }
            }
        }
        

        /// <summary>
        /// Given that mAllSamples is initialized with sane values, the function calculates the argmax of the
        /// contrast (convoluted by taking the average of whole windows) over all samples. This is the best value that
        /// was tested in the procedure.
        /// </summary>
        private Sample CalculateBestCalibration()
        {
            // For each temperature column, a five-cell window slides along increasing current and
            // the window's scores are averaged. The centre cell of the best window overall is
            // kept. Strict > means the first of several equal windows wins.
            int numCurrentsSampled = mAllSamples.GetLength(0);
            int numTemperaturesSampled = mAllSamples.GetLength(1);
            double bestEvaluation = double.NegativeInfinity;
            Sample bestSample = null;

            // Evaluate best sample of each spot, find absolute best
            for (int temperatureIndex = 0; temperatureIndex < numTemperaturesSampled; temperatureIndex++)
            {
                Sample s_1 = null, s_2 = null, s_3 = null, s_4 = null, s_5 = null;
                
                // calculate convoluted evaluation values
                for (int currentIndex = 0; currentIndex < numCurrentsSampled; currentIndex++)
                {
                    s_5 = s_4;
                    s_4 = s_3;
                    s_3 = s_2;
                    s_2 = s_1;
                    s_1 = mAllSamples[currentIndex, temperatureIndex];
                    // The window is full only from the fifth cell on, so the two lowest and two
                    // highest currents can never be chosen.
                    if(s_5 != null)
                    {
                        double combinedEval = (s_1.EvaluationValue + s_2.EvaluationValue + s_3.EvaluationValue + s_4.EvaluationValue + s_5.EvaluationValue) / 5;
                        
                        if (combinedEval > bestEvaluation)
                        {
                            bestEvaluation = combinedEval;
                            bestSample = s_3;
                        }
                    }
                }
            }

            return bestSample;
        }


        private Sample GetSample(float temperature, float current)
        {
            // The current index is rounded to absorb drift from repeated float addition. Example:
            // current 80.6, start 80, step 0.2 gives 3. The temperature index truncates.
            int currentIdx = (int)Math.Round((current - mStartCurrent) / mCurrentStep);
            int tempIdx = (int)((temperature - mStartTemp) / mTempStep);

            var result = mAllSamples[currentIdx, tempIdx];
            if (result == null)
            {
                // Created on first visit, with the base temperature as Temp. The chosen sample
                // therefore carries a base temperature, not a sub-temperature.
                mAllSamples[currentIdx, tempIdx] = result = new Sample(current, temperature);
            }
            return result;
        }
    }
}
