/*
 * Calibrates a laser by scanning a grid of drive currents and target temperatures and measuring
 * image contrast at each point, then applies and saves the setting whose neighbourhood scored
 * best. Initialize must be called first to set the calibrator, progress sink, cancellation token,
 * contrast mode and current range. RunScanAsync runs a polling loop that advances a state machine
 * every 50 ms. START configures the scan, WAITTEMP waits for a stable temperature, and SCAN
 * samples contrast and steps through the grid. After the last row the best setting is applied, and
 * WAITFINISH waits for it to settle before END.
 */
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Capture.Instrument.Laser
{
    public class OldM4LaserCalibrator : VMBase
    {
        /// <summary>
        /// END is the only state that stops the polling loop in Scan.
        /// </summary>
        public enum AutoScanStates
        {
            START,
            WAITTEMP,
            SCAN,
            WAITFINISH,
            END
        }

        /// <summary>
        /// One grid point: value holds the lowest averaged contrast seen across passes, min and max
        /// hold the extremes, and noSamples counts how many passes reached it.
        /// </summary>
        public class Sample
        {
            public float current;
            public float temperature;
            public float value;
            public float max;
            public float min;
            public float exposureTime;
            public int noSamples = 0;
        }

        /// <summary>
        /// Samples are stored in the order their points are first reached, and
        /// FindBestConfiguration scans them in that order.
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
        /// Highest averaged contrast seen in this scan; Start seeds it with 30, and AcceptanceLevel
        /// times it is the POOR threshold.
        /// </summary>
        private float maxContrastScan;
        private float maxContrast;
        private float contrastSum;
        private int contrastSampleCount;
        /// <summary>
        /// X is the current column and Y the temperature row, each row 0.5 above the previous one.
        /// </summary>
        private int X;
        private int Y;
        /// <summary>
        /// Counts repeat passes over the same row; each row is run requestedNoOfRowScanCount + 1
        /// times at slightly shifted temperatures.
        /// </summary>
        private int rowScanCount;
        private int requestedNoOfRowScanCount;
        private int requestedNoOfSampleCount = 1;
        private float currentStepSize = 0.2f;
        private M4LaserCalibrator mCalibrator;

        private byte[] mImageBuffer;

        private AutoScanStates autoScanState;

        private List<DataSet> dataSets = new List<DataSet>();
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

        public List<DataSet> DataSets
        {
            get
            {
                return dataSets;
            }
        }

        private DateTime waitTempStart;

        /// <summary>
        /// Current range defaults, replaced by Initialize from the laser's maximum current.
        /// </summary>
        private float startCurrent = 30f; //mA
        private float endCurrent = 38f; //mA

        private float startTemperature = 24; //C
        private float endTemperature = 29; //C

        public DataSet CurrentDataset
        {
            get
            {
                return currentDataset;
            }
        }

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

        private CancellationToken mScanCancel;
        private Task mScanTask;
        private IProgress<ProgressToken> mProgress;

        private ProgressGenerator mPg;

        private double mLastContrast;
        private double mLastExposure;

        private bool mUseNewContrast;

        /// <summary>
        /// Sets the current range from the laser's maximum current: EndCurrent is its integer part,
        /// and StartCurrent is that minus the integer part of a fifth. Example: 37.9 mA gives 37
        /// and 37 − 7 = 30. The token stored here governs the current-setting calls during the
        /// scan.
        /// </summary>
        public void Initialize(M4LaserCalibrator calibrator, CancellationToken cancel, IProgress<ProgressToken> progress, bool useNewContrast = true)
        {
            mCalibrator = calibrator;

            mEventsContext = SynchronizationContext.Current;

            mImageBuffer = new byte[1024 * 1024];

            this.mProgress = progress;
            this.mScanCancel = cancel;

            this.mUseNewContrast = useNewContrast;

            Console.WriteLine("Laser temperature before calibrating: " + mCalibrator.Laser.Laser.LaserTemperature);
            Console.WriteLine("Laser target temperature before calibrating: " + mCalibrator.Laser.Laser.TargetTemperature);
            Console.WriteLine("Laser current before calibrating: " + mCalibrator.Laser.Laser.LaserCurrentMa);

            EndCurrent = (int)mCalibrator.Laser.Laser.LaserMaxCurrentMa;
            StartCurrent = (int)mCalibrator.Laser.Laser.LaserMaxCurrentMa - (int)(mCalibrator.Laser.Laser.LaserMaxCurrentMa / 5f);
        }

        /// <summary>
        /// The token passed here is checked once per polling step, while laser current changes use
        /// the token from Initialize.
        /// </summary>
        public async Task RunScanAsync(CancellationToken cancel)
        {
            await (mScanTask = Task.Run(() => Scan(cancel)));
        }

        /// <summary>
        /// Does not cancel the scan itself; it waits for the running task and discards any
        /// exception, cancellation included.
        /// </summary>
        public async Task StopScanAsync()
        {
            if (mScanTask != null)
            {
                try
                {
                    await mScanTask;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only drops the current dataset reference; the dataset stays in DataSets.
        /// </summary>
        public void Clear()
        {
            currentDataset = null;
        }

        float minContrast = 1000;
        private DataSet currentDataset;

        /// <summary>
        /// Each iteration checks cancellation, waits 50 ms and performs one state step, so a
        /// temperature wait is measured across many polls.
        /// </summary>
        private async Task Scan(CancellationToken cancel)
        {
            float current = mCalibrator.Laser.Laser.LaserCurrentMa;
            float temp = mCalibrator.Laser.Laser.LaserTemperature;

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
                    {
                        mPg.Report("Scanning at current: " + mCalibrator.Laser.Laser.LaserCurrentMa.ToString("0.00") + ", temp: " + mCalibrator.Laser.Laser.TargetTemperature.ToString("0.00"));

                        // Row and column counts are recomputed on each poll from the current
                        // ranges. Example: 24 to 29 °C in 0.5 steps gives 5 / 0.5 + 1 = 11 rows.
                        int nRows = (int)((endTemperature - startTemperature) / 0.5 + 1);
                        int nCols = (int)((endCurrent - startCurrent) / currentStepSize + 1);

                        // With the laser off, readings are discarded and the state stays SCAN, so
                        // the point is retried on the next poll.
                        if (!mCalibrator.Laser.Laser.IsLaserOn)
                        {
                            ResetContrastValues();
                            break;
                        }
                        // Takes one reading per poll. After a GOOD reading the switch is left, and
                        // readings continue on later polls until requestedNoOfSampleCount have
                        // been taken. A BAD or POOR reading falls through and records the point at
                        // once.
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

                            // Exposure outside 2.9 to 8.1 marks the point BAD, zeroing its sum,
                            // min and max so it is recorded with zero contrast.
                            if ((mLastExposure > 8.1) || (mLastExposure < 2.9))
                            {
                                Console.WriteLine("BAD");
                                contrastSum = 0;
                                minContrast = 0;
                                maxContrast = 0;
                            }
                            else if (mLastContrast < (maxContrastScan * acceptanceLevel))
                            {
                                // POOR means below AcceptanceLevel times the scan's best average;
                                // for example, a best of 30 and a level of 0.85 give a threshold
                                // of 25.5. The sum is halved, and min and max are set to that
                                // halved average.
                                Console.WriteLine("POOR");
                                contrastSum /= 2;
                                minContrast = (contrastSum) / (contrastSampleCount);
                                maxContrast = (contrastSum) / (contrastSampleCount);
                            }
                            else
                            {
                                Console.WriteLine("GOOD!");

                                // The first reading of a point is left out of min and max, which
                                // keep their reset values of 1000 and 5 until the second reading.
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
                                break;
                            }
                        }

                        // Example: five GOOD readings summing to 150 give an average of 30.
                        float avgContrast = (contrastSum) / (contrastSampleCount);

                        if (avgContrast > maxContrastScan)
                        {
                            maxContrastScan = avgContrast;
                        }
                        // Matches on the live laser current and the row's base temperature, not
                        // the shifted target. Repeat passes over a row therefore merge into the
                        // same Sample, keeping the widest min and max and the lowest average.
                        Sample s = currentDataset.Data.Find(c => (c.current == mCalibrator.Laser.Laser.LaserCurrentMa && c.temperature == (float)(startTemperature + Y * 0.5)));
                        if (s == null)
                        {
                            s = new Sample();
                            currentDataset.AddSample(s);
                            s.min = minContrast;
                            s.max = (maxContrast);
                            s.value = (avgContrast);
                            s.exposureTime = (float)mLastExposure;
                            s.current = mCalibrator.Laser.Laser.LaserCurrentMa;
                            s.temperature = (float)(startTemperature + Y * 0.5);
                            s.noSamples = 1;
                        }
                        else
                        {
                            if (minContrast < s.min)
                            {
                                s.min = minContrast;
                            }
                            if (maxContrast > s.max)
                            {
                                s.max = maxContrast;
                            }
                            if (avgContrast < s.value)
                            {
                                s.value = avgContrast;
                            }
                            s.noSamples++;
                        }
                        // One tick per point per pass, matching the total prepared in Start.
                        mPg.Tick();

                        // Moves to the next current column at X × step + StartCurrent; for
                        // example, column 3 with 0.2 mA steps from 30 mA gives 30.6 mA.
                        X++;
                        if (X < nCols)
                        {
                            await mCalibrator.Laser.SetCurrentAsync(X * currentStepSize + startCurrent, mScanCancel);
                            ResetContrastValues();
                            break;
                        }
                        // At the end of a row, the same row is repeated while rowScanCount ≤
                        // requestedNoOfRowScanCount, with the target shifted by (rowScanCount −
                        // requested / 2) × 0.03. With two repeats and Y = 1 from 24 °C, the three
                        // passes target 24.47, 24.5 and 24.53.
                        X = 0;
                        rowScanCount++;
                        if (rowScanCount <= requestedNoOfRowScanCount)
                        {
                            mCalibrator.Laser.Laser.TargetTemperature = (float)(startTemperature + Y * 0.5 + (rowScanCount - (requestedNoOfRowScanCount / 2f)) * 0.03);
                            await mCalibrator.Laser.SetCurrentAsync(startCurrent, mScanCancel);
                            waitTempStart = DateTime.Now;
                            AutoScanState = AutoScanStates.WAITTEMP;
                            break;
                        }

                        rowScanCount = 0;
                        Y++;
                        // After the last row the best setting is applied and the state moves to
                        // WAITFINISH.
                        if (Y >= nRows)
                        {
                            Console.WriteLine("Finishing up");
                            mPg.Report("Finishing up");
                            await Finish();
                            break;
                        }

                        // A new row starts at pass 0, which with two repeats is 0.03 below its
                        // base temperature.
                        mCalibrator.Laser.Laser.TargetTemperature = (float)(startTemperature + Y * 0.5 + (rowScanCount - (requestedNoOfRowScanCount / 2f)) * 0.03);
                        await mCalibrator.Laser.SetCurrentAsync(startCurrent, mScanCancel);
                        waitTempStart = DateTime.Now;
                        AutoScanState = AutoScanStates.WAITTEMP;
                        break;
                    }

                case AutoScanStates.WAITTEMP:
                    mPg.Report("Waiting for temp: " + mCalibrator.Laser.Laser.TargetTemperature.ToString("0.00") + " (" + mCalibrator.Laser.Laser.LaserTemperature.ToString("0.00") + ")");
                    // The temperature must stay within 0.04 of target for more than 5 s, and any
                    // poll outside the band restarts the timer. Contrast values are reset and the
                    // laser is switched on before scanning.
                    if (Math.Abs(mCalibrator.Laser.Laser.TargetTemperature - mCalibrator.Laser.Laser.LaserTemperature) < 0.04)
                    {
                        if ((DateTime.Now - waitTempStart).TotalSeconds > 5)
                        {
                            ResetContrastValues();
                            AutoScanState = AutoScanStates.SCAN;
                            mCalibrator.Laser.Laser.IsLaserOn = true;
                        }
                        break;
                    }
                    waitTempStart = DateTime.Now;
                    break;
                case AutoScanStates.WAITFINISH:
                    Console.WriteLine("Waiting to finish up");
                    // Same 5 s stability rule as WAITTEMP, but the laser must also be on; then END
                    // stops the loop.
                    if ((mCalibrator.Laser.Laser.IsLaserOn) && (Math.Abs(mCalibrator.Laser.Laser.TargetTemperature - mCalibrator.Laser.Laser.LaserTemperature) < 0.04))
                    {
                        if ((DateTime.Now - waitTempStart).TotalSeconds > 5)
                        {
                            AutoScanState = AutoScanStates.END;
                        }
                        break;
                    }
                    waitTempStart = DateTime.Now;
                    break;
                case AutoScanStates.END:
                    break;
            }
        }

        /// <summary>
        /// Creates a new DataSet for this run, resets the grid position, and fixes 5 readings per
        /// point and 2 repeat passes per row. It prepares nRows × nCols × 3 progress ticks. The
        /// first target temperature is StartTemperature − 0.03, pass 0 of row 0.
        /// </summary>
        private async Task Start()
        {
            mCalibrator.Laser.Laser.IsLaserOn = true;
            currentDataset = new DataSet();
            dataSets.Add(currentDataset);
            X = 0;
            Y = 0;
            maxContrastScan = 30f;
            rowScanCount = 0;
            contrastSampleCount = 0;
            currentStepSize = 0.2f;
            requestedNoOfSampleCount = 5;
            requestedNoOfRowScanCount = 2;

            await mCalibrator.Laser.SetCurrentAsync(StartCurrent, mScanCancel);

            mCalibrator.Laser.Laser.TargetTemperature = (float)(StartTemperature + (rowScanCount - (requestedNoOfRowScanCount / 2f)) * 0.03);

            int nRows = (int)((endTemperature - startTemperature) / 0.5 + 1);
            int nCols = (int)((endCurrent - startCurrent) / currentStepSize + 1);


            mPg = new ProgressGenerator(mProgress);
            mPg.PrepareTicks(nRows * nCols * (requestedNoOfRowScanCount + 1), 100);

            waitTempStart = DateTime.Now;
            AutoScanState = AutoScanStates.WAITTEMP;
        }

        /// <summary>
        /// Fraction of the scan's best average contrast below which a reading is POOR; defaults to
        /// 0.85.
        /// </summary>
        public float AcceptanceLevel
        {
            get
            {
                return acceptanceLevel;
            }
            set
            {
                SetProperty(ref acceptanceLevel, value);
            }
        }

        bool repeat;
        float acceptanceLevel = 0.85f;

        public bool Repeat
        {
            get
            {
                return repeat;
            }
            set
            {
                SetProperty(ref repeat, value);
            }
        }

        /// <summary>
        /// Applies the chosen current and target temperature and saves them to the laser's EEPROM.
        /// It then hands over to WAITFINISH and restarts the stability timer.
        /// </summary>
        private async Task Finish()
        {
            mCalibrator.Laser.Laser.IsLaserOn = true;

            Console.WriteLine("Finding best config...");
            FindBestConfiguration(out float current, out float temperature);
            Console.WriteLine("Current: " + current.ToString("0.00"));
            Console.WriteLine("Temperature: " + temperature.ToString("0.00"));
            mPg.Report("Best found config, current: " + current.ToString("0.00") + ", temp: " + temperature.ToString("0.00"));

            await mCalibrator.Laser.SetCurrentAsync(current, mScanCancel);
            mCalibrator.Laser.Laser.TargetTemperature = temperature;
            mCalibrator.Laser.Laser.SaveParametersToEEPROM();

            Console.WriteLine("FINISHING!");
            waitTempStart = DateTime.Now;
            AutoScanState = AutoScanStates.WAITFINISH; 
        }

        /// <summary>
        /// Starting values: max at 5 and min at 1000, so readings above 5 and below 1000 replace
        /// them; the sample count returns to zero for the next point.
        /// </summary>
        private void ResetContrastValues()
        {
            maxContrast = 5;
            minContrast = 1000;
            contrastSum = 0;
            contrastSampleCount = 0;
        }

        /// <summary>
        /// Slides a five-sample window over the samples in recorded order, and windows are not
        /// split at row ends since the list is flat. Each full window scores the mean of min − 3 ×
        /// (max − min), minus 2 when the newest sample's exposure lies outside 3 to 8. The middle
        /// sample of the best window wins; for example, min 20 and max 22 score 20 − 6 = 14. With
        /// no dataset, fewer than five samples, or no score above −100, 45 mA and 25 °C are
        /// returned.
        /// </summary>
        private void FindBestConfiguration(out float current, out float temperature)
        {

            current = 45;
            temperature = 25;
            if (CurrentDataset == null)
            {
                return;
            }

            float bestTempSum = -100;
            Sample bestSamp = null;
            Sample c0 = null, c1 = null, c2 = null, c3 = null, c4 = null;
            foreach (Sample s in CurrentDataset.Data)
            {
                c4 = c3;
                c3 = c2;
                c2 = c1;
                c1 = c0;
                c0 = s;
                float exposurePenalty = 0;
                if ((s.exposureTime < 3) || (s.exposureTime > 8))
                {
                    exposurePenalty = 2;
                }

                if ((c3 != null) && (c4 != null))
                {
                    float d = ((c0.min - (c0.max - c0.min) * 3) + (c1.min - (c1.max - c1.min) * 3) + (c2.min - (c2.max - c2.min) * 3) + (c3.min - (c3.max - c3.min) * 3) + (c4.min - (c4.max - c4.min) * 3)) / 5;

                    d -= exposurePenalty;
                    if (d > bestTempSum)
                    {
                        bestTempSum = d;
                        bestSamp = c2;
                    }
                }
            }
            if (bestSamp != null)
            {
                temperature = bestSamp.temperature;
                current = bestSamp.current;
            }
        }

        /// <summary>
        /// Returns the RMS difference between each pixel and its 5 × 5 mean from Averaging, over
        /// rows height/3 up to 2·height/3 and columns width/4 up to 3·width/4. Example: 1024 × 1024
        /// gives rows 341 to 681 and columns 256 to 767, 174,592 pixels. A flat image scores 0. The
        /// buffer must hold at least width × height bytes.
        /// </summary>
        public static float CalculateContrastValue(byte[] buffer, int width, int height)
        {
            float min = float.MaxValue;
            float max = float.MinValue;

            int length = width * height;
            float[] data = new float[length];
            float[] averaged = new float[length];
            float sum = 0;
            int x, y;
            for (int j = 0; j < length; j++)
            {
                byte b = buffer[j];
                data[j] = (float)b;
                sum += b;

                if (min > b)
                {
                    min = b;
                }
                if (max < b)
                {
                    max = b;
                }
            }
            
            Averaging(averaged, data, width, height);
            int count = 0;
            sum = 0;
             for (y = height / 3; y < height * 2 / 3; y++)
             {
                 for (x = width / 4; x < width * 3 / 4; x++)
                 {
                    float a = (float)(data[x + y * width] - averaged[x + y * width]);
                    sum += a * a;
                    count++;
                }
             }
            return (float)(Math.Sqrt(sum / count));
        }

        /// <summary>
        /// Writes a 5 × 5 box mean into dest for the central region only and leaves other entries
        /// untouched. For each row y, it first sums source rows y to y + 4 for each column into A,
        /// including two extra columns on each side. It then adds five neighbouring column sums and
        /// divides by 25. Example: a constant 10 gives column sums of 50 and a mean of 10. Rows up
        /// to 2·height/3 + 3 are read.
        /// </summary>
        public static void Averaging(float[] dest, float[] source, int width, int height)
        {
            int x, y;

            float sum = 0;
            float[] A = new float[width + 4];
            int R0 = 0 * width; int R1 = 1 * width; int R2 = 2 * width; int R3 = 3 * width; int R4 = 4 * width;
            for (y = height / 3; y < height * 2 / 3; y++)
            {
                for (x = width / 4 - 2; x < width * 3 / 4 + 2; x++)
                {
                    int c = x + y * width;
                    sum = source[c + R0] + source[c + R1] + source[c + R2] + source[c + R3] + source[c + R4];
                    A[x] = sum;
                }
                for (x = width / 4; x < width * 3 / 4; x++)
                {
                    int c = x + y * width;
                    sum = (A[x - 2] + A[x - 1] + A[x] + A[x + 1] + A[x + 2]);
                    dest[c] = sum / 25f;
                }
            }
        }
    }
}
