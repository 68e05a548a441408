/*
 * Calibrates the laser by stepping its current and target temperature over a grid and measuring
 * image contrast at each point. It then writes the best current and temperature to the laser's
 * EEPROM. Initialize must be called first; RunScanAsync then runs Scan on the thread pool, which
 * calls HandleState every 50 ms until the state reaches END. The state goes from START to WAITTEMP
 * to SCAN, returns to WAITTEMP at each row or pass change, and ends in WAITFINISH and then END
 * after Finish. Samples for each grid point collect in CurrentDataset, which FindBestConfiguration
 * searches with a sliding window.
 */
using RENRIVAN.HAL.M4;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


namespace RENRIVAN.HstudioNG.Models.Instrument.Laser
{
    public class OldM4LaserCalibrator : VMBase
    {
        #region Auto Scan variables
        /// <summary>
        /// Highest mean contrast recorded so far in the scan; a sample below this value times
        /// acceptanceLevel counts as POOR.
        /// </summary>
        private float maxContrastScan;
        private float maxContrast = 0;
        private float minContrast = 1000;
        /// <summary>
        /// Running sum and count of contrast samples for the current grid point, cleared by
        /// ResetContrastValues.
        /// </summary>
        private float contrastSum = 0;
        private int contrastSampleCount = 0;

        /// <summary>
        /// X is the column index, which steps the laser current; Y is the temperature row index, in
        /// 0.5 steps from startTemperature.
        /// </summary>
        private int X = 0;
        private int Y = 0;
        /// <summary>
        /// Samples per grid point; Start sets it to 5.
        /// </summary>
        private int requestedNoOfSampleCount = 1;
        private int rowScanCount = 0;
        /// <summary>
        /// Extra passes per row; Start sets it to 2, so each row is scanned three times.
        /// </summary>
        private int requestedNoOfRowScanCount = 0;
        private float currentStepSize = .2f;
        #endregion

        // Internal
        private M4LaserCalibrator mCalibrator;
        private byte[] mImageBuffer;
        /// <summary>
        /// Moment the temperature last came within tolerance; WAITTEMP and WAITFINISH reset it
        /// whenever the reading drifts out.
        /// </summary>
        private DateTime waitTempStart;
        private CancellationToken mScanCancel;
        private Task mScanTask;
        private IProgress<ProgressToken> mProgress;
        private ProgressGenerator mPg;
        private double mLastContrast;
        private double mLastExposure;
        /// <summary>
        /// When true, contrast comes from the calibrator; when false, it is computed here from a
        /// 1024 x 1024 image.
        /// </summary>
        private bool mUseNewContrast = false;

        #region Scanning members
        /// <summary>
        /// These are defaults; Initialize replaces the current range.
        /// </summary>
        private float startCurrent = 30, endCurrent = 38, startTemperature = 24, endTemperature = 29, acceptanceLevel = 0.85f;
        private AutoScanStates autoScanState;

        private List<DataSet> dataSets = new List<DataSet>();
        private DataSet currentDataset;
        private bool repeat = false;

        /// <summary>
        /// Current state of auto scanning
        /// </summary>
        public AutoScanStates AutoScanState
        {
            get
            {
                return autoScanState;
            }
            set
            {
                SetProperty(ref autoScanState, value);
            }
        }
        #endregion

        #region Framework
        public enum AutoScanStates { START, WAITTEMP, SCAN, WAITFINISH, END };
        /// <summary>
        /// Gets a list of datasets from scanning
        /// </summary>
        public List<DataSet> DataSets => dataSets;

        /// <summary>
        /// Gets the current data set
        /// </summary>
        public DataSet CurrentDataset => currentDataset;

        /// <summary>
        /// Start current for the scan
        /// </summary>
        public float StartCurrent
        {
            get
            {
                return startCurrent;
            }
            set
            {
                SetProperty(ref startCurrent, value);
            }
        }

        /// <summary>
        /// End current for the scan
        /// </summary>
        public float EndCurrent
        {
            get
            {
                return endCurrent;
            }
            set
            {
                SetProperty(ref endCurrent, value);
            }
        }

