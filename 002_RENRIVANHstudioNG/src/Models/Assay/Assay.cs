/*
 * Runs one assay end to end. It builds a fresh experiment, optionally copying settings from a base
 * experiment, and schedules a pattern capture. While the capture runs, a parallel loop analyzes
 * frames as storage publishes them and rebuilds a preview analysis document at each finished time
 * point. After capture, a final analysis runs, with a 15-second grace period if the caller
 * cancelled, and then the capture log is saved. SchedulePatternCaptureAsync must be called before
 * RunAsync, and mRunStarted allows a single run and then also locks the target database. Events
 * are posted through the synchronization context given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Reactive.Linq;

using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.ExperimentRuntime;
using RENRIVAN.HstudioNG.Models.Instrument;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageDatabase;
using RENRIVAN.Common;
using RENRIVAN.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.Common.Log;
using RENRIVAN.HstudioNG.Utilities;

namespace RENRIVAN.HstudioNG.Models.Assay
{
    /// <summary>
    /// Fully implemented Assay Object.
    /// Conducts an entire sx.cycle for the specified assay-type:
    /// - Initialization
    /// - Pre-acquisition analysis
    /// - Image acquisition
    /// - Post-acquisition analysis
    /// - Database storage
    /// </summary>
    public sealed class Assay
    {
        private AssayType mAssayType = AssayType.Unknown;
        private Experiments.Experiment mExperiment = null;
        private IAnalysisStore mAnalysisStore = null;
        private IAnalysisFactory mAnalysisFactory = null;
        private ExperimentRun.PatternCaptureSetup mCaptureSetup = null;
        private AnalysisDocument mAnalysisDocument = null;
        private ImageQualityHandler mQualityHandler = null;
        private IFrameAnalysisProvider mFrameAnalysis = null;
        /// <summary>
        /// Handle returned by mAnalysisDocument.Open() on the first CreateAnalysis call.
        /// RunAnalysisAsync closes it and sets it back to null in its finally block.
        /// </summary>
        private IDisposable mDocumentHandle = null;

        private Func<ILogReader> mAppLogProvide = null;

        /// <summary>
        /// Run and analysis events are posted through this context, so subscribers run there and
        /// not on the thread-pool threads that do the analysis.
        /// </summary>
        private readonly System.Threading.SynchronizationContext mEventsContext = null;

        /// <summary>
        /// Provides access to the AssayType, specifying the behavior of the Assay
        /// </summary>
        public AssayType Type { get { return mAssayType; } }

        /// <summary>
        /// Provides access to the experiment associated with the Assay
        /// </summary>
        public Experiments.Experiment Experiment { get { return mExperiment; } }

        /// <summary>
        /// Provides access to the experiment run capturing the images
        /// </summary>
        public ExperimentRun Runtime { get; protected set; }

        /// <summary>
        /// Reads and replaces the database of the experiment's storage. Once RunAsync has set
        /// mRunStarted, the setter throws, because the capture registers the experiment with the
        /// lister for the current database.
        /// </summary>
        public ImageDB TargetDatabase
        {
            get { return mExperiment.Storage.Database; }
            set
            {
                if (mRunStarted)
                {
                    throw new InvalidOperationException("Assay run started");
                }
                mExperiment.Storage.SetDatabase(value);
            }
        }

        public AnalysisDocument DefaultAnalysis { get { return mAnalysisDocument; } }

        private ConcurrentQueue<Experiments.ExperimentFrame> mFramesToAnalyze = new ConcurrentQueue<Experiments.ExperimentFrame>();


		/// <summary>
		/// Main constructor for Assay Object, relevant parameters and configuration
		/// </summary>
        /// <param name="type">The enumerated type specifying the behavior of the assay.</param>
        /// <param name="instrument">The instrument on which the assay will be performed.</param>
		/// <param name="analysisStore">Stores providing the analysis store for the experiment.</param>
		/// <param name="analysisFactory">Factory creating the analyses.</param>
		/// <param name="frameAnalysis">Low-level frame analysis algorithms.</param>
        /// <param name="baseExperiment">Optional experiment whose settings are copied.</param>
        public Assay(AssayType type, IHoloMonitorM4 instrument, IAnalysisStores analysisStore, IAnalysisFactory analysisFactory, IFrameAnalysisProvider frameAnalysis, string softwareInfo, Func<ILogReader> appLogProvide, System.Threading.SynchronizationContext eventsContext, Experiments.Experiment baseExperiment = null)
        {
            mAnalysisFactory = analysisFactory;
            mAppLogProvide = appLogProvide;
            mEventsContext = eventsContext;
            
            // The assay always works on a new experiment with its own new Guid. A base experiment
            // only supplies settings through CopyTo.
            mExperiment = new Experiments.Experiment(Guid.NewGuid(), eventsContext);

            if(baseExperiment != null)
            {
                //copy setting from given source experiment, e.g. used dose list as loaded from file
                baseExperiment.CopyTo(mExperiment);
                mExperiment.CaptureSummary = new Experiments.Experiment.CaptureStats(); //reset capture summary
            }

            mExperiment.AssayType = type;
            // Gives, for example, "<product> <serial>", followed by " (stage s/n: <serial>)" when
            // the instrument has a motorized stage.
            mExperiment.HardwareInfo = $"{instrument.ProductName} {instrument.SerialNumber}";
            if (instrument.HasMotorizedStage)
            {
                mExperiment.HardwareInfo += $" (stage s/n: {instrument.GetStage().SerialNumber})";
            }
            mExperiment.SoftwareInfo = softwareInfo;

            // Analysis store scoped to this experiment. CreateAnalysis creates its document here
            // and adds that document here.
            mAnalysisStore = analysisStore.StoreForExperiment(mExperiment);

            // Runtime performs the capture and raises CaptureStart, which RunAsync hooks while a
            // run is in progress.
            Runtime = new ExperimentRun(mExperiment, instrument);

            mFrameAnalysis = frameAnalysis;
            mQualityHandler = new ImageQualityHandler();

            // Holds the same value as the type parameter, because it was assigned to the
            // experiment above.
            mAssayType = mExperiment.AssayType;
        }

        /// <summary>
        /// Dispose of internal stuff
        /// </summary>
        public void Dispose()
        {
            // Releases only the quality handler. The analysis document and storage handles are
            // closed by the run methods themselves.
            mQualityHandler.Dispose();
        }

        #region Capture progress and process

        /// <summary>
        /// Must succeed before RunAsync. The stored setup supplies the TimePointReady event that
        /// drives the ongoing analysis, and if this is called again before the run, the last setup
        /// wins.
        /// </summary>
        public async Task<ExperimentRun.PatternCaptureSetup> SchedulePatternCaptureAsync()
        {
            if(mRunStarted)
            {
                throw new InvalidOperationException("Assay run started");
            }

            return mCaptureSetup = await Runtime.SchedulePatternCaptureAsync();
        }

        public event Action RunStarted;
        public event Action RunFinished;

        private bool mRunStarted = false;

        public async Task RunAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Progress steps: the capture reports into the range 0–95, 95 is held while waiting
            // for analysis, and 100 is sent in the finally block.
            var overallProgressReporter = new ProgressGenerator(progress);

            if (mRunStarted)
            {
                throw new InvalidOperationException("Assay run started");
            }

            if(mCaptureSetup == null)
            {
                throw new InvalidOperationException("Capture setup not available");
            }

            // Set before PrepareForRun, so a failed validation still marks the run as started and
            // blocks a second attempt.
            mRunStarted = true;
            Console.WriteLine("Assay: Start at " + DateTime.Now.ToString());
            PrepareForRun();

            cancel.ThrowIfCancellationRequested();

            mExperiment.Date = DateTime.Now;
            // The run date is stamped and the experiment is saved before capture begins.
            Experiments.ExperimentUtils.SaveToStorage(mExperiment);
            try
            {
                // Hooked before the capture starts, so the experiment is registered with the
                // database lister when the capture actually begins.
                Runtime.CaptureStart += this.HandleCaptureStarted;
                mEventsContext.Post(delegate { RunStarted?.Invoke(); });
                // Not awaited yet, so the analysis can be attached to the running capture task.
                var captureTask = Runtime.RunCaptureAsync(cancel, overallProgressReporter.ObserveTo(95).NewTokenProgress());

                Task analyzeTask = Task.CompletedTask;

                // Analysis runs only if the factory reports a known default type. Otherwise
                // analyzeTask stays completed and the wait below is skipped.
                if (mAnalysisFactory.GetDefaultAnalysisType(mExperiment) != AnalysisType.Unknown)
                {
                    analyzeTask = RunAnalysisAsync(captureTask, cancel);
                }
                
                try
                {
                    // Only cancellation is swallowed here, so the analysis wait and the log save
                    // still happen. Any other capture exception goes straight to the finally block
                    // and skips both.
                    await captureTask;
                }
                catch (OperationCanceledException)
                {
                    // fine, moving on
                }

                if (!analyzeTask.IsCompleted)
                {
                    overallProgressReporter.Report(95, "Waiting for result analysis");

                    try
                    {
                        // Every analysis error is ignored; RunAnalysisAsync has already closed the
                        // document and storage by the time it finishes.
                        await analyzeTask;
                    }
                    catch
                    {
                        // ignore, ready to return
                    }
                }

                await SaveCaptureLogAsync();

                // Cancellation is rethrown only after the log has been saved, so partial results
                // are stored and the caller still sees the cancel.
                cancel.ThrowIfCancellationRequested();
            }
            finally
            {
                // Runs on success, failure and cancel alike: progress reaches 100, the handler is
                // removed, and RunFinished is posted.
                overallProgressReporter.Report(100);
                Runtime.CaptureStart -= this.HandleCaptureStarted;
                mEventsContext.Post(delegate { RunFinished?.Invoke(); });
                Console.WriteLine("Assay: Finished at " + DateTime.Now.ToString());
            }
        }

        #endregion

        #region Result analysis

        private void PrepareForRun()
        {
            // Only dose-response assays need conditions; a null or empty set of conditions stops
            // the run before capture.
            if (mAssayType == AssayType.DoseResponse)
            {
                if((mExperiment.ConditionsAndDoses == null) || (!mExperiment.ConditionsAndDoses.Conditions.Any()))
                {
                    throw new Exception("Missing condition and doses setup");
                }

                mExperiment.ConditionsAndDoses.Validate(); // belts, may throw exception

                // Treatments are generated only when no list exists, so a list copied from the
                // base experiment is kept as it is.
                if (mExperiment.TreatmentList == null)
                {
                    mExperiment.TreatmentList = new Experiments.TreatmentList(mExperiment);

                    foreach (var t in mExperiment.ConditionsAndDoses.GenerateTreatments())
                    {
                        mExperiment.TreatmentList.AddTreatment(t);
                    }
                }
            }
        }

        /// <summary>
        /// Owns one storage handle for the whole analysis. It waits for capture and ongoing
        /// analysis together, then runs the final analysis, and always closes the document and
        /// storage.
        /// </summary>
        private async Task RunAnalysisAsync(Task capture, CancellationToken cancel)
        {
            // -1 marks storage as not opened; the finally block passes this value to Close if Open
            // threw.
            int storageHandle = -1;
            Task analyzingTask = null;

            try
            {
                // Open storage for analysis task
                storageHandle = await Task.Run(() => mExperiment.Storage.Open());
                if(storageHandle < 0)
                {
                    throw new Exception("Could not open storage");
                }

                // The analysis continuation runs in parallel with the image capture, analyzing and storing
                // new images as soon as they are captured and during a capture operation. Completion is done
                // in two steps:
                // The analysis task returned as part of the capture is awaited, and afterwards the final 
                // analysis is run without time restriction.
                analyzingTask = AnalyzeOngoingAsync(capture, cancel);

                // synchronize to complete
                try
                {
                    // Faults from either task are ignored, so the final analysis is always tried
                    // on whatever frames were stored.
                    await Task.WhenAll(capture, analyzingTask);
                }
                catch
                {
                    //ignore capture or analysis problems
                }

                // Without a cancel request the final analysis has no time limit. Once the caller
                // cancels, even if that happened before Register, the final token fires 15 seconds
                // later.
                CancellationTokenSource finalAnalysisCancel = new CancellationTokenSource();
                using (var tokenRegistration =
                    cancel.Register(() => finalAnalysisCancel.CancelAfter(TimeSpan.FromSeconds(15))))
                {
                    // Final analysis, after capture completed
                    // on error, store exception and exit

                    try
                    {
                        await AnalyzeFinalAsync(finalAnalysisCancel.Token);
                    }
                    catch
                    {
                        //fine, schonen abend noch
                    }
                }
            }
            finally
            {
                // Closes the document that CreateAnalysis opened and clears the handle so it is
                // not reused.
                if(mAnalysisDocument != null)
                {
                    mAnalysisDocument.Close(mDocumentHandle);
                    mDocumentHandle = null;
                }

                mExperiment.Storage.Close(storageHandle);
            }
        }

        private void HandleCaptureStarted()
        {
            ModelDatabaseLister.ListerForDatabase(mExperiment.Storage.Database).RegisterNewExperiment(mExperiment);
        }

        /// <summary>
        /// Loops until the capture completes. Each signalled time point first drains the frame
        /// queue, so every frame of that time point has quality and analysis data, and then builds
        /// a preview analysis.
        /// </summary>
        private async Task AnalyzeOngoingAsync(Task capture, CancellationToken cancel)
        {
            if(capture.IsCompleted)
            {
                return;
            }

            Console.WriteLine("Assay: Ongoing analysis: Task started.");

            // TrySetResult lets several time points that arrive while one is being processed
            // collapse into a single signal.
            TaskCompletionSource<bool> newTimepointTCS = new TaskCompletionSource<bool>();

            Action<int> timePointReady = p =>
            {
                Console.WriteLine("Assay: Ongoing analysis: Timepoint " + p.ToString() + " is ready at " + DateTime.Now.ToString() +  ".");
                newTimepointTCS.TrySetResult(true);
            };

            // Each frame is analyzed on the thread pool by PrepareFrameAnalysis. FinishAsync is
            // later used to wait for all queued frames.
            AsyncProcessingQueue<Experiments.ExperimentFrame> framesQueue = new AsyncProcessingQueue<Experiments.ExperimentFrame>(f => Task.Run(() => PrepareFrameAnalysis(f)));
            framesQueue.Start();

            var newFramesSubscription = mExperiment.Storage.NewFrames.Subscribe((Experiments.ExperimentFrame f) => { framesQueue.Enqueue(f); });
                    
            mCaptureSetup.TimePointReady += timePointReady;
            try
            {
                while (!capture.IsCompleted)
                {
                    // The completion source is replaced before the queue is drained, so a time
                    // point signalled during the drain and preview is kept for the next pass.
                    if (newTimepointTCS.Task.IsCompleted)
                    {
                        newTimepointTCS = new TaskCompletionSource<bool>();

                        await framesQueue.FinishAsync();
                        framesQueue = new AsyncProcessingQueue<Experiments.ExperimentFrame>(f => Task.Run(() => PrepareFrameAnalysis(f)));
                        framesQueue.Start();

                        // Skipped if the capture has ended meanwhile, because the final analysis
                        // covers that data.
                        if (!capture.IsCompleted)
                        {
                            try
                            {
                                await Task.Run(() => { CreateAnalysis(cancel, false); });
                            }
                            catch(Exception e)
                            {
                                // A failed preview is logged and the loop goes on waiting for the
                                // next time point.
                                Console.WriteLine("Assay: Ongoing analysis: Caught error creating intermediate analysis: " + e.ToString());
                            }
                        }
                    }
                    else
                    {
                        // Sleeps until the capture ends or a time point is signalled.
                        await Task.WhenAny(capture, newTimepointTCS.Task);
                    }
                }

                // Drains frames that arrived after the last signalled time point.
                await framesQueue.FinishAsync();
            }
            catch(Exception e)
            {
                Console.WriteLine("Assay: Ongoing analysis: Unhandled error: " + e.ToString());
                // Rethrown after logging; RunAnalysisAsync catches it and still runs the final
                // analysis.
                throw;
            }
            finally
            {
                mCaptureSetup.TimePointReady -= timePointReady;
                newFramesSubscription.Dispose();
                Console.WriteLine("Assay: Ongoing analysis: Task exiting at " + DateTime.Now.ToString() + ".");
            }
        }

        private async Task AnalyzeFinalAsync(CancellationToken cancel)
        {
            // The final analysis needs one of these three completion statuses and at least one
            // captured frame; any other status means no final analysis is made.
            if((mExperiment.CaptureSummary.LastCaptureStatus == Experiments.Experiment.CaptureStatuses.FullyCompleted)
                || (mExperiment.CaptureSummary.LastCaptureStatus == Experiments.Experiment.CaptureStatuses.PartiallyCompleted)
                || (mExperiment.CaptureSummary.LastCaptureStatus == Experiments.Experiment.CaptureStatuses.CompletedWithAlterations))
            {
                if(mExperiment.Data.AllFrames.Any())
                {
                    await Task.Run(() => { CreateAnalysis(cancel, true); });
                }
            }
        }

        /// <summary>
        /// Stores the frame's image quality as an int, then computes analysis data with default
        /// settings. Exceptions are only logged, so one bad frame does not stop the queue.
        /// </summary>
        private void PrepareFrameAnalysis(Experiments.ExperimentFrame frame)
        {
            try
            {
                // calculate quality for frame
                ImageQuality imageQuality = mQualityHandler.CalculateQuality(frame.Frame);
                frame.Frame.SaveQualityValue((int)imageQuality);

                // calculate analysis data
                FrameAnalysisSettings frameAnalysisSettings = mFrameAnalysis.GetDefaultSettings(frame.Frame);
                mFrameAnalysis.ProvideData(frame, frameAnalysisSettings, true);
                
                Console.WriteLine("Assay: Analysis of image " + frame.StorageID.ToString() + " (timeindex " + frame.TimeIndex.ToString() + ") completed at " + DateTime.Now.ToString() + ".");
            }
            catch(Exception e)
            {
                Console.WriteLine("Assay: Warning, exception during analysis of image: " + e);
            }
        }

        /// <summary>
        /// Builds a new analysis object each time and writes the settings it used back into the
        /// frames. It then stores the result in one shared document, so each preview and the final
        /// analysis overwrite that same document.
        /// </summary>
        private void CreateAnalysis(CancellationToken cancel, bool final)
        {
            Console.WriteLine("Assay: Creating analysis " + (final ? "(final)" : "(preview)") + " at " + DateTime.Now.ToString() + ".");

            var analysisObj = this.RunNewAnalysis(cancel);
            analysisObj.IsPreview = !final;

            // Store settings used in analysis back into frames 
            // (so they are persistent with the experiment, e.g. for later re-use)
            foreach((var frame, var frameSettings) in analysisObj.GetUsedFrameSettings())
            {
                // Copied so that changing WithCells does not alter the settings held by the
                // analysis object.
                var settings = frameSettings.Copy();
                settings.WithCells = false;
                var analysisData = analysisObj.FrameAnalysisProvide.ProvideData(frame, settings, true);

                // Frames with no analysis data get no saved segmentation.
                if(analysisData != null)
                {
                    // store the optimized settings
                    frame.Frame.SaveSegmentation(analysisData.Settings.SegmentationSettings, 
                        analysisData.CellCount,
                        analysisData.EdgeCellCount,
                        analysisData.ConfluencyPercent);
                }
            }
            

            // Only the first call creates and opens the document; later calls reuse it and just
            // replace its Analysis.
            if (mAnalysisDocument == null)
            {
                var analysisType = mAnalysisFactory.GetDefaultAnalysisType(mExperiment);

                mAnalysisDocument = mAnalysisStore.NewDocument();
                mAnalysisDocument.AnalysisType = analysisObj.AnalysisType;
                mAnalysisDocument.Name = Applications.AnalysisInfo.FromType(analysisObj.AnalysisType).NameShort;
                mAnalysisDocument.CreateTime = DateTime.Now;

                mDocumentHandle = mAnalysisDocument.Open();
            }
            mAnalysisDocument.IsPreview = analysisObj.IsPreview;
            mAnalysisDocument.Analysis = analysisObj;
            // Saved on every call, so storage always holds the latest preview or final result.
            mAnalysisDocument.SaveToStorage(cancel, null);
            
            // The document is added to the store only once, and DefaultAnalysisCreated is posted
            // only for that first add.
            if(!mAnalysisStore.Analyses.Contains(mAnalysisDocument))
            {
                mAnalysisStore.Add(mAnalysisDocument);
                mEventsContext.Post(delegate { DefaultAnalysisCreated?.Invoke(); });
            }
        }

        /// <summary>
        /// Creates an analysis of the factory's default type for this experiment. If setup fails,
        /// the partly built object is disposed before the exception is rethrown.
        /// </summary>
        private Analysis.AnalysisBase RunNewAnalysis(CancellationToken cancel)
        {
            Analysis.AnalysisBase result = null;
            try
            {
                var analysisType = mAnalysisFactory.GetDefaultAnalysisType(mExperiment);
                result = mAnalysisFactory.CreateAnalysis(analysisType);
                result.AddExperiment(mExperiment);
                result.SetupNew(cancel);
            }
            catch
            {
                result?.Dispose();
                throw;
            }

            return result;
        }

        /// <summary>
        /// Opens its own storage handle, because RunAnalysisAsync may already have closed its
        /// handle. The log reader from the provider is disposed after it is written. Failures are
        /// only logged, and Close receives -1 if Open threw.
        /// </summary>
        private async Task SaveCaptureLogAsync()
        {
            int handle = -1;

            try
            {
                await Task.Run(() =>
                {
                    handle = mExperiment.Storage.Open();
                    using (var log = mAppLogProvide())
                    {
                        mExperiment.Storage.SaveCaptureLog(log);
                    }
                });
            }
            catch(Exception e)
            {
                Console.WriteLine("Assay: Failed to save capture log: " + e);
            }
            finally
            {
                mExperiment.Storage.Close(handle);
            }
        }

        /// <summary>
        /// Posted at most once per assay, when the analysis document is first added to the store.
        /// </summary>
        public event Action DefaultAnalysisCreated;

        #endregion
    }
}
