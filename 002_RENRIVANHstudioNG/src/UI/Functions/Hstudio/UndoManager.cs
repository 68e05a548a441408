/*
 * Keeps a bounded stack of snapshots of a TrackingAnalysis so tracking edits can be rolled back
 * one step at a time. Commit records the analysis name, edge-cell flag, frame GUIDs, copies of
 * tracks, mitoses and apoptoses, cloned corrections and ignored issues, and the unsaved-changes
 * flag. Undo pops the newest snapshot, reloads its frames by GUID, resegments them, restores the
 * tracking result, rebuilds the cell track list, and puts back corrections and ignored issues
 * before PostSegmentation. CanUndo is computed, so every change to the stack raises its
 * notification by hand.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class UndoManager : VMBase
    {
        /// <summary>
        /// False while an undo is running even if snapshots remain, so a bound command cannot start
        /// a second undo.
        /// </summary>
        public bool CanUndo { get { return mUndoObjects.Any() && !UndoOngoing; } }
        public bool UndoOngoing { get; set; }
        /// <summary>
        /// The oldest snapshot is at index 0 and the newest is at the end.
        /// </summary>
        private List<UndoObject> mUndoObjects;

        public UndoManager()
        {
            mUndoObjects = new List<UndoObject>();
            // Commit trims to this cap. For example, the eleventh commit removes the snapshot at
            // index 0, which leaves the ten newest.
            this.MaxNoUndos = 10;
        }

        public int MaxNoUndos { get; private set; }

        public void Commit(TrackingAnalysis trackingAnalysis)
        {
            UndoObject undoObject = new UndoObject();
            undoObject.AnalysisName = trackingAnalysis.Name;
            undoObject.IncludeEdgeCells = trackingAnalysis.IncludeEdgeCells;
            undoObject.FrameGuids.Clear();
            foreach (ModelFrame frame in trackingAnalysis.TrackingAlgorithm.Frames)
            {
                undoObject.FrameGuids.Add(frame.GUID);
            }

            undoObject.TrackingResult = new TrackResult();
            // These copies are shallow: the dictionaries and list are new, but each track's List
            // value is the same instance as in the live result.
            var tracksCopy = new Dictionary<int, List<Tuple<int, int>>>(trackingAnalysis.TrackingAlgorithm.TrackingResult.Tracks);
            var mitosesCopy = new Dictionary<int, Tuple<int, int>>(trackingAnalysis.TrackingAlgorithm.TrackingResult.Mitoses);
            var apoptosesCopy = new List<int>(trackingAnalysis.TrackingAlgorithm.TrackingResult.Apoptoses);

            undoObject.TrackingResult.Tracks = tracksCopy;
            undoObject.TrackingResult.Mitoses = mitosesCopy;
            undoObject.TrackingResult.Apoptoses = apoptosesCopy;

            undoObject.Corrections = new List<TrackCorrection>();
            // Corrections and ignored issues are cloned item by item, so later edits to the live
            // objects do not alter the snapshot.
            trackingAnalysis.TrackingAlgorithm.TrackCorrections.Corrections.ForEach(c => undoObject.Corrections.Add((TrackCorrection)c.Clone()));

            undoObject.IgnoredIssues = new List<IgnoredIssue>();
            trackingAnalysis.TrackingAlgorithm.IgnoredIssues.ForEach(i => undoObject.IgnoredIssues.Add((IgnoredIssue)i.Clone()));

            undoObject.HasUnsavedChanges = trackingAnalysis.HasUnsavedChanges;
            mUndoObjects.Add(undoObject);
            if (mUndoObjects.Count > MaxNoUndos)
            {
                mUndoObjects.RemoveAt(0);
            }

            NotifyPropertyChanged("CanUndo");
        }

        public void FlushUndos()
        {
            mUndoObjects.Clear();
            NotifyPropertyChanged("CanUndo");
        }

        public void Undo(TrackingAnalysis trackingAnalysis, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // A call made while an undo is running returns without effect. Last() throws on an
            // empty stack before the try block is reached, so callers should check CanUndo first.
            if (!UndoOngoing)
            {
                UndoOngoing = true;
                ProgressGenerator progGen = new ProgressGenerator(progress);

                UndoObject undoObject = mUndoObjects.Last();
                // The snapshot is popped before any work starts. The catch block pushes it back on
                // failure or cancellation so the step can be tried again.
                mUndoObjects.Remove(undoObject);
                try
                {

                trackingAnalysis.Name = undoObject.AnalysisName;
                trackingAnalysis.IncludeEdgeCells = undoObject.IncludeEdgeCells;
                // Frames are fetched again by GUID and segmented before tracks are restored.
                // CreateCellTrackList runs only after LoadTracks has put the saved result in
                // place.
                var frames = LoadFrames(undoObject, trackingAnalysis.DatabaseLister);
                trackingAnalysis.TrackingAlgorithm.RemoveAllFrames();
                trackingAnalysis.TrackingAlgorithm.AddFrames(frames);

                // Segmentation is observed up to 90 and building the track list up to 100 on the
                // same progress generator.
                trackingAnalysis.DoSegmentations(trackingAnalysis.TrackingAlgorithm, cancel, progGen.ObserveTo(90).NewIntProgress());
                cancel.ThrowIfCancellationRequested();

                LoadTracks(undoObject, trackingAnalysis.TrackingAlgorithm);

                trackingAnalysis.TrackingAlgorithm.CreateCellTrackList(cancel, progGen.ObserveTo(100).NewIntProgress());

                trackingAnalysis.TrackingLoaded = true;
                trackingAnalysis.TrackingAlgorithm.TrackCorrections.Corrections.Clear();
                undoObject.Corrections.ForEach(c => trackingAnalysis.TrackingAlgorithm.TrackCorrections.Corrections.Add((TrackCorrection)c.Clone()));

                trackingAnalysis.TrackingAlgorithm.IgnoredIssues.Clear();
                undoObject.IgnoredIssues.ForEach(i => trackingAnalysis.TrackingAlgorithm.IgnoredIssues.Add((IgnoredIssue)i.Clone()));


                trackingAnalysis.TrackingAlgorithm.PostSegmentation();

                trackingAnalysis.TrackingLoaded = true;
                // Restores the saved flag on both the analysis and its algorithm, so undoing back
                // to a saved state clears the dirty mark.
                trackingAnalysis.HasUnsavedChanges = trackingAnalysis.TrackingAlgorithm.HasChanges = undoObject.HasUnsavedChanges;
                UndoOngoing = false;
                progGen.Report(100);
                }
                catch
                {
                    mUndoObjects.Add(undoObject);
                    throw;
                }
                finally
                {
                    UndoOngoing = false;
                    NotifyPropertyChanged("CanUndo");
                }
            }
        }

        private List<ModelFrame> LoadFrames(UndoObject undoObject, ModelDatabaseLister databaseLister)
        {
            var result = new List<ModelFrame>();

            foreach (Guid guid in undoObject.FrameGuids)
            {
                var frame = databaseLister.GetFrame(guid);
                // A GUID that no longer resolves to a frame is skipped, so the restored analysis
                // can have fewer frames than when it was committed.
                if (frame != null)
                {
                    result.Add(frame);
                }
            }
            return result;
        }

        private void LoadTracks(UndoObject undoObject, TrackingAlgorithm algorithm)
        {
            // Copies again so the algorithm never holds the snapshot's own dictionaries and list.
            // This matters because a later failure puts the snapshot back on the stack.
            var tracksCopy = new Dictionary<int, List<Tuple<int, int>>>(undoObject.TrackingResult.Tracks);
            var mitosesCopy = new Dictionary<int, Tuple<int, int>>(undoObject.TrackingResult.Mitoses);
            var apoptosesCopy = new List<int>(undoObject.TrackingResult.Apoptoses);
            algorithm.TrackingResult.Tracks = tracksCopy;
            algorithm.TrackingResult.Mitoses = mitosesCopy;
            algorithm.TrackingResult.Apoptoses = apoptosesCopy;
        }
    }
}