        /// <summary>
        /// Start temperature for the scan
        /// </summary>
        public float StartTemperature
        {
            get
            {
                return startTemperature;
            }
            set
            {
                SetProperty(ref startTemperature, value);
            }
        }

        /// <summary>
        /// End temperature for the scan
        /// </summary>
        public float EndTemperature
        {
            get
            {
                return endTemperature;
            }
            set
            {
                SetProperty(ref endTemperature, value);
            }
        }

        public bool Repeat
        {
            get { return repeat; }
            set { SetProperty(ref repeat, value); }
        }

        /// <summary>
        /// When scanning, should we accept more noise?
        /// </summary>
        public float AcceptanceLevel
        {
            get { return acceptanceLevel; }
            set
            {
                SetProperty(ref acceptanceLevel, value);
            }
        }

        #endregion

        #region Scan
        /// <summary>
        /// Must run before RunScanAsync. Sets the current range to the top fifth of the laser's
        /// maximum current, e.g. a 40 mA maximum gives 32 to 40 mA. The token stored here goes to
        /// the SetCurrentAsync calls, while the token passed to RunScanAsync stops the state loop.
        /// </summary>
        public void Initialize(M4LaserCalibrator calibrator, CancellationToken cancel, IProgress<ProgressToken> progress, bool useNewContrast = true)
        {
            this.mCalibrator = calibrator;
            mEventsContext = SynchronizationContext.Current;

            mImageBuffer = new byte[1024 * 1024];
            mProgress = progress;
            mScanCancel = cancel;
            mUseNewContrast = useNewContrast;

            Console.WriteLine("Laser temperature before calibrating: " + mCalibrator.Laser.Laser.LaserTemperature);
            Console.WriteLine("Laser target temperature before calibrating: " + mCalibrator.Laser.Laser.TargetTemperature);
            Console.WriteLine("Laser current before calibrating: " + mCalibrator.Laser.Laser.LaserCurrentMa);


            EndCurrent = (int)mCalibrator.Laser.Laser.LaserMaxCurrentMa;
            StartCurrent = (int)mCalibrator.Laser.Laser.LaserMaxCurrentMa - (int)(mCalibrator.Laser.Laser.LaserMaxCurrentMa / 5);
        }

        public async Task RunScanAsync(CancellationToken cancel)
        {
            // mScanTask is kept so StopScanAsync can wait on it.
            await (mScanTask = Task.Run(() => Scan(cancel)));
        }

        /// <summary>
        /// Cancels nothing: it waits for the running scan to end and swallows any exception,
        /// including cancellation.
        /// </summary>
        public async Task StopScanAsync()
        {
            if (mScanTask != null)
            {
                try
                {
                    await mScanTask;
                }
                catch { }
            }
        }

        public void Clear()
        {
            currentDataset = null;
        }

        /// <summary>
        /// Cancellation is checked once per 50 ms tick, before HandleState, so a step already
        /// running completes first.
        /// </summary>
        private async Task Scan(CancellationToken cancel)
        {
            float endPower = (float)mCalibrator.Laser.Laser.LaserCurrentMa;
            float endTemp = (float)mCalibrator.Laser.Laser.LaserTemperature;
            AutoScanState = AutoScanStates.START;
            while (AutoScanState != AutoScanStates.END)
            {
                cancel.ThrowIfCancellationRequested();
                await Task.Delay(50);
                await HandleState();
            }
        }

