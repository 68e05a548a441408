/*
 * Runs one pattern capture of an experiment on an instrument. SchedulePatternCaptureAsync checks
 * the take setup, estimates one batch's duration and keeps the resulting setup. RunCaptureAsync
 * needs that setup: it rebuilds the experiment's positions from the pattern, marks the capture as
 * running and hands the loop to PatternCaptureHandler. The handler waits for, captures, delays or
 * skips each batch and stores every frame through the experiment's storage. The final capture
 * status is chosen from the handler's flags and saved before the storage handle is given back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;
using RENRIVAN.Capture.Feed;
using RENRIVAN.Capture.ImageCapture;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.ExperimentRuntime
{
    /// <summary>
    /// Runs the capture of an experiment on an instrument: every batch of the pattern take setup
    /// captures each pattern position, stores the frames in the experiment's database and
    /// announces the finished timepoint.
    /// </summary>
    public class ExperimentRun
    {
        /// <summary>
        /// The scheduled capture: the take setup and its batches. TimePointReady is raised with
        /// the time index after each captured batch.
        /// </summary>
        public class PatternCaptureSetup
        {
            public PatternTakeSetup TakeSetup { get; }
            public int NumberOfBatches { get; }
            public TimeSpan EstimatedBatchDuration { get; }

            public event Action<int> TimePointReady;

            public PatternCaptureSetup(PatternTakeSetup takeSetup, TimeSpan estimatedBatchDuration)
            {
                TakeSetup = takeSetup;
                // Copied once here, so later changes to the take setup's batch count are not seen
                // through this object.
                NumberOfBatches = takeSetup.NumberOfBatches;
                EstimatedBatchDuration = estimatedBatchDuration;
            }

            internal void NotifyTimePointReady(int timeIndex)
            {
                // Called by the handler after each captured batch with the zero-based batch index;
                // skipped batches raise nothing.
                TimePointReady?.Invoke(timeIndex);
            }
        }

        private readonly Experiment mExperiment;
        private readonly IHoloMonitorM4 mInstrument;
        /// <summary>
        /// Set by SchedulePatternCaptureAsync and required by RunCaptureAsync; scheduling again
        /// replaces it.
        /// </summary>
        private PatternCaptureSetup mSetup;

        /// <summary>
        /// Raised once the experiment is stored and its capture begins.
        /// </summary>
        public event Action CaptureStart;

        public ExperimentRun(Experiment experiment, IHoloMonitorM4 instrument)
        {
            mExperiment = experiment;
            mInstrument = instrument;
        }

        /// <summary>
        /// Checks the take setup and estimates how long one batch takes. Throws when the
        /// experiment has no vessel, no pattern take setup or no positions.
        /// </summary>
        public Task<PatternCaptureSetup> SchedulePatternCaptureAsync()
        {
            // The checks and the estimate run on a thread-pool thread; any exception surfaces
            // through the returned task.
            return Task.Run(() =>
            {
                // The vessel is checked before the handler is built, because the handler's
                // constructor and CreateCapture read the experiment's vessel.
                var takeSetup = mExperiment.TakeSetup as PatternTakeSetup ?? throw new InvalidOperationException("No pattern take setup");
                if (mExperiment.Vessel == null)
                {
                    throw new InvalidOperationException("No vessel selected");
                }
                if (!takeSetup.Pattern.Any())
                {
                    throw new InvalidOperationException("No capture positions");
                }
                // Built with no setup, so this handler only estimates and never raises
                // TimePointReady.
                var captures = new PatternCaptureHandler(this, takeSetup, null);
                return mSetup = new PatternCaptureSetup(takeSetup, captures.EstimateBatchDuration());
            });
        }

        /// <summary>
        /// Captures all batches. The capture status is stored whatever the outcome; a cancel ends
        /// the run after the current image and is then rethrown.
        /// </summary>
        public async Task RunCaptureAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (mSetup == null)
            {
                throw new InvalidOperationException("Capture not scheduled");
            }

            // A negative handle means there is no database or it could not be brought online;
            // nothing has been changed at this point.
            int handle = mExperiment.Storage.Open();
            if (handle < 0)
            {
                throw new InvalidOperationException("Could not open the experiment storage");
            }

            var handler = new PatternCaptureHandler(this, mSetup.TakeSetup, mSetup);
            try
            {
                // Positions are rebuilt from the pattern with their experiment set. ExecuteAsync
                // captures these positions, not the pattern, and Save writes them as the Positions
                // element.
                mExperiment.Data.Positions.Clear();
                foreach (var p in mSetup.TakeSetup.Pattern)
                {
                    mExperiment.Data.Positions.Add(new FramePosition(p.ID, p.WellID, p.NumberInWell, p.OffsetX, p.OffsetY, p.OffsetZ) { Experiment = mExperiment });
                }
                // Saved before CaptureStart is raised, so the stored file reads Capturing for as
                // long as the run lasts.
                mExperiment.CaptureSummary.LastCaptureStatus = Experiment.CaptureStatuses.Capturing;
                mExperiment.Storage.Save();
                CaptureStart?.Invoke();

                // A cancel does not leave this call as an exception: the handler catches it and
                // only sets its forced-end flag.
                await handler.ExecuteAsync(cancel, progress);

                // Forced end is checked first, so a cancelled run that was also delayed or skipped
                // batches is still PartiallyCompleted or Aborted.
                if (handler.WasCompletedWithForcedEnd())
                {
                    // PartiallyCompleted if the experiment data holds at least one frame,
                    // otherwise Aborted.
                    mExperiment.CaptureSummary.LastCaptureStatus = mExperiment.Data.AllFrames.Any()
                        ? Experiment.CaptureStatuses.PartiallyCompleted : Experiment.CaptureStatuses.Aborted;
                }
                else if (handler.WasCompletedWithDelay() || handler.WasCompletedWithSkippedBatches())
                {
                    mExperiment.CaptureSummary.LastCaptureStatus = Experiment.CaptureStatuses.CompletedWithAlterations;
                }
                else
                {
                    mExperiment.CaptureSummary.LastCaptureStatus = Experiment.CaptureStatuses.FullyCompleted;
                }
            }
            catch
            {
                // Any other failure, including one from the status branches above, is stored as
                // Failed and then rethrown.
                mExperiment.CaptureSummary.LastCaptureStatus = Experiment.CaptureStatuses.Failed;
                throw;
            }
            finally
            {
                // The nested finally closes the storage handle even when the final Save throws.
                try
                {
                    mExperiment.Storage.Save();
                }
                finally
                {
                    mExperiment.Storage.Close(handle);
                }
            }

            // The cancel is rethrown only here, after the status has been saved and the storage
            // closed.
            cancel.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Captures the batches of a pattern take setup, waiting for each batch's start time. A
        /// batch that starts late counts as delayed; one that could only start after the next
        /// batch's start is skipped.
        /// </summary>
        private class PatternCaptureHandler : ICaptureHandler
        {
            private readonly ExperimentRun mRun;
            private readonly PatternTakeSetup mTakeSetup;
            private readonly PatternCaptureSetup mSetup;
            private readonly StageVesselTranslation mTranslation;
            private readonly SafeMoveRoute mRoute;
            /// <summary>
            /// Caches the database group for each well ID, so ExperimentProject.GetGroup is called
            /// once per well during a run.
            /// </summary>
            private readonly Dictionary<int, ModelGroup> mGroups = new Dictionary<int, ModelGroup>();
            /// <summary>
            /// Set when a cancel ends ExecuteAsync; read by RunCaptureAsync.
            /// </summary>
            private bool mForcedEnd;
            /// <summary>
            /// Set when any batch started more than one second after its due time.
            /// </summary>
            private bool mDelayed;
            /// <summary>
            /// Set when at least one batch was skipped.
            /// </summary>
            private bool mSkipped;

            public PatternCaptureHandler(ExperimentRun run, PatternTakeSetup takeSetup, PatternCaptureSetup setup)
            {
                mRun = run;
                mTakeSetup = takeSetup;
                mSetup = setup;
                var instrument = run.mInstrument;
                // The translation and route are shared by every capture this handler creates.
                mTranslation = new StageVesselTranslation(instrument.GetStage(), run.mExperiment.Vessel, instrument.HardwareM4.StageToBodyPosition.Position);
                mRoute = new SafeMoveRoute { Translation = mTranslation };
            }

            public bool WasCompletedWithForcedEnd() { return mForcedEnd; }

            public bool WasCompletedWithDelay() { return mDelayed; }

            public bool WasCompletedWithSkippedBatches() { return mSkipped; }

            public TimeSpan EstimateBatchDuration()
            {
                var total = TimeSpan.Zero;
                // Starts from where the stage is now and chains each capture's estimated end
                // position into the next estimate, so stage travel between positions is counted.
                var stagePosition = mRun.mInstrument.GetStage().CurrentPosition;
                foreach (var position in mTakeSetup.Pattern)
                {
                    // Batch 0 decides which fluorescence channels are assumed, so the estimate
                    // follows the first batch's capture types.
                    var capture = CreateCapture(position, 0);
                    total += capture.EstimateCaptureTime(stagePosition);
                    stagePosition = capture.EstimateStageEndPosition();
                }
                return total;
            }

            public async Task ExecuteAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
            {
                var experiment = mRun.mExperiment;
                var pg = new ProgressGenerator(progress);
                int batches = mTakeSetup.NumberOfBatches;
                // One tick for each image of each batch. For example, 3 batches of 4 positions
                // give 12 ticks.
                pg.PrepareTicks(batches * mTakeSetup.Pattern.Count, 100);
                // Batch times count from the start of this call, not from scheduling.
                DateTime start = DateTime.Now;

                try
                {
                    for (int batch = 0; batch < batches; batch++)
                    {
                        DateTime due = start + mTakeSetup.GetBatchStart(batch);
                        DateTime now = DateTime.Now;
                        if (due > now)
                        {
                            pg.Report("Waiting for timepoint " + (batch + 1) + "/" + batches);
                            // A cancel during the wait throws TaskCanceledException, which is an
                            // OperationCanceledException and is caught below.
                            await Task.Delay(due - now, cancel);
                        }
                        else if (batch > 0 && now > start + mTakeSetup.GetBatchStart(batch + 1) && batch < batches - 1)
                        {
                            mSkipped = true;
                            pg.Tick(mTakeSetup.Pattern.Count);
                            continue;
                        }
                        else if (now - due > TimeSpan.FromSeconds(1))
                        {
                            mDelayed = true;
                        }

                        int number = 0;
                        // A snapshot of the positions, so changes to the list during the batch do
                        // not affect the loop.
                        var positions = experiment.Data.Positions.ToList();
                        foreach (var position in positions)
                        {
                            // Checked before each image, so a cancel lets the current image finish
                            // and be stored.
                            cancel.ThrowIfCancellationRequested();
                            pg.Report("Timepoint " + (batch + 1) + "/" + batches + ", image " + (++number) + "/" + positions.Count);
                            await CaptureAndStoreAsync(position, batch, cancel);
                            pg.Tick();
                        }

                        // The batch count is saved after every batch, so the stored file shows
                        // progress even if the run later fails.
                        experiment.CaptureSummary.NumberOfCapturedBatches++;
                        experiment.Storage.Save();
                        mSetup?.NotifyTimePointReady(batch);
                    }
                }
                catch (OperationCanceledException)
                {
                    mForcedEnd = true;
                }
                pg.Report(100);
            }

            private async Task CaptureAndStoreAsync(FramePosition position, int batch, CancellationToken cancel)
            {
                var experiment = mRun.mExperiment;
                var instrument = mRun.mInstrument;
                var capture = CreateCapture(position, batch);
                await capture.CaptureAsync(cancel);

                var flsCapture = capture as FluorescenceAndPhaseImageCapture;
                // True for a holographic-only capture, and for a fluorescence capture unless it
                // skips the holographic image.
                bool holographic = flsCapture == null || !flsCapture.SkipHoloCapture;
                if (holographic)
                {
                    await capture.ProcessAsync(cancel);
                }

                var well = position.Position.Well;
                var lister = ModelDatabaseLister.ListerForDatabase(experiment.Storage.Database);
                if (!mGroups.TryGetValue(well.ID, out ModelGroup group))
                {
                    // GetGroup finds the well's group in the experiment's project by the well
                    // name, creating the project and group when missing.
                    mGroups[well.ID] = group = ExperimentProject.GetGroup(experiment, lister, well.Name);
                }

                // A serial number that is not an integer leaves 0.
                int.TryParse(instrument.SerialNumber, out int serial);
                // Without a motorized stage, null is parsed, which fails and leaves a stage serial
                // of 0.
                int.TryParse(instrument.HasMotorizedStage ? instrument.GetStage().SerialNumber : null, out int stageSerial);
                var stagePosition = capture.CapturePosition;
                // A null frame from the database throws, so a frame that was not created never
                // reaches the frame list.
                var frame = group.CreateNewFrame(capture.CapturedAt, string.Empty, experiment.GUID, batch, experiment.Vessel.Name, well.ID,
                    stagePosition.X, stagePosition.Y, stagePosition.Z, position.NumberInWell, ProductCodes.M4, serial, stageSerial)
                    ?? throw new InvalidOperationException("Could not store the frame");

                if (holographic)
                {
                    var feedSettings = new ImageFeedSettings();
                    // The refractive indices come from a freshly constructed ImageFeedSettings.
                    frame.SaveNewHolographicChannel(capture.Image, capture.ReconstructResult, 0, feedSettings.RefIndexMedium, feedSettings.RefIndexObject);
                }
                if (flsCapture?.FlschannelA != null)
                {
                    frame.SaveNewFluorescenceChannel(flsCapture.FlschannelA, true, flsCapture.ExposureTime);
                }
                if (flsCapture?.FlschannelB != null)
                {
                    frame.SaveNewFluorescenceChannel(flsCapture.FlschannelB, false, flsCapture.ExposureTime);
                }

                // Checked before AddFrame appends this frame, so the first-frame time is set only
                // when the experiment data holds no frame yet.
                if (!experiment.Data.AllFrames.Any())
                {
                    experiment.CaptureSummary.FirstFrameCapturedAt = capture.CapturedAt;
                }
                experiment.CaptureSummary.LastFrameCapturedAt = capture.CapturedAt;
                experiment.CaptureSummary.StorageSizeKb += frame.GetStorageSizeKb();
                // Added last, after every channel is saved, so NewFrames subscribers receive a
                // complete frame.
                experiment.Storage.AddFrame(frame, batch, position);
            }

            /// <summary>
            /// A fluorescence capture where the batch takes fluorescence or no holographic image,
            /// otherwise a holographic one; focused at the ideal focus of the well.
            /// </summary>
            private SinglePhaseImageCapture CreateCapture(FramePosition position, int batch)
            {
                var instrument = mRun.mInstrument;
                // First throws if the vessel has no well with the position's well ID.
                var well = mRun.mExperiment.Vessel.GetAllWells().First(w => w.ID == position.WellID);
                var holderPosition = well.WellOffsetToHolderPosition(new Point3D(position.OffsetX, position.OffsetY, 0));
                // Depth is the well's ideal focus for the objective's working distance plus the
                // position's own Z offset.
                holderPosition.Z = mTranslation.IdealFocusOffsetHolder(well, instrument.HardwareM4.ObjectiveWorkingDistanceMm) + position.OffsetZ;

                // Channel A needs the fluorescence module, and channel B needs multiple
                // fluorescence channels, before the take setup is asked about the batch.
                bool flsA = instrument.HasFluorescenceModule && mTakeSetup.CapturesFlsA(batch);
                bool flsB = instrument.HasMultipleFluorescenceChannels && mTakeSetup.CapturesFlsB(batch);
                SinglePhaseImageCapture capture;
                // The fluorescence capture type is also used when holographic capture is off, so
                // that a fluorescence-only batch still has a capture object.
                if (flsA || flsB || !mTakeSetup.HolographicCapture)
                {
                    capture = new FluorescenceAndPhaseImageCapture(instrument.GetHolographicChannel(), instrument.GetFluorescenceChannel(), instrument.GetStage(), mRoute,
                        flsA, flsB, instrument.HardwareM4.FlsModule)
                    {
                        SkipHoloCapture = !mTakeSetup.HolographicCapture,
                        AutoFocusEnabled = mTakeSetup.FlsAutoFocus
                    };
                }
                else
                {
                    capture = new SingleCorrectionalPhaseImageCapture(instrument.GetHolographicChannel(), instrument.GetStage(), mRoute);
                }
                // The holder position is converted to stage coordinates; CaptureAndStoreAsync
                // later records the capture's position when it creates the frame.
                capture.CapturePosition = mTranslation.VesselConfigToStage(holderPosition);
                return capture;
            }
        }
    }
}
