/*
 * Runs whole-experiment storage jobs: loading, saving, deleting, measuring storage size, rewriting
 * frames, and removing chosen timepoints or positions. Most of them go through WithOpenStorage,
 * which opens the experiment storage, runs the work and closes it again even when the work throws.
 * The long jobs check the cancellation token before each frame and spread progress ticks over the
 * frames. The frame-deleting jobs share DeleteFrames, which keeps the database, the in-memory
 * frame list and the storage frame list in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// Storage operations on whole experiments. Each opens the experiment's storage for the time
    /// of the operation.
    /// </summary>
    public static class ExperimentUtils
    {
        public static void LoadFromStorage(Experiment experiment)
        {
            WithOpenStorage(experiment, () => experiment.Storage.Load());
        }

        public static void SaveToStorage(Experiment experiment)
        {
            WithOpenStorage(experiment, () => experiment.Storage.Save());
        }

        /// <summary>
        /// Deletes the experiment with its images and results from its database.
        /// </summary>
        public static void Delete(Experiment experiment, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var database = experiment.Storage.Database;
            // This opens the database itself with Open(true), not the experiment storage. The
            // handle is closed in the finally block even when the deletion is cancelled or fails.
            int handle = database.Open(true);
            try
            {
                ModelDatabaseLister.ListerForDatabase(database).DeleteExperiment(experiment, cancel, progress);
            }
            finally
            {
                database.Close(handle);
            }
        }

        /// <summary>
        /// Sums the storage size of all frames into the capture summary and saves it.
        /// </summary>
        public static void UpdateStorageSize(Experiment experiment, CancellationToken cancel, IProgress<int> progress)
        {
            WithOpenStorage(experiment, () =>
            {
                var pg = new ProgressGenerator(progress);
                var frames = experiment.Data.AllFrames.ToList();
                // Math.Max keeps at least one tick, so with zero frames one tick is still prepared
                // over 0 to 95. The closing Report(100) then finishes the bar.
                pg.PrepareTicks(Math.Max(frames.Count, 1), 95);
                // Holds the total in kB as an unsigned sum of the per-frame sizes.
                uint sizeKb = 0;
                foreach (var frame in frames)
                {
                    cancel.ThrowIfCancellationRequested();
                    sizeKb += frame.Frame.GetStorageSizeKb();
                    pg.Tick();
                }
                experiment.CaptureSummary.StorageSizeKb = sizeKb;
                // The summary is saved while the storage opened by WithOpenStorage is still open.
                experiment.Storage.Save();
                pg.Report(100);
            });
        }

        /// <summary>
        /// Rewrites every frame in the current storage format, then updates the storage size.
        /// </summary>
        public static void CompressStorage(Experiment experiment, CancellationToken cancel, IProgress<int> progress)
        {
            var pg = new ProgressGenerator(progress);
            WithOpenStorage(experiment, () =>
            {
                var frames = experiment.Data.AllFrames.ToList();
                // The ticks stop at 90, which leaves the rest of the range to the size pass run
                // below.
                pg.PrepareTicks(Math.Max(frames.Count, 1), 90);
                foreach (var frame in frames)
                {
                    cancel.ThrowIfCancellationRequested();
                    frame.Frame.SaveToNewStorageFormat();
                    pg.Tick();
                }
            });
            // This runs after the storage has been closed, and UpdateStorageSize opens it again.
            // Its progress is taken from pg and runs up to 100.
            UpdateStorageSize(experiment, cancel, pg.ObserveTo(100).NewIntProgress());
        }

        /// <summary>
        /// Deletes all frames of the given time indices. The remaining frames keep their indices.
        /// </summary>
        public static void DeleteTimepoints(Experiment experiment, IEnumerable<int> timepoints, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // The set drops duplicate indices and gives fast lookups inside the per-frame
            // predicate.
            var indices = new HashSet<int>(timepoints);
            DeleteFrames(experiment, f => indices.Contains(f.TimeIndex), cancel, progress);
        }

        /// <summary>
        /// Deletes all frames of the given positions and the positions themselves.
        /// </summary>
        public static void DeletePositions(Experiment experiment, IEnumerable<int> positionIDs, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var ids = new HashSet<int>(positionIDs);
            // Frames go first. If this throws on cancel, the positions stay in the list and this
            // second save is skipped.
            DeleteFrames(experiment, f => ids.Contains(f.Position.ID), cancel, progress);
            experiment.Data.Positions.RemoveAll(p => ids.Contains(p.ID));
            WithOpenStorage(experiment, () => experiment.Storage.Save());
        }

        private static void DeleteFrames(Experiment experiment, Func<ExperimentFrame, bool> which, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var pg = new ProgressGenerator(progress);
            WithOpenStorage(experiment, () =>
            {
                var lister = ModelDatabaseLister.ListerForDatabase(experiment.Storage.Database);
                // ToList takes a snapshot because the loop removes items from AllFrames while it
                // runs.
                var frames = experiment.Data.AllFrames.Where(which).ToList();
                pg.PrepareTicks(Math.Max(frames.Count, 1), 95);
                try
                {
                    foreach (var frame in frames)
                    {
                        cancel.ThrowIfCancellationRequested();
                        lister.DeleteFrame(frame.Frame);
                        experiment.Data.AllFrames.Remove(frame);
                        // The matching storage entry is found by comparing its GUID with the
                        // frame's StorageID.
                        experiment.Storage.FrameList.RemoveAll(e => e.GUID == frame.StorageID);
                        pg.Tick();
                    }
                }
                finally
                {
                    // Saved also after a cancel, so the file lists only the frames still there.
                    experiment.Storage.Save();
                    pg.Report(100);
                }
            });
        }

        private static void WithOpenStorage(Experiment experiment, Action action)
        {
            int handle = experiment.Storage.Open();
            // On a negative handle the action never runs and Close is not called.
            if (handle < 0)
            {
                throw new InvalidOperationException("Could not open the experiment storage");
            }
            try
            {
                action();
            }
            finally
            {
                // Closing in finally releases the handle even when the action throws, including on
                // cancellation.
                experiment.Storage.Close(handle);
            }
        }
    }
}