        private async Task HandleState()
        {
            switch (autoScanState)
            {
                case AutoScanStates.START:
                    await Start();
                    break;
                case AutoScanStates.SCAN:
                    mPg.Report("Scanning at current: " + mCalibrator.Laser.Laser.LaserCurrentMa.ToString("0.00") + ", temp:" + mCalibrator.Laser.Laser.TargetTemperature.ToString("0.00"));
                    // Example: 24 to 29 in 0.5 steps gives (5 / 0.5) + 1 = 11 rows; columns follow
                    // the same rule with currentStepSize.
                    int nRows = (int)(((endTemperature - startTemperature) / 0.5) + 1);
                    int nCols = (int)(((endCurrent - startCurrent) / currentStepSize) + 1);

                    // With the laser off, nothing is sampled; the point is retried on the next
                    // tick with cleared sums.
                    if (!mCalibrator.Laser.Laser.IsLaserOn)
                    {
                        ResetContrastValues();
                        return;
                    }

                    // Each tick takes at most one sample. A GOOD sample returns so the next tick
                    // can take another. A BAD or POOR sample, or reaching
                    // requestedNoOfSampleCount, falls through and records the point.
                    if (contrastSampleCount < requestedNoOfSampleCount)
                    {
                        contrastSampleCount++;
                        mLastExposure = await mCalibrator.GetExposure();
                        if (mUseNewContrast)
                        {
                            mLastContrast = await mCalibrator.GetContrast();
                        }
                        else
                        {
                            mImageBuffer = mCalibrator.GetImage();
                            mLastContrast = CalculateContrastValue(mImageBuffer, 1024, 1024);
                        }
                        contrastSum += (float)mLastContrast;

                        Console.WriteLine("Temp: " + mCalibrator.Laser.Laser.TargetTemperature.ToString("0.00") + ", Current: " + mCalibrator.Laser.Laser.LaserCurrentMa.ToString("0.00") + ", Exposure: " + mLastExposure.ToString("0.00") + ", Contrast: " + mLastContrast.ToString("0.00"));
                        // An exposure outside 2.9 to 8.1 zeroes the sum, so the point is recorded
                        // with a mean, min and max of 0.
                        if (mLastExposure > 8.1 || mLastExposure < 2.9)
                        {
                            Console.WriteLine("BAD");
                            contrastSum = 0;
                            minContrast = 0;
                            maxContrast = 0;

                        }
                        else if (mLastContrast < (maxContrastScan * acceptanceLevel))
                        {
                            Console.WriteLine("POOR");
                            // POOR halves the running sum and sets min and max to the resulting
                            // mean; e.g. a sum of 60 after 3 samples becomes 30 and is recorded as
                            // 10. With maxContrastScan 40 and acceptanceLevel 0.85, the POOR
                            // threshold is 34.
                            contrastSum /= 2;
                            minContrast = contrastSum / contrastSampleCount;
                            maxContrast = contrastSum / contrastSampleCount;
                        }
                        else
                        {
                            Console.WriteLine("GOOD!");
                            // The first sample of a point doesn't move min or max from their reset
                            // values of 1000 and 5.
                            if (contrastSampleCount > 1)
                            {
                                if (minContrast > mLastContrast)
                                {
                                    minContrast = (float)mLastContrast;
                                }
                                if (maxContrast < mLastContrast)
                                {
                                    maxContrast = (float)mLastContrast;
                                }
                            }
                            return;
                        }
                    }


                    // Mean over the samples actually taken, which can be fewer than requested.
                    float newContrastValue = contrastSum / contrastSampleCount;

                    // Raising the best mean also raises the POOR threshold for later points.
                    if (newContrastValue > maxContrastScan)
                        maxContrastScan = newContrastValue;


                    // Points are keyed by current and by the row's nominal temperature, without
                    // the per-pass 0.03 offset, so the three passes of a row merge into one
                    // Sample.
                    Sample contrastSample = currentDataset.Data.Find((c) => c.current == mCalibrator.Laser.Laser.LaserCurrentMa && c.temperature == (float)(startTemperature + Y * 0.5));

                    if (contrastSample == null)
                    {
                        contrastSample = new Sample();
                        currentDataset.AddSample(contrastSample);
                        contrastSample.min = minContrast;
                        contrastSample.max = maxContrast;
                        contrastSample.value = newContrastValue;
                        contrastSample.exposureTime = (float)mLastExposure;
                        contrastSample.current = mCalibrator.Laser.Laser.LaserCurrentMa;
                        contrastSample.temperature = (float)(startTemperature + Y * .5);
                        contrastSample.noSamples = 1;
                    }
                    else
                    {
                        // A repeat pass widens min and max, keeps the lowest mean and is counted
                        // in noSamples.
                        if (minContrast < contrastSample.min)
                            contrastSample.min = minContrast;
                        if (maxContrast > contrastSample.max)
                            contrastSample.max = maxContrast;
                        if (newContrastValue < contrastSample.value)
                            contrastSample.value = newContrastValue;
                        contrastSample.noSamples++;
                    }

                    mPg.Tick(1);

                    X++;
                    if (X < nCols)
                    {
                        // The current becomes startCurrent + X * currentStepSize, e.g. X = 3 with
                        // 30 mA and a 0.2 step gives 30.6 mA.
                        await mCalibrator.Laser.SetCurrentAsync(((X * currentStepSize) + startCurrent), mScanCancel);
                        ResetContrastValues();
                    }
                    else
                    {
                        X = 0;
                        // Row complete. rowScanCount values 1 and 2 repeat the same row with the
                        // target at row temperature + (rowScanCount - 1) * 0.03, so the three
                        // passes sit at -0.03, 0 and +0.03 around it.
                        rowScanCount++;

                        if (rowScanCount <= requestedNoOfRowScanCount)
                        {
                            mCalibrator.Laser.Laser.TargetTemperature = (float)((startTemperature + (Y * 0.5f)) + (((float)(rowScanCount) - requestedNoOfRowScanCount / 2f) * 0.03));
                            await mCalibrator.Laser.SetCurrentAsync(startCurrent, mScanCancel);

                            waitTempStart = DateTime.Now;
                            // Every row or pass change waits for the new temperature before
                            // sampling resumes; WAITTEMP also clears the sums.
                            AutoScanState = AutoScanStates.WAITTEMP;
                        }
                        else
                        {
                            // After the last pass, moves to the next row, starting again at -0.03;
                            // past the last row, Finish runs.
                            rowScanCount = 0;
                            Y++;
                            if (Y >= nRows)
                            {
                                Console.WriteLine("Finishing up");
                                mPg.Report("Finishing up");
                                await Finish();
                            }
                            else
                            {
                                mCalibrator.Laser.Laser.TargetTemperature = (float)((startTemperature + (Y * 0.5f)) + (((float)(rowScanCount) - requestedNoOfRowScanCount/2f) * 0.03));
                                await mCalibrator.Laser.SetCurrentAsync(startCurrent, mScanCancel);
                                waitTempStart = DateTime.Now;
                                AutoScanState = AutoScanStates.WAITTEMP;
                            }
                        }
                    }

                    break;
                case AutoScanStates.WAITTEMP:
                    mPg.Report("Waiting for temp:" + mCalibrator.Laser.Laser.TargetTemperature.ToString("0.00") + " (" + mCalibrator.Laser.Laser.LaserTemperature.ToString("0.00") + ")");
                    // The laser must stay within 0.04 of the target for more than 5 s, and any
                    // reading outside that range restarts the 5 s.
                    if (Math.Abs(mCalibrator.Laser.Laser.TargetTemperature - mCalibrator.Laser.Laser.LaserTemperature) < 0.04)
                    {
                        if ((DateTime.Now - waitTempStart).TotalSeconds > 5)
                        {
                            ResetContrastValues();
                            AutoScanState = AutoScanStates.SCAN;
                            mCalibrator.Laser.Laser.IsLaserOn = true;
                        }

                    }
                    else
                    {
                        waitTempStart = DateTime.Now;
                    }

                    break;
                case AutoScanStates.WAITFINISH:
                    Console.WriteLine("Waiting to finish up");
                    // Same settle rule as WAITTEMP, but the laser must also be on before the loop
                    // ends.
                    if (mCalibrator.Laser.Laser.IsLaserOn && Math.Abs(mCalibrator.Laser.Laser.TargetTemperature - mCalibrator.Laser.Laser.LaserTemperature) < 0.04)
                    {
                        if ((DateTime.Now - waitTempStart).TotalSeconds > 5)
                        {
                            AutoScanState = AutoScanStates.END;
                        }

                    }
                    else
                    {
                        waitTempStart = DateTime.Now;
                    }
                    break;
                case AutoScanStates.END:
                    break;
            }

        }

