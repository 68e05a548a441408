/*
 * Runs an automatic laser calibration scan as a polled state machine on a background task: it
 * steps the laser target temperature in 0.5 rows and the requested current in 0.2 columns, grabs
 * camera frames at each point, and records contrast statistics into a new ModelDB dataset.
 * RunScanAsync starts Scan on a worker thread, which calls HandleState every 50 ms. START sets up
 * the run, WAITTEMP waits for the temperature to settle, SCAN samples one grid point per visit,
 * and WAITFINISH waits for the laser to settle at the chosen optimum before END. Property change
 * events are posted to the SynchronizationContext captured in Initialize, so Initialize must run
 * on that context before a scan or any notifying setter is used.
 */
using RENRIVANCameraAccess;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace MireLin
{
    /// <summary>
    /// Most fields are written by the scan worker thread, while the public properties may be read
    /// or set from the context thread, so settings changed during a run take effect on the next
    /// HandleState pass.
    /// </summary>
    public class ModelScan : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Highest averaged contrast seen so far in the current run; Start seeds it with 30, and
        /// SCAN uses it times acceptanceLevel as the out-of-focus threshold.
        /// </summary>
        float maxContrastScan = 0;
        /// <summary>
        /// maxContrast, minContrast, contrastSum and contrastSampleCount accumulate the frames of
        /// one grid point and are cleared by ResetContrastValues before each new point.
        /// </summary>
        private float maxContrast = 0;
        private float minContrast = 1000;
        private float contrastSum = 0;
        private int contrastSampleCount = 0;

        /// <summary>
        /// Number of frames averaged per grid point; Start overwrites this with 5.
        /// </summary>
        private int requestedNoOfSampleCount = 1;

        private float currentStepSize = 0.2f;

        /// <summary>
        /// X is the current (column) index and Y the temperature (row) index; rowScanCount counts
        /// the repeated passes over the same row.
        /// </summary>
        private int X = 0;
        private int Y = 0;
        private int rowScanCount = 0;

        /// <summary>
        /// Extra passes per row; with the value 2 set in Start, each row is scanned three times at
        /// offsets of -0.03, 0 and +0.03 from its nominal temperature.
        /// </summary>
        private int requestedNoOfRowScanCount = 0;

        private ModelMain model;

        /// <summary>
        /// Start of the current settling interval; WAITTEMP and WAITFINISH reset it whenever the
        /// laser is out of tolerance, so it measures continuous time in tolerance.
        /// </summary>
        private DateTime waitTempStart;

        public enum AutoScanStates { START, WAITTEMP, SCAN, WAITFINISH, END };

        private AutoScanStates autoScanState = AutoScanStates.START;

        /// <summary>
        /// The setter raises a notification only on a real change, and the scan loop polls this
        /// property to detect END.
        /// </summary>
        public AutoScanStates AutoScanState
        {
            get { return autoScanState; }
            private set
            {
                if (autoScanState != value)
                {
                    autoScanState = value;
                    NotifyPropertyChanged($"{nameof(AutoScanState)}");
                }
            }
        }

        /// <summary>
        /// Dataset filled by the current or last run; Start creates a new one each run and
        /// registers it with model.DB.
        /// </summary>
        private ModelDB.DataSet currentDataset = null;

        public ModelDB.DataSet CurrentDataset
        {
            get { return currentDataset; }
        }

        private float startCurrent = 30;

        public float StartCurrent
        {
            get { return startCurrent; }
            set
            {
                if (startCurrent != value)
                {
                    startCurrent = value;

                    NotifyPropertyChanged($"{nameof(StartCurrent)}");
                }
            }
        }

        private float endCurrent = 38;

        public float EndCurrent
        {
            get { return endCurrent; }
            set
            {
                if (endCurrent != value)
                {
                    endCurrent = value;

                    NotifyPropertyChanged($"{nameof(EndCurrent)}");
                }
            }
        }

        /// <summary>
        /// Unlike the current properties, the temperature setters raise no change notification.
        /// </summary>
        private float startTemperature = 24;

        public float StartTemperature
        {
            get { return startTemperature; }
            set
            {
                if (startTemperature != value)
                {
                    startTemperature = value;
                }
            }
        }



        private float endTemperature = 29;

        public float EndTemperature
        {
            get { return endTemperature; }
            set
            {
                if (endTemperature != value)
                {
                    endTemperature = value;
                }
            }
        }

        public bool repeat = false;

        public bool Repeat
        {
            get { return repeat; }
            set
            {
                if (repeat != value)
                {
                    repeat = value;
                }
            }
        }

        /// <summary>
        /// Fraction of maxContrastScan below which a frame counts as out of focus; with 0.85 and a
        /// best average of 40, frames under 34 are weighted down.
        /// </summary>
        private float acceptanceLevel = 0.85f;

        public float AcceptanceLevel
        {
            get { return acceptanceLevel; }
            set
            {
                acceptanceLevel = value;
            }
        }

        /// <summary>
        /// One byte per camera pixel; the buffer is allocated in Initialize and reused for every
        /// snapshot.
        /// </summary>
        private byte[] mImageBuffer;

        /// <summary>
        /// Captures SynchronizationContext.Current, so it must be called on the thread that should
        /// receive PropertyChanged events.
        /// </summary>
        public void Initialize(ModelMain _model)
        {
            model = _model;
            App.modelMain.PropertyChanged += HandleModelMainPropertyChanged;

            mEventsContext = SynchronizationContext.Current;

            mImageBuffer = new byte[CR.Camera.width * CR.Camera.height];
        }

        /// <summary>
        /// Derives the scan range from the laser maximum: for a MaxLaserCurrent of 40.7, EndCurrent
        /// becomes 40 and StartCurrent becomes 40 - 8 = 32, both truncated to whole numbers.
        /// </summary>
        private void HandleModelMainPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ModelMain.MaxLaserCurrent):
                    EndCurrent = (int)App.modelMain.MaxLaserCurrent;
                    StartCurrent = (int)App.modelMain.MaxLaserCurrent - (int)(App.modelMain.MaxLaserCurrent / 5);
                    break;
            }
        }

        /// <summary>
        /// Posts the event asynchronously to the captured context, so handlers run there rather
        /// than on the scan thread, and after the value has already changed.
        /// </summary>
        protected void NotifyPropertyChanged(string strPropertyName)
        { 
            mEventsContext.Post(p => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p as string)), strPropertyName);
        }

        /// <summary>
        /// A second call while a scan task exists does nothing; exceptions other than those handled
        /// inside Scan are written to the console, and the finally block clears both fields so a
        /// new run can start.
        /// </summary>
        public async Task RunScanAsync()
        {
            if (mScanTask == null)
            {
                mScanCancel = new CancellationTokenSource();

                try
                {
                    await (mScanTask = Task.Run(() => Scan(mScanCancel.Token)));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                finally
                {
                    mScanCancel = null;
                    mScanTask = null;
                }
            }
        }

        /// <summary>
        /// Requests cancellation and waits for the worker to unwind, ignoring any exception it ends
        /// with; cancellation is noticed only at the top of the next loop pass.
        /// </summary>
        public async Task StopScanAsync()
        {
            if (mScanTask != null)
            {
                mScanCancel?.Cancel();

                try
                {
                    await mScanTask;
                }
                catch
                {

                }
            }
        }

        private CancellationTokenSource mScanCancel;
        private Task mScanTask;

        SynchronizationContext mEventsContext;

        /// <summary>
        /// Drops only this reference; the dataset stays in model.DB.
        /// </summary>
        public void Clear()
        {
            currentDataset = null;
        }

        /// <summary>
        /// Runs on the worker thread; the live feed is paused so GrabImage has exclusive use of the
        /// camera and is resumed on every exit path.
        /// </summary>
        private void Scan(CancellationToken cancel)
        {
            model.PauseLiveFeed();

            // Record the initial target values so we could restore them afterwards.
            float targetCurrent = model.RequestedLaserCurrent;
            float targetTemperature = model.LaserTargetTemperature;

            try
            {
                AutoScanState = AutoScanStates.START;

                // The loop ends when AutoScanState reaches END, after WAITFINISH settles or after
                // a camera error.
                while (AutoScanState != AutoScanStates.END)
                {
                    cancel.ThrowIfCancellationRequested();

                    Thread.Sleep(50);
                    HandleState();
                }
            }
            catch (OperationCanceledException)
            {
                // Restore the initial target values.
                model.RequestedLaserCurrent = targetCurrent;
                // Targets are restored only on cancellation; on normal completion they stay at the
                // optimum chosen by Finish.
                model.LaserTargetTemperature = targetTemperature;
                model.IsLaserOn = true;
            }
            finally
            {
                model.ResumeLiveFeed();
            }
        }

        /// <summary>
        /// Called once per 50 ms tick; each state does a bounded amount of work and returns, so one
        /// SCAN visit handles at most one frame or one grid point.
        /// </summary>
        private void HandleState()
        {
            switch (autoScanState)
            {
                case AutoScanStates.START:
                    Start();
                    break;

                case AutoScanStates.SCAN:
                    // Grid size from the settings, for example temperatures 24 to 29 give 5 / 0.5
                    // + 1 = 11 rows, and currents 30 to 38 at 0.2 give nominally 41 columns.
                    int rowCnt = (int)((endTemperature - startTemperature) / 0.5 + 1);
                    int colCnt = (int)((endCurrent - startCurrent) / currentStepSize + 1);
                    // Waits until the measured current matches the request and the laser is on,
                    // discarding partial samples so no frame is taken during a current change.
                    if (model.RequestedLaserCurrent != model.LaserCurrent || !model.IsLaserOn)
                    {
                        ResetContrastValues();
                        break;
                    }

                    if (contrastSampleCount < requestedNoOfSampleCount)
                    {
                        // A failed grab sets the field directly, so the loop exits without a
                        // change notification for END.
                        if (!GrabImage())
                        {
                            App.ShowCameraError();
                            autoScanState = AutoScanStates.END;
                            break;
                        }

                        contrastSampleCount++;
                        contrastSum += model.Contrast;

                        // A frame taken outside the 2.9 to 8.1 exposure window zeroes the
                        // statistics and falls through, recording the point at once with a zero
                        // average.
                        if (model.ExposureTime > 8.1 || model.ExposureTime < 2.9)
                        {
                            contrastSum = 0;//if exposure time out of range skip
                            minContrast = 0;//if exposure time out of range skip
                            maxContrast = 0;//if exposure time out of range skip
                        }
                        else
                        {
                            // An out-of-focus frame halves the running sum, sets min and max to
                            // the reduced average and also falls through, so the point is recorded
                            // immediately instead of after all samples.
                            if (model.Contrast < maxContrastScan * acceptanceLevel)//if disk is out of focus
                            {
                                contrastSum /= 2;//weight it down
                                minContrast = contrastSum / contrastSampleCount;
                                maxContrast = contrastSum / contrastSampleCount;
                            }
                            else
                            {
                                // The first in-focus frame leaves min and max at the reset values
                                // 1000 and 5; later frames narrow them.
                                if (contrastSampleCount > 1)
                                {
                                    if (minContrast > model.Contrast)
                                    {
                                        minContrast = model.Contrast;
                                    }
                                    if (maxContrast < model.Contrast)
                                    {
                                        maxContrast = model.Contrast;
                                    }
                                }
                                // An in-focus frame leaves the state unchanged, so the next tick
                                // takes another frame; once the count reaches
                                // requestedNoOfSampleCount the block is skipped and the point is
                                // recorded.
                                break;
                            }
                        }
                    }

                    float AveragedContrast = contrastSum / contrastSampleCount;
                    if (AveragedContrast > maxContrastScan)
                    {
                        maxContrastScan = AveragedContrast;
                    }

                    // Points are keyed by actual current and nominal row temperature, so the three
                    // offset passes of a row merge into the same sample.
                    ModelDB.Sample s = currentDataset.Data.Find(c => ((c.current == model.LaserCurrent) && (c.temperature == (float)(startTemperature + Y * 0.5))));
                    
                    if (s == null)
                    {
                        s = new ModelDB.Sample();
                        currentDataset.AddSample(s);

                        s.min = minContrast;
                        s.max = maxContrast;
                        s.value = AveragedContrast;
                        s.exposureTime = model.ExposureTime;
                        s.current = model.LaserCurrent;
                        s.temperature = (float)(startTemperature + Y * 0.5);
                        s.noSamples = 1;
                    }
                    else
                    {
                        // On a repeated pass the sample keeps the widest min/max span, the lowest
                        // average and a count of passes.
                        if (minContrast < s.min)
                        {
                            s.min = minContrast;
                        }
                        if (maxContrast > s.max)
                        {
                            s.max = maxContrast;
                        }
                        if (AveragedContrast < s.value) // currently we choose the lowest value among the points we scan
                        {
                            s.value = AveragedContrast;
                        }
                        s.noSamples++;
                    }

                    X++;

                    if (X < colCnt)
                    {
                        // Next column, for example X = 3 with a start of 30 gives a requested
                        // current of 30.6.
                        model.RequestedLaserCurrent = X * currentStepSize + startCurrent;
                        ResetContrastValues();
                    }
                    else // Go to the next line
                    {
                        X = 0;
                        rowScanCount++;
                        // rowScanCount 1 and 2 repeat the same row at offsets 0 and +0.03; the
                        // next increment past requestedNoOfRowScanCount moves to the next row.
                        if (rowScanCount <= requestedNoOfRowScanCount)
                        {
                            // Each new pass restarts at startCurrent and waits in WAITTEMP for the
                            // new temperature to settle.
                            model.LaserTargetTemperature = (float)(startTemperature + Y * 0.5 + (rowScanCount - requestedNoOfRowScanCount / 2f) * 0.03);
                            model.RequestedLaserCurrent = startCurrent;
                            waitTempStart = DateTime.Now;
                            AutoScanState = AutoScanStates.WAITTEMP;
                        }
                        else
                        {
                            // Resetting rowScanCount before computing the target gives the next
                            // row its first offset of -0.03.
                            rowScanCount = 0;
                            Y++;
                            if (Y < rowCnt)
                            {
                                model.LaserTargetTemperature = (float)(startTemperature + Y * 0.5 + (rowScanCount - requestedNoOfRowScanCount / 2f) * 0.03);
                                model.RequestedLaserCurrent = startCurrent;
                                waitTempStart = DateTime.Now;
                                AutoScanState = AutoScanStates.WAITTEMP;
                            }
                            else// There is no more line to scan. Finish.
                            {

                                Finish();
                            }
                        }
                    }
                    break;

                case AutoScanStates.WAITTEMP:
                    // The temperature must stay within 0.04 of the target for more than 5 seconds;
                    // any excursion restarts the timer.
                    if (Math.Abs(model.LaserTargetTemperature - model.LaserTemperature) < 0.04)
                    {
                        if ((DateTime.Now - waitTempStart).TotalSeconds > 5)
                        {
                            ResetContrastValues();
                            AutoScanState = AutoScanStates.SCAN;
                            model.IsLaserOn = true;
                        }
                    }
                    else
                    {
                        waitTempStart = DateTime.Now;
                    }
                    break;
                case AutoScanStates.WAITFINISH:
                    // Ends the run only after the laser is on, at the requested current and within
                    // 0.04 of the target temperature for more than 5 continuous seconds.
                    if (model.IsLaserOn && model.RequestedLaserCurrent == model.LaserCurrent && Math.Abs(model.LaserTargetTemperature - model.LaserTemperature) < 0.04)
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
        /// Fixes the per-run settings (5 frames per point, two extra passes per row, 0.2 step,
        /// contrast baseline 30) and moves the laser to the first grid point at StartTemperature -
        /// 0.03.
        /// </summary>
        private void Start()
        {
            model.IsLaserOn = true;
            // Create a new data set
            currentDataset = new ModelDB.DataSet();
            model.DB.AddDataSet(currentDataset);

            X = 0;
            Y = 0;
            maxContrastScan = 30;
            rowScanCount = 0;
            contrastSampleCount = 0;
            currentStepSize = 0.2f;

            requestedNoOfSampleCount = 5;

            requestedNoOfRowScanCount = 2;

            model.RequestedLaserCurrent = StartCurrent;
            model.LaserTargetTemperature = (float)(StartTemperature + (rowScanCount - requestedNoOfRowScanCount / 2f) * 0.03);
            waitTempStart = DateTime.Now;
            AutoScanState = AutoScanStates.WAITTEMP;
        }
        
        /// <summary>
        /// Moves the laser to the best grid point found and hands over to WAITFINISH, which waits
        /// for it to settle.
        /// </summary>
        private void Finish()
        {
            model.IsLaserOn = true;
            float current;
            float temperature;
            FindBestConfiguration(out current, out temperature);
            model.RequestedLaserCurrent = current;
            model.LaserTargetTemperature = temperature;
            waitTempStart = DateTime.Now;
            AutoScanState = AutoScanStates.WAITFINISH;
        }

        /// <summary>
        /// maxContrast is reset to 5 and minContrast to 1000, so the first in-focus frame of a
        /// point does not replace them.
        /// </summary>
        private void ResetContrastValues()
        {
            maxContrast = 5;
            minContrast = 1000;
            contrastSum = 0;
            contrastSampleCount = 0;
        }

        /// <summary>
        /// Tries up to three snapshots into the pinned buffer and stops at the first result of 1;
        /// only a last result of 0 is reported as failure.
        /// </summary>
        unsafe private bool GrabImage()
        {
            int snapshotResult = 0;
            int tryCount = 0;
            while (tryCount < 3)
            {
                
                // The buffer is pinned only for the snapshot call, so the native side receives a
                // stable address.
                fixed (byte* image = mImageBuffer)
                {
                    snapshotResult = (CR.Camera as IDSuEye).TakeSnapshot(new IntPtr(image), true);
                }


                if (snapshotResult == 1)
                {
                    break;
                }

                tryCount++;
            }

            if (snapshotResult == 0)
            {
                Console.WriteLine("Camera error");
                return false;
            }

	        // Stores the frame's contrast in model.Contrast, which the SCAN state reads right
	        // after this returns true.
	        model.Contrast = RENRIVAN.Capture.Instrument.Laser.OldM4LaserCalibrator.CalculateContrastValue(mImageBuffer, CR.Camera.width, CR.Camera.height);

            return true;
        }

        /// <summary>
        /// Defaults to 45 and 25 when model.Scan has no dataset or when fewer than five samples
        /// exist.
        /// </summary>
        private void FindBestConfiguration(out float current, out float temperature)
        {
            current = 45;
            temperature = 25;

            // Find the optimum configuration
            if (model.Scan.CurrentDataset != null)
            {
                float maxV = -100;
                ModelDB.Sample optimum = null;
                
                ModelDB.Sample s1 = null;
                ModelDB.Sample s2 = null;
                ModelDB.Sample s3 = null;
                ModelDB.Sample s4 = null;
                ModelDB.Sample s5 = null;

                // Slides a window of the five most recent samples over Data in its enumeration
                // order, so a window can span the end of one row and the start of the next.
                foreach (ModelDB.Sample s in model.Scan.CurrentDataset.Data)
                {
                    s5 = s4;
                    s4 = s3;
                    s3 = s2;
                    s2 = s1;
                    s1 = s;

                    float pennalty = 0;

                    // The exposure penalty of 2 is applied only for the newest sample in the
                    // window.
                    if (s.exposureTime < 3 || s.exposureTime > 8)
                    {
                        pennalty += 2;
                    }

                    if (s4 != null && s5 != null)
                    {
                        // Each sample scores its min minus three times its min/max spread, and the
                        // five scores are averaged; a sample with min 20 and max 22 scores 20 - 6
                        // = 14, so steady contrast is favoured over high but unstable contrast.
                        float v = (s1.min - (s1.max - s1.min) * 3 + s2.min - (s2.max - s2.min) * 3 + s3.min - (s3.max - s3.min) * 3 + s4.min - (s4.max - s4.min) * 3 + s5.min - (s5.max - s5.min) * 3) / 5;
                        v -= pennalty;
                        if (v > maxV)
                        {
                            maxV = v;
                            // The middle sample of the best window is chosen, so the optimum sits
                            // between two neighbours on each side in the data order.
                            optimum = s3;
                        }
                    }
                }

                if (optimum != null)
                {
                    temperature = optimum.temperature;
                    current = optimum.current;
                }
            }
        }

    }
}