        /// <summary>
        /// Resets the grid position and scan parameters and starts a new DataSet, appended to
        /// DataSets so that earlier runs stay listed. The first target is StartTemperature - 0.03,
        /// the first of the three passes.
        /// </summary>
        private async Task Start()
        {
            mCalibrator.Laser.Laser.IsLaserOn = true;
            currentDataset = new DataSet();
            dataSets.Add(CurrentDataset);
            X = 0;
            Y = 0;

            maxContrastScan = 30;
            rowScanCount = 0;

            contrastSampleCount = 0;

            currentStepSize = .2f;
            requestedNoOfSampleCount = 5;
            requestedNoOfRowScanCount = 2;
            await mCalibrator.Laser.SetCurrentAsync(this.StartCurrent, mScanCancel);

            mCalibrator.Laser.Laser.TargetTemperature = (float)(StartTemperature + ((rowScanCount) - requestedNoOfRowScanCount / 2f) * 0.03);

            int nRows = (int)(((endTemperature - startTemperature) / 0.5) + 1);
            int nCols = (int)(((endCurrent - startCurrent) / currentStepSize) + 1);
            mPg = new ProgressGenerator(mProgress);
            // One tick per recorded point: rows times columns times three passes.
            mPg.PrepareTicks(nRows * nCols * (requestedNoOfRowScanCount + 1), 100);
            //Wait a while for the laser to get its stuff together

            waitTempStart = DateTime.Now;
            AutoScanState = AutoScanStates.WAITTEMP;
        }

        /// <summary>
        /// Applies the chosen current and target temperature, saves them with
        /// SaveParametersToEEPROM, then waits in WAITFINISH for the temperature to settle.
        /// </summary>
        private async Task Finish()
        {
            mCalibrator.Laser.Laser.IsLaserOn = true;
            Console.WriteLine("Finding best config...");
            FindBestConfiguration(out float current, out float Temperature);
            Console.WriteLine("Current: " + current.ToString("0.00"));
            Console.WriteLine("Temperature: " + Temperature.ToString("0.00"));
            mPg.Report("Best found config, current: " + current.ToString("0.00") + ", temp: " + Temperature.ToString("0.00"));
            await mCalibrator.Laser.SetCurrentAsync(current, mScanCancel);
            mCalibrator.Laser.Laser.TargetTemperature = (float)Temperature;
            mCalibrator.Laser.Laser.SaveParametersToEEPROM();
            Console.WriteLine("FINISHING!");
            waitTempStart = DateTime.Now;
            AutoScanState = AutoScanStates.WAITFINISH;
        }

        /// <summary>
        /// The data in one data set generated from the scanning.
        /// </summary>
        public class Sample
        {
            public float current;
            public float temperature;
            /// <summary>
            /// Lowest mean contrast over the passes for this point; min and max hold the sample
            /// extremes.
            /// </summary>
            public float value;
            public float max;
            public float min;
            public float exposureTime;
            /// <summary>
            /// Number of passes recorded at this point.
            /// </summary>
            public int noSamples;
        }

        /// <summary>
        /// Represents one repetition of scan.
        /// </summary>
        public class DataSet
        {
            public List<Sample> Data = new List<Sample>();

            public void AddSample(Sample sample)
            {
                Data.Add(sample);
            }

        }
        /// <summary>
        /// Clears the per-point sums before sampling a new point, or after the laser was found off.
        /// </summary>
        private void ResetContrastValues()
        {
            maxContrast = 5;
            minContrast = 1000;
            contrastSum = 0;
            contrastSampleCount = 0;
        }

        /// <summary>
        /// Evaluate the best configuration based on multiple criterias and return it.
        /// </summary>
        private void FindBestConfiguration(out float current, out  float temperature)
        {
            // These defaults are returned when there is no dataset or when no window scores above
            // -100.
            current = 45;
            temperature = 25;
            if (CurrentDataset != null)
            {
                float b = -100;
                Sample sample = null;
                Sample P = null, P1 = null, P2 = null, P3 = null, P4 = null;
                // Slides a window of five consecutive samples in list order, which is the order in
                // which points were first recorded. A window's score is the mean of min - 3 * (max
                // - min), so spread is penalised heavily; e.g. five samples each with min 20 and
                // max 21 score 17.
                foreach (var s in CurrentDataset.Data)
                {
                    P4 = P3;
                    P3 = P2;
                    P2 = P1;
                    P1 = P;
                    P = s;

                    float penalty = 0;

                    // The exposure penalty looks only at the newest sample in the window.
                    if (s.exposureTime < 3 || s.exposureTime > 8)
                    {
                        penalty = 2;
                    }

                    if (P3 != null && P4 != null)
                    {
                        float tl = (((P.min - (P.max - P.min) * 3)
                            + (P1.min - (P1.max - P1.min) * 3)
                            + (P2.min - (P2.max - P2.min) * 3)
                            + (P3.min - (P3.max - P3.min) * 3)
                            + (P4.min - (P4.max - P4.min) * 3)) / 5);

                        tl -= penalty;

                        // Found new best value. Save it so we know which configuration is the best.
                        if (tl > b)
                        {
                            b = tl;
                            // The middle sample of the best window is chosen.
                            sample = P2;
                        }
                    }
                }
                if (sample != null)
                {
                    temperature = sample.temperature;
                    current = sample.current;
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the RMS of each pixel minus its local 5 x 5 average over the central region:
        /// rows height/3 to 2·height/3 and columns width/4 to 3·width/4. A uniform image gives 0,
        /// and buffer must hold width * height bytes.
        /// </summary>
        public static float CalculateContrastValue(byte[] buffer, int width, int height)
        {
            float min = float.MaxValue;
            float max = float.MinValue;
            int size = width * height;
            float[] pixel = new float[size];
            float[] blur = new float[size];
            float samp = 0;
            float x;
            float y;
            int count;
            float f;
            float sum;

            for (int i = 0; i < size; i++)
            {
                byte b = buffer[i];
                pixel[i] = b;
                samp += b;
                if (min > b) min = b;
                if (max < b) max = b;
            }

            // Averaging writes only the central region, which is all that the loop below reads.
            Averaging(blur, pixel, width, height);

            sum = 0;
            count = 0;
            f = size;

            samp = 0;
            sum = 0;
            count = 0;

            for (y = height / 3; y < height * 2 / 3; y++)
                for (x = width / 4; x < width * 3 / 4; x++)
                {
                    float s = pixel[(int)x + ((int)y * width)] - blur[(int)x + ((int)y * width)];
                    sum += s * s;
                    count++;
                }

            return (float)Math.Sqrt(sum / count);
        }

        /// <summary>
        /// Box filter over the central region. It first sums five rows vertically per column into
        /// linesum, including two extra columns on each side, then sums five of those horizontally
        /// and divides by 25. The window covers rows y to y+4 and columns x-2 to x+2, so the image
        /// needs four rows below the central region.
        /// </summary>
        public static void Averaging(float[] dest, float[] source, int width, int height)
        {
            int x, y;
            float sum = 0;
            float[] linesum = new float[width + 4];
            int m = 0;
            int z = width;
            int m2 = 2 * width;
            int m3 = 3 * width;
            int m4 = 4 * width;

            for (y = height / 3; y < height * 2 / 3; y++)
            {
                for (x = width / 4 - 2; x < width * 3 / 4 + 2; x++)
                {
                    int p = x + y * width;

                    sum = source[p + m] + source[p + z] + source[p + m2] + source[p + m3] + source[p + m4];
                    linesum[x] = sum;
                }

                for (x = width / 4; x < width * 3 / 4; x++)
                {
                    int p = x + y * width;

                    sum = linesum[x - 2] + linesum[x - 1] + linesum[x] + linesum[x + 1] + linesum[x + 2];

                    dest[p] = sum / 25.0f;
                }
            }
        }
    }
}
