/*
 * Keeps a chronologically ordered set of frames and tracked cells. It runs a tracking pass through
 * a TrackingHandler and turns the output into cell tracks, trees of tracked cells, per-frame
 * motion statistics and a TrackingResult. Perform runs Setup (object counts, scores, pre-tracking
 * corrections) and then Track (handler run, raw result, mCellTracks); it does not build the
 * result. UpdateResult then rebuilds the cell-to-track map, resolves cells claimed by several
 * tracks, replays post-tracking corrections, re-links tracked cells and recomputes statistics,
 * issues and Result. The user edit methods mostly record TrackCorrection objects and set
 * HasChanges; corrections are always replayed in DateTime order. FrameCellIdMappings must be
 * filled by UpdateFrameCellIdMappings (called from PostSegmentation) before Setup, because the
 * object counts and the track-list building both index it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using static RENRIVAN.HstudioNG.Models.Legacy.ModelFrames;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio {
    public class TrackingAlgorithm {

        #region Member
        /// <summary>
        /// Created once in the constructor and reused; Track calls Setup, Track and the result
        /// getters on it, then DeleteTrackingOutput once the output has been copied into
        /// mTrackResult.
        /// </summary>
        TrackingHandler mTrackingHandler;

        /// <summary>
        /// Raised from the HasChanges setter only when the stored value actually flips, so repeated
        /// edits raise it once.
        /// </summary>
        public event Action<bool> HasChangesChanged;

        public int mLatestTrackedCellIndex = 0;
        /// <summary>
        /// Maps each model cell to the IDs of every cell track that passes through it; more than
        /// one ID marks a cell claimed by competing tracks, which FilterCellTracks reduces. Rebuilt
        /// from scratch by BuildModelCellTrackDictionary.
        /// </summary>
        public Dictionary<ModelCell, List<int>> mModelCellTrackIds;
        /// <summary>
        /// Cell tracks keyed by the tracker's track ID, rebuilt by CreateCellTrackList and then
        /// trimmed or split by ResolveTrack and by post-tracking corrections.
        /// </summary>
        private Dictionary<int, CellTrack> mCellTracks;

        /// <summary>
        /// Raw tracker output: Tracks maps a track ID to (track frame ID, track cell ID) pairs,
        /// Mitoses maps a mother track ID to its two daughter IDs, and Apoptoses lists the IDs of
        /// tracks that end by disappearing.
        /// </summary>
        private TrackResult mTrackResult;

        private bool mHasChanges;
        #endregion

        #region Berechnungseinstellungen
        /// <summary>
        /// Hue step added per attempt in GetTrackedCellColor, together with the start hue below;
        /// the sum is taken modulo 360 and scaled by 2/3, so generated hues lie in [0, 240).
        /// </summary>
        private static double mCellHueRotation = 222.4923;
        private static double mCellStartHue = 202.5;
        public static double mCellSaturation = 200;
        /// <summary>
        /// Lightness of generated colors runs from mCellMinLightness up to, but not reaching,
        /// mCellMaxLightness, so with these values it lies in [100, 180).
        /// </summary>
        public static double mCellMaxLightness = 180;
        public static double mCellMinLightness = 100;

        #endregion

        #region Properties

        /// <summary>
        /// Returns the live dictionary itself, so callers see and can change the same data that
        /// FilterCellTracks and the corrections work on.
        /// </summary>
        public Dictionary<ModelCell, List<int>> ModelCellTrackIds {
            get {
                return mModelCellTrackIds;
            }
        }

        public Dictionary<int, CellTrack> CellTracks {
            get {
                return mCellTracks;
            }
        }

        /// <summary>
        /// Delegated to TrackingScores, so the settings used for scoring and those handed to the
        /// tracker in Track are the same object.
        /// </summary>
        public TrackingSettings TrackingSettings {
            get {
                return TrackingScores.TrackingSettings;
            }
        }

        /// <summary>
        /// Raw tracker output of type TrackResult; not to be confused with Result, which holds the
        /// finished TrackingResult built by BuildResult.
        /// </summary>
        public TrackResult TrackingResult {
            get {
                return this.mTrackResult;
            }
            set {
                this.mTrackResult = value;
            }
        }

        /// <summary>
        /// Builds a new dictionary on every access by filtering mCellTracks on IsActive; the
        /// dictionary is a separate object but the CellTrack values are the same instances, so
        /// setting IsTracked on them changes mCellTracks too.
        /// </summary>
        public Dictionary<int, CellTrack> ActiveCellTracks {
            get {
                return mCellTracks.Where(t => t.Value.IsActive).ToDictionary(p => p.Key, p => p.Value);
            }
        }

        /// <summary>
        /// Must be assigned before Setup, UpdateFrameCellIdMappings or a subscribed segmentation
        /// change, since those read IncludeEdgeCells, RetrackingRequired and the undo manager from
        /// it.
        /// </summary>
        public TrackingAnalysis Analysis {
            get;
            set;
        }

        /// <summary>
        /// Sorted with CreateDateTimeComparer, so key order is chronological; Frames,
        /// FramesData.Keys.Last() and the positional ElementAt lookups in GenerateData all rely on
        /// that order.
        /// </summary>
        public SortedDictionary<ModelFrame, IntFrameData> FramesData {
            get;
            protected set;
        }

        /// <summary>
        /// One entry per tracked cell; AddFrames and AddTrackedCell keep a Points entry for every
        /// frame in FramesData, which BuildResult and GenerateData index without checks.
        /// </summary>
        public Dictionary<TrackedCell, IntTrackedCellData> CellsData {
            get;
            protected set;
        }

        /// <summary>
        /// A new list on every call, in the chronological key order of FramesData, so an index into
        /// it matches FramesData.ElementAt with the same index.
        /// </summary>
        public List<ModelFrame> Frames {
            get {
                return FramesData.Keys.ToList();
            }
        }

        public List<TrackedCell> TrackedCells {
            get {
                return CellsData.Keys.ToList();
            }
        }

        /// <summary>
        /// Only cells that appear in at least one cell track, as collected by
        /// BuildModelCellTrackDictionary.
        /// </summary>
        public List<ModelCell> TrackedModelCells {
            get {
                return mModelCellTrackIds.Keys.ToList();
            }
        }

        /// <summary>
        /// Holds the user's corrections; they are replayed ordered by DateTime, before tracking by
        /// ApplyPreTrackingCorrections and after it by ApplyPostTrackingCorrections.
        /// </summary>
        public TrackCorrections TrackCorrections {
            get;
            private set;
        }

        /// <summary>
        /// Raised by AddTrackedCell, AddNewTrackedCells, DeleteTrack, DeleteTrackFamily and by a
        /// Remove correction's event; within this class it is set to false only by the initializer
        /// and the constructor.
        /// </summary>
        public bool HasTrackedCellListChanges {
            get;
            protected set;
        } = false;

        /// <summary>
        /// The setter compares first, so HasChangesChanged fires only on a real transition between
        /// true and false.
        /// </summary>
        public bool HasChanges {
            get {
                return mHasChanges;
            }
            set {
                if (this.mHasChanges != value) {
                    this.mHasChanges = value;
                    if (HasChangesChanged != null) {
                        HasChangesChanged(mHasChanges);
                    }
                }
            }
        }

        /// <summary>
        /// Built by BuildResult at the end of UpdateResult; GetModelCell reads cells from here, so
        /// the edit methods look up model cells in the last built result and not in CellsData.
        /// </summary>
        public TrackingResult Result {
            get;
            set;
        }

        /// <summary>
        /// Minimum displacement in micrometres from the last counted position before GenerateData
        /// adds a movement to motility and speed; smaller moves accumulate until they reach it.
        /// </summary>
        public double MotilityThresholdUm {
            get;
            set;
        }

        /// <summary>
        /// Passed to both issue detectors in IdentifyIssues on every UpdateResult call.
        /// </summary>
        public double IssueSensitivity {
            get;
            set;
        } = 0.5;
        #endregion

        public List<IgnoredIssue> IgnoredIssues {
            get;
            protected set;
        } = new List<IgnoredIssue>();

        /// <summary>
        /// Anzahl der Objekte pro Frame, gemapped auf die zum Tracken genutzen IDs
        /// </summary>
        public Dictionary<int, int> NbrObjectsPerFrame {
            get;
            private set;
        }

        /// <summary>
        /// Keyed by model frame ID; each mapping holds a consecutive track frame ID and the two-way
        /// map between segmentation labels and track cell IDs. The same instance is passed to
        /// TrackingScores in the constructor, which is why UpdateFrameCellIdMappings clears and
        /// refills it instead of replacing it.
        /// </summary>
        public Dictionary<int, FrameCellIdMapping> FrameCellIdMappings {
            get;
            private set;
        }

        /// <summary>
        /// Filled by AddTrackedCell and cleared at the start of UpdateTrackedCells; MoveTrack,
        /// MoveTrackInFrame and FlipTrackInFrame index it directly and need the tracked cell to be
        /// present.
        /// </summary>
        public Dictionary<TrackedCell, CellTrack> CellTracksByTrackedCells {
            get;
            private set;
        }

        public TrackingScores TrackingScores {
            get;
            private set;
        }

        public int TrackingVersion {
            get { return 1; }
        }

        /// <summary>
        /// Snapshot written by StoreCellTracksInfo; UpdateTrackedCells matches root cells against
        /// it by initial frame GUID and pixel position to restore their family number and color.
        /// </summary>
        public List<StoredCellTrackInfo> StoredCellTracksInfo {
            get; set;
        } = new List<StoredCellTrackInfo>();

        public TrackingAlgorithm() {
            this.mTrackingHandler = new TrackingHandler();
            this.mModelCellTrackIds = new Dictionary<ModelCell, List<int>>();
            this.mCellTracks = new Dictionary<int, CellTrack>();
            this.mTrackResult = new TrackResult();
            this.FramesData = new SortedDictionary<ModelFrame, IntFrameData>(new CreateDateTimeComparer());
            this.CellsData = new Dictionary<TrackedCell, IntTrackedCellData>();
            this.FrameCellIdMappings = new Dictionary<int, FrameCellIdMapping>();
            this.CellTracksByTrackedCells = new Dictionary<TrackedCell, CellTrack>();
            // TrackingScores receives the mapping dictionary by reference here and keeps using it
            // after later refills.
            this.TrackingScores = new TrackingScores(FrameCellIdMappings);
            this.TrackCorrections = new TrackCorrections(this);
            this.HasTrackedCellListChanges = false;
            this.mLatestTrackedCellIndex = 0;
        }

        #region Removal

        /// <summary>
        /// Returns false and leaves IgnoredIssues untouched when there are no frames. Tracked cells
        /// stay registered, but their per-frame points are emptied and every frame stops raising
        /// HandleFrameChanged.
        /// </summary>
        public bool RemoveAllFrames() {
            if (FramesData.Any()) {
                FramesData.Keys.ForEach(f => {
                    f.FrameChanged -= HandleFrameChanged;
                });
                FramesData.Clear();
                CellsData.Values.ForEach(d => {
                    d.Points.Clear();
                });
                IgnoredIssues.Clear();
                HasChanges = true;
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Clears only CellsData and ignored issues; CellTracksByTrackedCells and the cell tracks
        /// are left as they are.
        /// </summary>
        public void RemoveAllTrackedCells() {
            if (CellsData.Any()) {
                CellsData.Clear();
                IgnoredIssues.Clear();
                HasChanges = true;
            }
        }

        /// <summary>
        /// Returns false when the frame was not part of the set; otherwise the frame's point is
        /// dropped from every tracked cell and its change handler is detached.
        /// </summary>
        public bool RemoveFrame(ModelFrame frame) {
            if (FramesData.Remove(frame)) {
                this.CellsData.Values.ForEach(d => {
                    d.Points.Remove(frame);
                });
                // Entferne alle Issues, die für Frames gelten, die nicht mehr vorhanden sind
                IgnoredIssues.RemoveAll(i => i.Frame == frame);
                HasChanges = true;
                frame.FrameChanged -= HandleFrameChanged;
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// changed accumulates with OR, so the result is true as soon as any one frame was actually
        /// removed.
        /// </summary>
        public bool RemoveFrames(IEnumerable<ModelFrame> frames) {
            bool changed = false;
            foreach (var frame in frames) {
                changed |= RemoveFrame(frame);
                // Entferne alle Issues, die für Frames gelten, die nicht mehr vorhanden sind
                IgnoredIssues.RemoveAll(i => i.Frame == frame);
            }
            if (changed) {
                HasChanges = true;
            }
            return changed;
        }

        public void RemoveTrackedCell(TrackedCell tracked) {
            // HasChanges is set even when the tracked cell was not registered.
            CellsData.Remove(tracked);

            HasChanges = true;
        }

        public void RemoveTrackedCells(IEnumerable<TrackedCell> tracked) {
            foreach (var t in tracked) {
                this.RemoveTrackedCell(t);
            }
            HasChanges = true;
        }

        /// <summary>
        /// Sets the tracked cell's point in the frame back to not determined.
        /// </summary>
        public void ClearTrackedCellInFrame(TrackedCell tracked, ModelFrame frame) {
            // Does nothing when the tracked cell is unknown or the frame is null or not in the
            // set.
            var cellData = GetCellData(tracked);
            if (cellData != null && HasFrame(frame)) {
                cellData.NotDetermined(frame);
                HasChanges = true;
            }
        }

        /// <summary>
        /// Sets every point of the tracked cell back to not determined; with keepFirst, the point
        /// in its initial frame stays.
        /// </summary>
        public void ClearTrackedCell(TrackedCell tracked, bool keepFirst) {
            var cellData = GetCellData(tracked);
            if (cellData != null) {
                // With keepFirst false the initial frame is cleared as well, leaving no determined
                // point at all.
                foreach (var frame in Frames.Where(f => !keepFirst || f != tracked.InitialFrame)) {
                    cellData.NotDetermined(frame);
                }
                HasChanges = true;
            }
        }

        #endregion

        protected bool HasFrame(ModelFrame frame) {
            // The null check must come first because SortedDictionary.ContainsKey throws
            // ArgumentNullException for a null key.
            return frame != null && FramesData.ContainsKey(frame);
        }

        /// <summary>
        /// Führt Berechnungen durch.
        /// </summary>
        public bool Perform(CancellationToken cancel, IProgress<int> progress) {
            // Setup is given the part of the overall progress up to 10 and Track the part up to
            // 100. The method always returns true; cancellation surfaces as the
            // OperationCanceledException from ThrowIfCancellationRequested in Track. It does not
            // build a result, so UpdateResult has to follow.
            ProgressGenerator pg = new ProgressGenerator(progress);
            Setup(cancel, pg.ObserveTo(10).NewIntProgress());
            Track(cancel, pg.ObserveTo(100).NewIntProgress());
            return true;
        }

        public bool UpdateResult(bool trackingUpdated, bool correctionAdded, bool trackingReloaded) {
            // With all three flags false, tracks, corrections and tracked cells are left alone and
            // only statistics, issues and the result are recomputed from the current CellsData.
            if (trackingUpdated || correctionAdded || trackingReloaded) {
                // Must run first because FilterCellTracks, the post-tracking corrections and
                // UpdateCellTrack all read mModelCellTrackIds.
                BuildModelCellTrackDictionary();
                if (trackingUpdated || trackingReloaded) {
                    // Overlap filtering runs only when the tracks came fresh from the tracker or
                    // were reloaded; a newly added correction alone is replayed on the existing
                    // tracks without it.
                    FilterCellTracks();
                }
                if (!ApplyPostTrackingCorrections(trackingUpdated)) {
                    // A failed correction stops here before tracked cells, statistics and Result
                    // are rebuilt, so Result still holds the previous run's data.
                    return false;
                }
                UpdateTrackedCells();
            }
            GenerateData();
            IdentifyIssues(IssueSensitivity, TrackedCells, CellsData, FramesData);
            BuildResult();
            return true;
        }

        public void DivideTrack(ModelFrame parentFrame, ModelFrame childFrame, TrackedCell parentTrackedCell, List<ModelCell> children) {
            // Only records a Divide correction; CellsData and the tracks change when UpdateResult
            // replays it. The parent's cell is taken from the last Result and may be null if it
            // had none in that frame.
            if (GetCellData(parentTrackedCell) != null) {
                if (HasFrame(parentFrame) && HasFrame(childFrame)) {
                    var parentModelCell = GetModelCell(parentTrackedCell, parentFrame);
                    var divide = new Divide(parentFrame, childFrame, parentModelCell, children, DateTime.UtcNow);
                    TrackCorrections.AddTrackCorrection(divide);
                    HasChanges = true;
                }
            }
        }
        public void AddTrack(Dictionary<ModelFrame, ModelCell> trackDictionary) {
            // Builds one TrackPoint per dictionary entry and records the track as an AddTrack
            // correction; nothing is validated against FramesData here.
            List<TrackPoint> track = new List<TrackPoint>();
            foreach (var kvp in trackDictionary) {
                track.Add(new TrackPoint(kvp.Key, kvp.Value));
            }
            var addTrack = new AddTrack(track, DateTime.UtcNow);
            TrackCorrections.AddTrackCorrection(addTrack);
            HasChanges = true;
        }

        public void AddToTrack(ModelFrame frame, ModelCell cell, Dictionary<ModelFrame, ModelCell> trackDictionary) {
            // Same as AddTrack, but the correction also carries the frame and cell the given
            // points are to be attached to.
            List<TrackPoint> track = new List<TrackPoint>();
            foreach (var kvp in trackDictionary) {
                track.Add(new TrackPoint(kvp.Key, kvp.Value));
            }
            var addTrack = new AddToTrack(frame, cell, track, DateTime.UtcNow);
            TrackCorrections.AddTrackCorrection(addTrack);
            HasChanges = true;
        }

        public void MoveTrack(TrackedCell trackedCellToMove, ModelFrame frameToMoveIn, ModelCell cellToMoveTo) {
            var cellData = GetCellData(trackedCellToMove);
            if (cellData != null && HasFrame(frameToMoveIn)) {
                var originalCell = GetModelCell(trackedCellToMove, frameToMoveIn);
                // The tracked cell must have an entry in CellTracksByTrackedCells, and Single
                // below requires its cell track to hold exactly one point in the given frame;
                // otherwise these lookups throw.
                var cellTrack = CellTracksByTrackedCells[trackedCellToMove];
                var moveToTrack = cellTrack.Track.Single(t => t.Frame == frameToMoveIn);
                var index = cellTrack.Track.IndexOf(moveToTrack);
                TrackPoint moveFromTrack = null;
                // Moving to the same cell or moving the first point of the track (index 0) does
                // nothing; the first point has no predecessor to link from.
                if (originalCell != cellToMoveTo && index > 0) {
                    moveFromTrack = cellTrack.Track[index - 1];
                    if (originalCell != null) {
                        // The Move correction links the previous track point's cell to the chosen
                        // target cell. When the last Result had no cell in this frame, no
                        // correction is recorded and only the cell data below changes.
                        var move = new Move(moveFromTrack.Frame, moveToTrack.Frame, moveFromTrack.Cell, cellToMoveTo, DateTime.UtcNow, false);
                        TrackCorrections.AddTrackCorrection(move);
                    }
                    // Marks the point as set by the user so the displayed data changes
                    // immediately, before the correction is replayed.
                    cellData.UserDetermined(frameToMoveIn, cellToMoveTo);
                    HasChanges = true;
                }
            }
        }

        /// <summary>
        /// Verschmilzt einen Track mit einem anderen durch Anhängen.
        /// Die neue Verbindung wird als Korrektur hinterlegt.
        /// </summary>
        /// <param name="baseFrame">Der Frame, auf den sich das Basiselement bezieht.</param>
        /// <param name="appendFrame">Der Frame der anzuhängenden Zelle.</param>
        /// <param name="baseTrackedCell">Das Element, auf das verschmolzen wird.</param>
        /// <param name="appendCell">Die anzuhängende Zelle.</param>
        public void AppendTrack(ModelFrame baseFrame, ModelFrame appendFrame, TrackedCell baseTrackedCell, ModelCell appendCell) {
            // Only records an Append correction; the merged track appears after UpdateResult. The
            // base cell comes from the last Result and can be null.
            var baseCellData = GetCellData(baseTrackedCell);
            if (baseCellData != null) {
                if (HasFrame(baseFrame) && HasFrame(appendFrame)) {
                    var baseModelCell = GetModelCell(baseTrackedCell, baseFrame);
                    var append = new Append(baseFrame, appendFrame, baseModelCell, appendCell, DateTime.UtcNow);
                    TrackCorrections.AddTrackCorrection(append);
                    HasChanges = true;
                }
            }
        }

        /// <summary>
        /// Verschiebt einen Track zur Zelle an der spezifizierten Position.
        /// </summary>
        public void MoveTrackInFrame(TrackedCell sourceTrackedCell, ModelFrame frame, ModelCell targetCell) {
            var cellData = GetCellData(sourceTrackedCell);
            // Unlike MoveTrack, no correction is recorded: only the user-determined point in
            // CellsData changes, and only when the frame is not the track's first point. The same
            // lookup preconditions as in MoveTrack apply.
            if (cellData != null && HasFrame(frame)) {
                ModelCell sourceCell = GetModelCell(sourceTrackedCell, frame);
                CellTrack cellTrack = CellTracksByTrackedCells[sourceTrackedCell];
                TrackPoint changedTPoint = cellTrack.Track.Single(t => t.Frame == frame);
                int index = cellTrack.Track.IndexOf(changedTPoint);
                if (index > 0) {
                    cellData.UserDetermined(frame, targetCell);
                    HasChanges = true;
                }
            }
        }
        /// <summary>
        /// Drehe einen Track bei einem gegebenen Frame um.
        /// Die Drehung wird als Korrektur hinterlegt.
        /// </summary>
        public bool FlipTrack(TrackedCell trackedCell1, ModelFrame targetFrame, TrackedCell trackedCell2) {
            bool ok = true;
            var cellData1 = GetCellData(trackedCell1);
            var cellData2 = GetCellData(trackedCell2);
            ModelFrame baseFrame = null;
            {
                // IndexOf returns -1 for a frame not in the list and 0 for the first frame; both
                // leave baseFrame null, and GetModelCell then yields null for the cells in it.
                int index = Frames.IndexOf(targetFrame);
                baseFrame = index > 0 ? Frames[index - 1] : null;
            }

            // Returns true in every case, including when nothing was done because a cell or the
            // frame is unknown.
            if (cellData1 != null && cellData2 != null && HasFrame(targetFrame)) {
                ModelCell c1frame1 = GetModelCell(trackedCell1, baseFrame);
                ModelCell c2frame1 = GetModelCell(trackedCell2, baseFrame);
                ModelCell c1frame2 = GetModelCell(trackedCell1, targetFrame);
                ModelCell c2frame2 = GetModelCell(trackedCell2, targetFrame);
                // Both tracked cells need a cell in the target frame; their previous-frame cells
                // may be null.
                if (c1frame2 != null && c2frame2 != null && targetFrame != null) {
                    var flip = new Flip(baseFrame, targetFrame, c1frame1, c1frame2, c2frame1, c2frame2, DateTime.UtcNow);
                    TrackCorrections.AddTrackCorrection(flip);

                    // Swaps the two cells in the target frame at once, so the displayed tracks
                    // cross over before the Flip correction is replayed.
                    cellData1.UserDetermined(targetFrame, c2frame2);
                    cellData2.UserDetermined(targetFrame, c1frame2);

                    HasChanges = true;
                }
            }

            return ok;
        }

        /// <summary>
        /// Verschiebt einen Track zur Zelle an der spezifizierten Position.
        /// </summary>
        public void FlipTrackInFrame(TrackedCell sourceTrackedCell, ModelFrame frame, ModelCell targetCell) {
            // Behaves exactly like MoveTrackInFrame: no correction is recorded and the first point
            // of a track is never changed.
            var cellData = GetCellData(sourceTrackedCell);
            if (cellData != null && HasFrame(frame)) {
                ModelCell sourceCell = GetModelCell(sourceTrackedCell, frame);
                CellTrack cellTrack = CellTracksByTrackedCells[sourceTrackedCell];
                TrackPoint changedTPoint = cellTrack.Track.Single(t => t.Frame == frame);
                int index = cellTrack.Track.IndexOf(changedTPoint);
                if (index > 0) {
                    cellData.UserDetermined(frame, targetCell);
                    HasChanges = true;
                }
            }

        }

        // Parent kann von einer anderen Zelle niemals beendet werden.
        public void NoDivideTrack(TrackedCell trackedCell, ModelFrame frame) {

            // Records a NoDivide correction only when the last Result has a cell for the tracked
            // cell in this frame; the point is marked user-determined in every case, with that
            // cell or null.
            var cellData = GetCellData(trackedCell);
            if (cellData != null && HasFrame(frame)) {
                var modelCell = GetModelCell(trackedCell, frame);

                if (modelCell != null) {
                    var noDiv = new NoDivide(frame, modelCell, DateTime.UtcNow);
                    TrackCorrections.AddTrackCorrection(noDiv);
                }

                cellData.UserDetermined(frame, modelCell);

                HasChanges = true;
            }
        }

        public void DiscontinueTrack(TrackedCell trackedCell, ModelFrame frame) {
            // Records a Disappear correction when a cell exists in the frame; as in NoDivideTrack,
            // the point is then marked user-determined with the same cell, possibly null.
            var cellData = GetCellData(trackedCell);
            if (cellData != null && HasFrame(frame)) {
                var modelCell = GetModelCell(trackedCell, frame);
                if (modelCell != null) {
                    var disappear = new Disappear(frame, modelCell, DateTime.UtcNow);
                    TrackCorrections.AddTrackCorrection(disappear);
                }
                cellData.UserDetermined(frame, modelCell);
                HasChanges = true;
            }
        }

        public void DeleteTrack(TrackedCell trackedCell, ModelFrame frame) {
            var cellData = GetCellData(trackedCell);
            if (cellData != null && HasFrame(frame)) {
                var modelCell = GetModelCell(trackedCell, frame);
                if (modelCell != null) {
                    var remove = new Remove(frame, modelCell, DateTime.UtcNow);
                    // The correction's event raises HasTrackedCellListChanges again whenever the
                    // Remove later reports a changed cell track list during replay.
                    remove.CellTracksListChanged += OnCellTracksListChanged;
                    TrackCorrections.AddTrackCorrection(remove);
                }
                cellData.UserDetermined(frame, modelCell);
                HasChanges = true;
                // Raised right away as well, since removing a track removes its tracked cell on
                // the next rebuild.
                HasTrackedCellListChanges = true;
            }
        }

        public void DeleteTrackFamily(TrackedCell trackedCell, ModelFrame frame) {
            var cellData = GetCellData(trackedCell);
            if (cellData != null && HasFrame(frame)) {
                var modelCell = GetModelCell(trackedCell, frame);
                if (modelCell != null) {
                    // Unlike DeleteTrack, no handler is attached to the RemoveFamily correction,
                    // so only the flag set below signals the list change.
                    var remove = new RemoveFamily(frame, modelCell, DateTime.UtcNow);
                    TrackCorrections.AddTrackCorrection(remove);
                }
                cellData.UserDetermined(frame, modelCell);
                HasChanges = true;
                HasTrackedCellListChanges = true;
            }
        }

        /// <summary>
        /// Fügt die Frames zum Analysis-Frameset hinzu.
        /// </summary>
        public bool AddFrames(IEnumerable<ModelFrame> frames) {
            bool changed = false;
            // Only frames not yet in the set that have both a hologram and a segmentation are
            // taken, added oldest first.
            var relevantFrames = frames
                .Where(f => !HasFrame(f) && f.HasHolographic && f.HasSegmentation)
                .OrderBy(f => f.CreateDateTime);

            // Fülle für alle hinzugefügten Frames die Hologramm-Frame-Daten
            foreach (var frame in relevantFrames) {

                // The frame's segmentation starts as null; GetNbrObjectsPerFrame and
                // UpdateFrameCellIdMappings treat such a frame as having no cells.
                FramesData[frame] = new IntFrameData { Frame = frame, Segmentation = null };
                // Every existing tracked cell gets an empty point for the new frame, keeping a
                // Points entry for each frame in every cell's data.
                CellsData.Values.ForEach(d => {
                    d.Points[frame] = new IntTrackedCellInFrameData();
                });
                changed = true;
                // Subscribed so that a later segmentation change of this frame marks the analysis
                // for retracking.
                frame.FrameChanged += HandleFrameChanged;
            }
            if (changed) {
                this.HasChanges = true;
            }
            return changed;
        }

        public void AddTrackedCell(TrackedCell trackedCell, CellTrack cellTrack, Dictionary<TrackedCell, CellTrack> trackedCellTrackDictionary) {
            // Links a tracked cell to a cell track and rebuilds its data from the track's points,
            // starting at the tracked cell's initial frame; for a dividing track it also links or
            // creates the daughter tracked cells recursively. The track must contain a point with
            // a cell in the initial frame, since CellsData gets its entry only there and is
            // indexed unconditionally below.
            if (trackedCell == null) {
                return;
            }
            // Children are rebuilt from the daughter tracks further down, so stale links are
            // dropped first.
            trackedCell.Children.Clear();
            // Dictionary.Add throws on a duplicate key; UpdateTrackedCells clears this dictionary
            // before re-adding, and each track is claimed once through IsTracked.
            CellTracksByTrackedCells.Add(trackedCell, cellTrack);
            // Marks the track as claimed so UpdateTrackedCells and AddNewTrackedCells do not give
            // it a second tracked cell.
            cellTrack.IsTracked = true;
            var track = cellTrack.Track;
            bool foundInitial = false;
            foreach (var trackPoint in track) {
                if (trackPoint.Cell != null) {
                    // Points before the initial frame are skipped; from the initial frame on,
                    // every point with a cell is stored as automatically determined.
                    if (!foundInitial) {
                        if (trackPoint.Frame == trackedCell.InitialFrame) {
                            var data = new IntTrackedCellData {
                                TrackedCell = trackedCell,
                                Points = new Dictionary<ModelFrame, IntTrackedCellInFrameData>()
                            };
                            // Creates an empty point for every frame so that later lookups by
                            // frame never miss.
                            Frames.ForEach(f => {
                                data.Points[f] = new IntTrackedCellInFrameData();
                            });

                            // Initiale Antwachsdaten hinterlegen
                            CellsData[trackedCell] = data;

                            if (trackedCell.InitialFrame != null) {
                                // The initial point is set from the tracked cell's own InitialCell
                                // rather than from the track point's cell.
                                data.AutoDetermined(trackedCell.InitialFrame, trackedCell.InitialCell);
                            }

                            foundInitial = true;
                        }
                    } else {
                        CellsData[trackedCell].AutoDetermined(trackPoint.Frame, trackPoint.Cell);
                    }
                }
            }

            // The ending is chosen in this order: reaching the last frame wins over a cut end, a
            // cut end over vanishing, vanishing over dividing, and anything else counts as leaving
            // the field of view.
            CellsData[trackedCell].CellBeginning = cellTrack.Adjustment.IsBeginningCut ? TrackedCellBeginning.CUT_BEGINNING : TrackedCellBeginning.NORMAL;
            var lastTrackPoint = track.Last();
            // FramesData.Keys.Last() is the chronologically latest frame because of the sorted
            // dictionary.
            if (lastTrackPoint.Frame == FramesData.Keys.Last()) {
                CellsData[trackedCell].CellEnding = TrackedCellEnding.STAYS_UNTIL_END;
            } else if (cellTrack.Adjustment.IsEndCut) {
                CellsData[trackedCell].CellEnding = TrackedCellEnding.CUT_END;
            } else if (cellTrack.Disappears) {
                CellsData[trackedCell].CellEnding = TrackedCellEnding.VANISHES;
            } else if (cellTrack.Divides) {
                CellsData[trackedCell].CellEnding = TrackedCellEnding.DIVIDES;
                int i = 1;
                foreach (var childTrackId in cellTrack.ChildrenTrackIds) {
                    // Looks among all cell tracks, not only the active ones, and requires exactly
                    // one track with that ID.
                    var childCellTrack = mCellTracks.Values.Single(t => t.TrackId == childTrackId);
                    var childTrack = childCellTrack.Track;

                    // An existing tracked cell counts as this daughter when its initial cell label
                    // and initial frame GUID match the daughter track's; several such candidates
                    // are ranked by GetBestMatchingTrackedCell.
                    var childTrackedCell = GetBestMatchingTrackedCell(childCellTrack, TrackedCells.Where(c =>
                        c.InitialCell.Label == childCellTrack.InitialCell.Label
                        && c.InitialFrame.GUID == childCellTrack.InitialFrame.GUID), trackedCellTrackDictionary);

                    if (childTrackedCell != null) {
                        // An existing daughter is only re-linked here; its own data is rebuilt
                        // when UpdateTrackedCells reaches it in its loop over tracked cells.
                        childTrackedCell.Parent = trackedCell;
                    } else {
                        // A daughter without a tracked cell gets a new one starting at its track's
                        // first point and is filled by the recursive call, which handles further
                        // divisions the same way.
                        childTrackedCell = new TrackedCell(childTrack.First().Frame, childTrack.First().Cell) { Parent = trackedCell };
                        // Rekursion, Yeah!
                        AddTrackedCell(childTrackedCell, childCellTrack, trackedCellTrackDictionary);
                    }

                    // Numbers daughters from 1 in the order of ChildrenTrackIds, so the first
                    // daughter reported by the tracker gets 1.
                    childTrackedCell.ChildOrderNumber = i;

                    // Die rekursiv erstellten Kinder-Zellen hinterlegen
                    trackedCell.Children.Add(childTrackedCell);

                    ++i;
                }
            } else {
                CellsData[trackedCell].CellEnding = TrackedCellEnding.MIGRATES_OUT_OF_FRAME;
            }

            HasTrackedCellListChanges = true;
        }

        private void UpdateTrackedCells() {
            // Re-links the existing tracked cells to the current active tracks, drops tracked
            // cells that no longer match, creates tracked cells for unclaimed tracks, and then
            // repairs parent links, colors and family numbers. The old track of each tracked cell
            // is kept in a copy, because the matching helpers compare old and new tracks point by
            // point.
            Dictionary<TrackedCell, CellTrack> oldCellTracksByTrackedCells = new Dictionary<TrackedCell, CellTrack>();

            CellTracksByTrackedCells.ForEach(kvp => {
                oldCellTracksByTrackedCells.Add(kvp.Key, kvp.Value);
            });
            CellTracksByTrackedCells.Clear();

            // Every active track is released first so each can be claimed once in this pass.
            ActiveCellTracks.Values.ForEach(t => {
                t.IsTracked = false;
            });
            // Wichtig: Zuerst die Wurzeln der Baumstrukturen durchgehen, dann mit den Kindern ihre Collection füllen.
            // Die CellTrackdaten, welche zu keinen der bestehenden TrackedCells passen, sollen von neuen TrackedCells bedient werden.
            // Zuerst löschen, dann im Nachgang erstellen
            List<TrackedCell> trackedCellsToDelete = new List<TrackedCell>();
            // The second OrderBy sets the primary order by initial frame time; because LINQ
            // OrderBy is a stable sort, the label order from the first survives among cells
            // starting in the same frame. Roots therefore come before daughters that start later.
            foreach (var tracked in TrackedCells.OrderBy(t => t.InitialCell.Label).OrderBy(t => t.InitialFrame.CreateDateTime)) {
                // Besides finding the track, UpdateCellTrack replaces the tracked cell's
                // InitialCell with its counterpart in the current segmentation.
                CellTrack matchingCellTrack = UpdateCellTrack(tracked, oldCellTracksByTrackedCells);
                if (matchingCellTrack != null) {
                    // A track may already be claimed when a parent's recursive AddTrackedCell used
                    // it for a daughter.
                    if (!matchingCellTrack.IsTracked) {
                        AddTrackedCell(tracked, matchingCellTrack, oldCellTracksByTrackedCells);
                    }
                } else {
                    trackedCellsToDelete.Add(tracked);
                }
            }
            foreach (var tracked in trackedCellsToDelete) {
                CellsData.Remove(tracked);
            }
            // Tracks still unclaimed after matching get new tracked cells here.
            AddNewTrackedCells(oldCellTracksByTrackedCells);
            // A cell that still has a Parent but is no longer in any tracked cell's Children
            // becomes a root; black and family number 0 mark it for a new color and number below.
            foreach (TrackedCell t in TrackedCells.OrderBy(t => t.InitialFrame.CreateDateTime)) {
                if (t.Parent != null) {
                    if (!TrackedCells.Any(c => c.Children.Contains(t))) {
                        t.Parent = null;
                        t.Color = Colors.Black;
                        t.FamilyNumber = 0;
                    }
                }
            }
            bool storedCellTracksInfoUsedSuccessfully = false;
            // Restoring succeeds only if every root finds its stored entry and no number collides;
            // otherwise fresh numbers are assigned below. SingleOrDefault throws if two stored
            // entries match the same root.
            if (this.StoredCellTracksInfo.Count > 0) {
                storedCellTracksInfoUsedSuccessfully = true;
                foreach (TrackedCell c in TrackedCells.Where(c => c.Parent == null).OrderBy(t => t.InitialFrame.CreateDateTime)) {
                    var initialCell = c.InitialCell;
                    StoredCellTrackInfo matchingTrackedCellInfo = StoredCellTracksInfo.SingleOrDefault(c2 =>
                        c2.InitialFrameGUID == initialCell.Frame.GUID && c2.InitialCellPosX == initialCell.PositionPxl().X && c2.InitialCellPosY == initialCell.PositionPxl().Y);
                    if (matchingTrackedCellInfo != null) {
                        // If another root already carries the stored family number, this root is
                        // reset to black and 0 and the restore counts as failed.
                        if (TrackedCells.SingleOrDefault(c2 => c2.Parent == null && c2 != c && c2.FamilyNumber == matchingTrackedCellInfo.FamilyNumber) != null) {
                            c.FamilyNumber = 0;
                            c.Color = Colors.Black;
                            storedCellTracksInfoUsedSuccessfully = false;
                        } else {
                            c.Color = matchingTrackedCellInfo.Color;
                            c.FamilyNumber = matchingTrackedCellInfo.FamilyNumber;
                        }
                    } else {
                        storedCellTracksInfoUsedSuccessfully = false;
                    }
                }
            }
            // Black marks a cell without a color; a daughter whose color differs from its parent's
            // is recolored to the parent's. The chronological order colors parents before their
            // daughters.
            foreach (TrackedCell t in TrackedCells.OrderBy(t => t.InitialFrame.CreateDateTime)) {
                if (t.Color == Colors.Black || (t.Parent != null && t.Color != t.Parent.Color)) {
                    SetTrackedCellColor(t);
                }
            }
            if (!storedCellTracksInfoUsedSuccessfully) {
                // parentedCells holds the cells without a parent. Each root with a number of 0 or
                // less gets the smallest number not already in use, counting up from 1, oldest
                // root first and, within a frame, nearest to the upper left first.
                List<TrackedCell> parentedCells = TrackedCells.Where(c => c.Parent == null).ToList();
                List<int> alreadyUsedFamilyNumbers = parentedCells.Any() ? parentedCells.Select(c => c.FamilyNumber).OrderBy(n => n).ToList() : new List<int>();
                int currentlyConsideredFamilyNumber = 1;
                foreach (TrackedCell c in parentedCells.OrderBy(t => t.InitialFrame.CreateDateTime).ThenBy(t => t.InitialCell.PositionPxlRelativeToUpperLeft().LengthSquared)) {
                    if (c.FamilyNumber <= 0) {
                        // Example: used numbers {0, 1, 3} and two unnumbered roots: the first
                        // skips 1 and gets 2, the counter moves to 3, which is used, so the second
                        // gets 4. The counter only moves upward, so newly assigned numbers never
                        // repeat.
                        while (alreadyUsedFamilyNumbers.Contains(currentlyConsideredFamilyNumber)) { currentlyConsideredFamilyNumber++; }
                        c.FamilyNumber = currentlyConsideredFamilyNumber++;
                    }
                }
            }
            // Pushes each root's family number down to all its descendants.
            AssignFamilyNumberToDescendants(TrackedCells);
        }

        public void Reset() {
            // Drops every recorded correction; tracks and tracked cells stay as they are until the
            // next tracking run.
            TrackCorrections.Corrections.Clear();
        }

        /// <summary>
        /// Fügt neue Tracked Cell, welche zur letzten Berechnung zugefügt wurden (und noch keine Entsprechung haben), zu den TrackedCellListen hinzu.
        /// </summary>
        /// <returns>True, wenn es neue TrackedCells gab.</returns>
        public bool AddNewTrackedCells(Dictionary<TrackedCell, CellTrack> trackedCellTrackDictionary) {
            bool ok = false;
            // The dictionary is built once, but Where is evaluated lazily, so a daughter track
            // claimed by a recursive AddTrackedCell during this loop is skipped when the loop
            // reaches it.
            var notInTrackedCells = ActiveCellTracks.Values.Where(t => !t.IsTracked);
            foreach (CellTrack cellTrack in notInTrackedCells) {
                var track = cellTrack.Track;
                // The new tracked cell starts at the track's first point; First throws for a track
                // without points.
                TrackedCell trackedCell = new TrackedCell(track.First().Frame, track.First().Cell);
                AddTrackedCell(trackedCell, cellTrack, trackedCellTrackDictionary);
                ok = true;
            }
            // The flag is only raised here, so changes signalled earlier are kept when no new
            // track was added.
            HasTrackedCellListChanges |= ok;
            return ok;
        }

        /// <summary>
        /// Kann aufgerufen werden, nachdem eine Segmentierung ausgeführt wurde.
        /// Ergänzt anpassungen, die auf IDs der Segmentierung basieren, an den jetzt vorhandenen Status.
        /// </summary>
        public void PostSegmentation() {
            // The mappings are rebuilt first; corrections and ignored issues are then checked
            // against the current FramesData, and those that fail their Update are removed.
            UpdateFrameCellIdMappings();
            UpdateCorrections();
            UpdateIgnoredIssues();
        }

        /// <summary>
        /// Releases nothing; the tracker's output is deleted at the end of Track.
        /// </summary>
        public void Dispose() {
        }

        public void SetIssueIgnoreStatus(TrackedCell trackedCell, ModelFrame frame, TrackingIssue issue, bool ignored) {
            // Both indexers throw when the tracked cell or the frame is unknown.
            var cell = CellsData[trackedCell].Points[frame].Cell;

            // Altes Ignoreissue entfernen?
            var oldIgnoredIssue = IgnoredIssues.FirstOrDefault(i => i.Frame == frame && i.Cell == cell);
            if (ignored) {
                if (oldIgnoredIssue != null) {
                    IgnoredIssues.Remove(oldIgnoredIssue);
                }
                // Ignoriere das Issue global
                var helper = new IgnoredIssuesHelper();
                // The helper is given the frames in chronological order together with all cell
                // data to build the ignored issue.
                IgnoredIssues.Add(helper.CreateIgnoredIssue(frame, trackedCell, Frames.OrderBy(f => f.CreateDateTime).ToList(), CellsData, issue.Type));
            } else {
                if (oldIgnoredIssue != null) {
                    IgnoredIssues.Remove(oldIgnoredIssue);
                }
            }

            this.HasChanges = true;
        }

        #region Ergebniserstellung

        protected void BuildResult() {
            // Copies CellsData and FramesData into a new TrackingResult and replaces Result with
            // it. Trail is assigned by reference, so the result and CellsData share the same point
            // list.
            var result = new TrackingResult();
            result.Data = new Dictionary<TrackedCell, TrackingResult.TrackedCellResult>();
            foreach (var cell in CellsData.Keys) {
                // generiere Trackresult

                result.Data[cell] = new TrackingResult.TrackedCellResult();
                result.Data[cell].Points = new Dictionary<ModelFrame, TrackedCellInFrameData>();
                result.Data[cell].Trail = CellsData[cell].Trail;
                result.Data[cell].CellEnding = CellsData[cell].CellEnding;
                result.Data[cell].CellBeginning = CellsData[cell].CellBeginning;

                foreach (var frame in FramesData.Keys) {
                    result.Data[cell].Points[frame] = new TrackedCellInFrameData();
                    // Indexes Points for every frame in FramesData, relying on each cell's data
                    // having an entry for every frame.
                    result.Data[cell].Points[frame].Cell = CellsData[cell].Points[frame].Cell;
                    result.Data[cell].Points[frame].Stats = CellsData[cell].Points[frame].Stats;
                    result.Data[cell].Points[frame].Issue = CellsData[cell].Points[frame].Issue;
                    result.Data[cell].Points[frame].TrailIndex = CellsData[cell].Points[frame].TrailIndex;
                }
            }

            // generiere Segmentierungen
            result.Segmentations = new Dictionary<ModelFrame, SegmentationResult>();
            foreach (var frameData in FramesData.Values) {
                // A frame whose segmentation is still null appears in the result with a null
                // segmentation.
                result.Segmentations[frameData.Frame] = frameData.Segmentation;
            }
            Result = result;
        }

        protected void GenerateData() {
            // Recomputes each tracked cell's trail and per-frame statistics from its determined
            // cells, and writes motility, speed, migration and directness into the cells' feature
            // tables. Does nothing when there are no frames or no tracked cells.
            var cellDatas = this.CellsData.Values;
            var frames = this.Frames;
            if (!frames.Any() || !cellDatas.Any()) {
                return;
            }

            foreach (var cell in CellsData.Values) {
                double motility = 0;

                // The 5 is only the initial capacity; the cap on five recent speeds is kept by the
                // Dequeue below.
                var lastMovements = new Queue<double>(5);

                // Index of the first frame in which the cell has a determined point; a cell with
                // none is skipped and keeps its old statistics.
                int firstFrameIndex = TrackingAlgorithmHelper.FirstSetFrameIndex(cell, 0, frames);

                if (firstFrameIndex < 0) {
                    continue;
                }

                var firstFrame = FramesData.ElementAt(firstFrameIndex).Key;
                var firstCell = cell.Points[firstFrame].Cell;
                var mother = cell.TrackedCell.Parent;
                // A daughter measures from its mother's cell in the frame just before its own
                // first frame, so its relative positions start at the point of division.
                if (cell.TrackedCell.Parent != null) {
                    firstCell = CellsData[mother].Points[frames[firstFrameIndex - 1]].Cell;
                }

                ModelCell prevCell = null;
                ModelCell speedBaseCell = firstCell;
                float prevSpeedTimeS = 0f;

                // For a root cell the first frame's position is added again in the loop, so its
                // trail starts with two equal points; a daughter's trail starts at the mother's
                // position.
                cell.Trail = new List<System.Windows.Point>();
                cell.Trail.Add(firstCell.PositionPxl());
                cell.Points[firstFrame].TrailIndex = cell.Trail.Count - 1;

                for (int i = firstFrameIndex; i < FramesData.Count; i++) {
                    var f = FramesData.ElementAt(i).Key;
                    var c = cell.Points[f].Cell;

                    if (c == null) {
                        // A frame without a cell points to the last trail entry, so the trail does
                        // not grow across gaps.
                        cell.Points[f].TrailIndex = (cell.Trail.Count - 1);

                        continue;
                    } else {
                        // Zelldaten neu berechnen
                        var stats = new TrackedCellInFrameData.CellInFrameStats();

                        stats.AgeSeconds = (float)f.TimeInSecondsSince(firstFrame);
                        stats.PositionPxl = c.PositionPxl();
                        stats.PositionUm = c.PositionUm();
                        stats.RelativePositionUm = c.PositionUmRelativeTo(firstCell);
                        var grandmother = TrackingAlgorithmHelper.GetGrandMother(cell.TrackedCell);
                        stats.RelativeFamilyPositionUm = c.PositionUmRelativeTo(grandmother != null ? grandmother.InitialCell : firstCell);
                        // Movement is measured from the previous determined cell of this tracked
                        // cell, or from the start cell for the first one.
                        stats.MovementUm = c.PositionUmRelativeTo(prevCell ?? firstCell);

                        cell.Trail.Add(stats.PositionPxl);
                        cell.Points[f].TrailIndex = (cell.Trail.Count - 1);

                        stats.MigrationUm = (float)stats.RelativePositionUm.Length;
                        double motilitySpeed = 0;
                        // Distance from the last position at which a movement was counted, not
                        // from the previous frame; steps below MotilityThresholdUm add up until
                        // the total reaches it.
                        double displacement = (float)c.PositionUmRelativeTo(speedBaseCell).Length;

                        // Example with a 2 µm threshold and frames 60 s apart: a 1 µm move at 60 s
                        // is not counted; a further 1.5 µm in the same direction at 120 s gives
                        // 2.5 µm, adding 2.5 to motility with a speed of 2.5 / (120 − 0) ≈ 0.021
                        // µm/s.
                        if (displacement >= MotilityThresholdUm) {
                            float timeS = (float)f.TimeInSecondsSince(firstFrame);
                            float timeSprev = prevSpeedTimeS;

                            // Guards against a zero time step, where no speed is computed and the
                            // smoothing queue is left unchanged.
                            if ((timeS - timeSprev) > 0) {
                                motilitySpeed = displacement / (timeS - timeSprev);
                                if (lastMovements.Count >= 5) {
                                    lastMovements.Dequeue();
                                }
                                lastMovements.Enqueue(motilitySpeed);
                            }

                            // Motility is the sum of the counted displacements; the counted
                            // position and time become the new base for the next step.
                            motility += displacement;
                            speedBaseCell = c;
                            prevSpeedTimeS = stats.AgeSeconds;
                        }

                        stats.MotilityUm = (float)motility;
                        // Directness is net migration divided by motility, and 1 while nothing has
                        // been counted yet; FmiX and FmiY use the same fallback.
                        stats.Directness = stats.MotilityUm > 0 ? (stats.MigrationUm / stats.MotilityUm) : 1;
                        stats.FmiX = (float)(stats.MotilityUm > 0 ? stats.RelativePositionUm.X / stats.MotilityUm : 1);
                        // The Y component is negated, so FmiY has the opposite sign to the
                        // position's Y axis.
                        stats.FmiY = (float)(stats.MotilityUm > 0 ? -stats.RelativePositionUm.Y / stats.MotilityUm : 1);
                        stats.MotilitySpeedUmPerSecond = (float)motilitySpeed;
                        // Average over the last up to five counted speeds, or 0 when none was
                        // counted yet.
                        stats.MotilitySpeedUmPerSecondSmoothed = lastMovements.Count > 0 ? (float)lastMovements.Average() : 0;

                        cell.Points[f].Stats = stats;

                        c.Features[CellFeature.TRACKMOTILITYUM] = stats.MotilityUm;
                        // The feature is stored per hour: the smoothed µm/s value times 3600.
                        c.Features[CellFeature.TRACKMOTILITYSPEEDUMPERH] = (stats.MotilitySpeedUmPerSecondSmoothed * 3600);
                        c.Features[CellFeature.TRACKMIGRATIONUM] = stats.MigrationUm;
                        c.Features[CellFeature.TRACKDIRECTNESS] = stats.Directness;
                        prevCell = c;
                    }
                }
            }
        }

        protected IntTrackedCellData GetCellData(TrackedCell cell) {
            // A null return is how the edit methods skip tracked cells that are not registered.
            if (!CellsData.ContainsKey(cell)) {
                return null;
            } else {
                return CellsData[cell];
            }
        }

        protected void HandleFrameChanged(ModelFrame frame, ModelFrame.FrameChange change, Object arg) {
            // Only segmentation changes matter: pending undos are flushed and the analysis is
            // flagged for a full retrack and an update.
            if (change == ModelFrame.FrameChange.Segmentation) {
                Analysis.UndoManager.FlushUndos();
                // Frame ist nicht mehr valide in der Analyse, d.h. neue Segmentation full needed
                Analysis.RetrackingRequired = true;
                Analysis.SetUpdateRequired(true);
            }
        }
        #endregion

        #region Algorithmus

        /// <summary>
        /// Prepares the frame data, calculates the scores and applies the pre-tracking corrections.
        /// </summary>
        private void Setup(CancellationToken cancel, IProgress<int> progress) {
            // The object counts are keyed by track frame ID, so FrameCellIdMappings must already
            // hold an entry for every frame that has a segmentation.
            ProgressGenerator pg = new ProgressGenerator(progress);

            this.NbrObjectsPerFrame = GetNbrObjectsPerFrame(Analysis.IncludeEdgeCells);
            // Score calculation is given the span up to 95 of Setup's progress and uses the same
            // edge-cell setting as the object counts.
            TrackingScores.CalculateScores(FramesData, Analysis.IncludeEdgeCells, cancel, pg.ObserveTo(95).NewIntProgress());

            // Anwenden der Zusatzkorrekturen sichert die manuelle Setzung der IDs vor der Berechnungerstellung
            this.ApplyPreTrackingCorrections();

            pg.ObserveTo(100);
        }

        private void Track(CancellationToken cancel, IProgress<int> progress) {
            // Migration and mitosis scores are sorted by trackFrameId before they are handed to
            // the tracker together with counts, other scores and the two setting thresholds.
            ProgressGenerator pg = new ProgressGenerator(progress);

            mTrackingHandler.Setup(FramesData.Count, NbrObjectsPerFrame,
                                    TrackingScores.CountScores,
                                    TrackingScores.MigrationScores.OrderBy(s => s.trackFrameId).ToList(),
                                    TrackingScores.MitosisScores.OrderBy(s => s.trackFrameId).ToList(),
                                    TrackingScores.ApoptosisScores,
                                    TrackingScores.AppearanceScores,
                                    TrackingScores.DisappearanceScores,
                                    TrackingSettings.migration_maxscore,
                                    TrackingSettings.minscore_swap);

            pg.ObserveTo(5);
            // Tracking 
            mTrackingHandler.Track(cancel, pg.ObserveTo(60).NewTokenProgress());

            // Tracking beenden, Ergebnisse holen
            GetTrackResult();

            cancel.ThrowIfCancellationRequested();
            pg.ObserveTo(60);

            // Zelltrackliste erstellen
            CreateCellTrackList(cancel, pg.ObserveTo(98).NewIntProgress());
            pg.ObserveTo(98);

            cancel.ThrowIfCancellationRequested();

            mTrackingHandler.DeleteTrackingOutput();

            pg.ObserveTo(100);
        }


        private void GetTrackResult() {
            this.mTrackResult.Tracks = this.mTrackingHandler.GetCellTracks();
            this.mTrackResult.Mitoses = this.mTrackingHandler.GetMitoses();
            this.mTrackResult.Apoptoses = this.mTrackingHandler.GetApoptoses();
        }

        private void BuildModelCellTrackDictionary() {
            // Every track adds its ID to each cell it passes; a cell reached by several tracks
            // ends up with several IDs.
            mModelCellTrackIds.Clear();

            foreach (var t in mCellTracks.Values) {
                int id = t.TrackId;
                var track = t.Track;
                if (track.Count > 0) {
                    foreach (TrackPoint tp in track) {
                        if (!mModelCellTrackIds.ContainsKey(tp.Cell)) {
                            mModelCellTrackIds.Add(tp.Cell, new List<int> { id });
                        } else {
                            mModelCellTrackIds[tp.Cell].Add(id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Erstell die Zell-Trackingdaten aus den Ergebnissen des Trackings.
        /// </summary>
        public void CreateCellTrackList(CancellationToken cancel, IProgress<int> progress) {
            // Rebuilds mCellTracks from mTrackResult by translating tracker IDs back to frames and
            // segmented cells through FrameCellIdMappings. Each track becomes an active, unclaimed
            // CellTrack carrying its division and disappearance information.
            mCellTracks.Clear();

            ProgressGenerator pg = new ProgressGenerator(progress);
            pg.PrepareTicks(mTrackResult.Tracks.Count(), 100);


            foreach (var track in mTrackResult.Tracks) {
                List<TrackPoint> tps = new List<TrackPoint>();
                foreach (Tuple<int, int> entry in track.Value) {
                    int trackFrameId = entry.Item1;
                    int trackCellId = entry.Item2;
                    // Example: a pair (3, 2) finds the mapping whose TrackFrameId is 3; if its
                    // TrackToModelCellId maps 2 to label 17, the point is the cell labelled 17 in
                    // that mapping's frame. Single throws unless exactly one mapping and exactly
                    // one frame match.
                    FrameCellIdMapping mapping = FrameCellIdMappings.Values.Single(m => m.TrackFrameId == trackFrameId);
                    int modelFrameId = mapping.ModelFrameId;
                    // A track cell ID of 0 or less means no cell in that frame; such entries add
                    // no point, so the track's point list can have gaps.
                    int cellId = trackCellId > 0 ? mapping.TrackToModelCellId[trackCellId] : 0;

                    var frameData = FramesData.Values.Single(f => f.Frame.ID == modelFrameId);
                    var frame = frameData.Frame;

                    if (cellId > 0) {

                        var cell = frameData.Segmentation.Cells.Single(c => c.Label == cellId);
                        tps.Add(new TrackPoint(frame, cell));
                    }
                }

                // A track divides when it is a key in Mitoses; its two daughter IDs are stored
                // only when both differ from the -1 default.
                bool divides = mTrackResult.Mitoses.Keys.Contains(track.Key);
                int firstDaughterTrackId = -1;
                int secondDaughterTrackId = -1;
                if (divides) {
                    firstDaughterTrackId = mTrackResult.Mitoses[track.Key].Item1;
                    secondDaughterTrackId = mTrackResult.Mitoses[track.Key].Item2;
                }

                // Disappears is set for tracks listed in Apoptoses; AddTrackedCell turns it into a
                // VANISHES ending unless an earlier ending rule applies.
                bool disappears = mTrackResult.Apoptoses.Contains(track.Key);

                CellTrack ct = new CellTrack() {
                    TrackId = track.Key,
                    Track = tps,
                    IsTracked = false,
                    IsActive = true,
                    Disappears = disappears
                };

                if (firstDaughterTrackId != -1 && secondDaughterTrackId != -1) {
                    ct.ChildrenTrackIds.Add(firstDaughterTrackId);
                    ct.ChildrenTrackIds.Add(secondDaughterTrackId);
                }
                mCellTracks.Add(track.Key, ct);
                pg.Tick(1);
                cancel.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Entfernt alle CellTracks, welche von manuellen Korrekturen ausgeschlossen werden.
        /// Entsprechende Track-IDs werden entfernt.
        /// Alle Tracks, die nicht zu manuellen Korrekturen konvergieren, werden inaktiv.
        /// Bei mehreren TrackExcludes wird der am besten passende ausgewählt.
        /// </summary>
        public void FilterCellTracks() {
            // Only cells reached by more than one track are visited, oldest frame first, and for
            // each one all tracks except at most one are cut away from it.
            var modelCells = mModelCellTrackIds.Where(t => t.Value.Count > 1).OrderBy(t => t.Key.Frame.CreateDateTime).Select(i => i.Key).ToList();

            foreach (var modelCell in modelCells) {
                // A copy, because ResolveTrack changes the stored list while this one is being
                // filtered.
                List<int> trackIds = new List<int>(mModelCellTrackIds[modelCell]);
                Dictionary<int, TrackDependence> trackDependences = new Dictionary<int, TrackDependence>();

                // Beste TrackID in diesem Teilbaum ermitteln: Sammle Dependency-Information für alle TrackIDs und korrigiere ggfs die TrackCorrections.
                if (this.TrackCorrections.Corrections.Any()) {
                    // For each competing track the latest correction (by DateTime) that is not
                    // neutral about the track decides its dependence; tracks no correction speaks
                    // about stay neutral.
                    foreach (int trackId in trackIds) {
                        // Hole die letzte Dependency-Information die das CellTrack ausdrückt
                        TrackDependence dependence = TrackDependence.Neutral;
                        var cellTrack = mCellTracks[trackId];
                        foreach (var correction in this.TrackCorrections.Corrections.OrderBy(c => c.DateTime)) {
                            var d = correction.IsDependentOnTrack(modelCell, cellTrack, mCellTracks);
                            if (d != TrackDependence.Neutral) {
                                dependence = d;
                            }
                        }
                        trackDependences.Add(cellTrack.TrackId, dependence);
                    }

                    // alle Tracks, die als TrackToExist bezeichnet wurden, bleiben erhalten, alle anderen werden dropped. Tracks, die nie in Korrekturen referenziert wurden, bleiben auch erhalten.
                    var tracksDependentToExist = trackDependences.Where(d => d.Value == TrackDependence.TrackToExist)
                        .Select(d => d.Key).ToList();
                    // Tracks a correction rejects are dropped; if any track is demanded, every
                    // track not demanded is dropped too, while neutral tracks remain only when
                    // none is demanded.
                    var tracksDependentToNotExist = trackDependences.Where(d => d.Value == TrackDependence.TrackNotToExist)
                        .Select(d => d.Key).ToList();
                    // Die TrackIDs, die weder zurückgehalten werden sollen, noch zusätzlich zugelassen werden sollen, zum Löschen markieren
                    tracksDependentToNotExist.ForEach(t => trackIds.Remove(t));

                    if (tracksDependentToExist.Any()) {
                        // Zusätzlich müssen noch diejenigen zum Löschen markiert werden, die in einer Korrektur als überflüssig markiert wurden.
                        trackIds.RemoveAll(t => !tracksDependentToExist.Contains(t));
                    }
                }

                // Aufräumen zum ausführen.
                int bestTrackId = -1;
                // One survivor is kept; several are ranked by FindBestTrack; with none,
                // bestTrackId stays -1 and every track is cut away from the cell.
                if (trackIds.Count() == 1) {
                    bestTrackId = trackIds.First();
                } else if (trackIds.Count() > 1) {
                    CellTrack bestTrack = null;

                    if (bestTrack == null) {
                        bestTrack = FindBestTrack(modelCell, trackIds);

                    }
                    if (bestTrack != null) {
                        bestTrackId = bestTrack.TrackId;
                    }
                }

                // Reads the stored list again instead of trackIds, so tracks dropped by
                // corrections are also resolved; it is copied because ResolveTrack removes IDs
                // from it.
                foreach (var otherTrackId in new List<int>(mModelCellTrackIds[modelCell].Where(i => i != bestTrackId))) {
                    ResolveTrack(otherTrackId, modelCell);
                }
            }
        }

        private void ResolveTrack(int id, ModelCell cell) {
            // Removes the given cell from track id. A single-point track is deleted; a track
            // starting at the cell loses its first point; a track ending at the cell loses its
            // last point and its daughters; a cell in the middle splits the track at the following
            // frame.
            var track = mCellTracks[id];
            // Single requires the track to contain exactly one point for this cell, matched by
            // frame GUID and label.
            var tp = track.Track.Single(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label);
            bool removeTrack = false;
            if (track.Track.Count() == 1) {
                mCellTracks.Remove(id);
                removeTrack = true;
            } else if (tp == track.Track.First()) {
                track.Track.Remove(tp);
                removeTrack = true;
            } else if (tp == track.Track.Last()) {
                // Losing the last point detaches the division, so the daughter IDs are cleared.
                track.Track.Remove(tp);
                track.ChildrenTrackIds.Clear();
            } else {
                var tpIndex = track.Track.IndexOf(tp);
                // TrackCorrection.SplitTrack is given the frame after the cell; the returned track
                // is marked as cut at its beginning and this one as cut at its end, which
                // AddTrackedCell turns into CUT_BEGINNING and CUT_END.
                ModelFrame splitFrame = track.Track[tpIndex + 1].Frame;
                var splitOffTrack = TrackCorrection.SplitTrack(mModelCellTrackIds, mCellTracks, track, splitFrame);
                track.Track.Remove(tp);
                splitOffTrack.Adjustment.IsBeginningCut = true;
                track.Adjustment.IsEndCut = true;
            }
            // The track ID is removed from this cell's entry in every case.
            mModelCellTrackIds[cell].RemoveAll(i => i == id);

            if (removeTrack) {
                // Every track that lists the removed ID as a daughter is updated through
                // TrackCorrection.RemoveDaughterFromMother.
                foreach (var anyCell in mCellTracks.Values.Where(t => t.ChildrenTrackIds.Contains(id)).ToList()) {
                    TrackCorrection.RemoveDaughterFromMother(mModelCellTrackIds, mCellTracks, anyCell, id);
                }
            }
        }

        private CellTrack FindBestTrack(ModelCell cell, List<int> trackIds) {
            // Ranks candidate tracks by the average pixel distance between the shared cell and its
            // neighbours in each track; the smallest average wins. Example: track A with
            // neighbours 3 and 5 px away averages 4, track B with only a predecessor 6 px away
            // averages 6, so A is chosen.
            CellTrack best = null;

            var possibleTracks = mCellTracks.Values.Where(t => trackIds.Contains(t.TrackId)).ToList();

            double minDistance = double.MaxValue;
            foreach (var candidateTrack in possibleTracks) {
                // Single-point tracks have no neighbours and are never chosen; if every candidate
                // has one point, null is returned and FilterCellTracks resolves all of them.
                if (candidateTrack.Track.Count() > 1) {
                    var tp = candidateTrack.Track.Single(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label);
                    int tpIndex = candidateTrack.Track.IndexOf(tp);
                    var neighbourDistances = new List<double>();
                    if (tpIndex > 0) {
                        var prevTp = candidateTrack.Track[tpIndex - 1];
                        neighbourDistances.Add(prevTp.Cell.PositionPxlRelativeTo(tp.Cell).Length);
                    }
                    if (tpIndex < candidateTrack.Track.Count() - 1) {
                        var nextTp = candidateTrack.Track[tpIndex + 1];
                        neighbourDistances.Add(nextTp.Cell.PositionPxlRelativeTo(tp.Cell).Length);
                    }
                    var avg = neighbourDistances.Average();
                    // Strict comparison, so on equal averages the earlier candidate is kept.
                    if (avg < minDistance) {
                        minDistance = avg;
                        best = candidateTrack;
                    }
                }
            }

            return best;
        }

        private CellTrack UpdateCellTrack(TrackedCell trackedCell, Dictionary<TrackedCell, CellTrack> trackedCellTrackDictionary) {
            List<CellTrack> matchingCellTracks = new List<CellTrack>();
            CellTrack matchingCellTrack = null;
            ModelCell oldInitialCell = trackedCell.InitialCell;
            // Looks for the current cell corresponding to the tracked cell's initial cell among
            // cells of the same frame, using ModelCell.FindMatchingModelCell.
            ModelCell newInitialCell = ModelCell.FindMatchingModelCell(oldInitialCell, mModelCellTrackIds.Keys.Where(c => c.Frame.GUID == oldInitialCell.Frame.GUID).ToList());
            if (newInitialCell != null) {
                foreach (int trackId in mModelCellTrackIds[newInitialCell]) {
                    CellTrack matchingCellTrackCandidate = null;
                    if (ActiveCellTracks.TryGetValue(trackId, out matchingCellTrackCandidate)) {
                        // Only active tracks that start at the tracked cell's initial cell are
                        // candidates; the comparison still uses the old InitialCell, which is
                        // replaced only below.
                        if (matchingCellTrackCandidate.InitialCell.Label == trackedCell.InitialCell.Label && matchingCellTrackCandidate.InitialFrame.GUID == trackedCell.InitialFrame.GUID) {
                            matchingCellTracks.Add(matchingCellTrackCandidate);
                        }
                    }
                }
            }
            if (matchingCellTracks.Count() > 0) {
                // Get the ModelCell from the new set - if we keep the old one, correction won't work.
                matchingCellTrack = GetBestMatchingCellTrack(trackedCell, matchingCellTracks, trackedCellTrackDictionary);
                // Replaced only when at least one candidate track was found; otherwise the tracked
                // cell is removed by UpdateTrackedCells.
                trackedCell.InitialCell = newInitialCell;
            }


            return matchingCellTrack;
        }

        private CellTrack GetBestMatchingCellTrack(TrackedCell trackedCell, List<CellTrack> matchingCellTracks, Dictionary<TrackedCell, CellTrack> trackedCellTrackDictionary) {
            CellTrack bestMatchingCellTrack = null;
            // For the case that there are several CellTracks wich match the initial cell information, the track identity check is also neccessary.
            if (matchingCellTracks.Count() > 1) {
                // Several candidates are ranked by how many points agree position by position with
                // the tracked cell's old track, each old point first being mapped to its current
                // cell. Example: old track A, B, C against candidates A, B, D and A, E, C: both
                // score 2, and the first keeps the place because the comparison is strict.
                int lineMatches = 0;
                var oldCellTrack = trackedCellTrackDictionary[trackedCell];

                foreach (var cellTrack in matchingCellTracks) {
                    int lineMatchesCandidate = 0;
                    // Only positions present in both tracks are compared, so a longer candidate
                    // gains nothing from its extra points.
                    for (int i = 0; i < cellTrack.Track.Count(); i++) {
                        var candidateTrackpoint = cellTrack.Track[i];
                        if (oldCellTrack.Track.Count() > i) {
                            var oldTrackpoint = oldCellTrack.Track[i];
                            var newCandidateOldCell = ModelCell.FindMatchingModelCell(oldTrackpoint.Cell, mModelCellTrackIds.Keys.Where(c => c.Frame.GUID == oldTrackpoint.Cell.Frame.GUID).ToList());
                            if (newCandidateOldCell.Label == candidateTrackpoint.Cell.Label && newCandidateOldCell.Frame.GUID == candidateTrackpoint.Frame.GUID) {
                                ++lineMatchesCandidate;
                            }
                        }
                    }
                    // A candidate needs at least one matching point to be chosen; if none matches,
                    // null is returned even though candidates exist. The old-track lookup above
                    // throws if the tracked cell has no entry in the dictionary.
                    if (lineMatchesCandidate > lineMatches) {
                        lineMatches = lineMatchesCandidate;
                        bestMatchingCellTrack = cellTrack;
                    }
                }
            } else if (matchingCellTracks.Count() == 1) {
                bestMatchingCellTrack = matchingCellTracks.First();
            }

            return bestMatchingCellTrack;
        }

        public void StoreCellTracksInfo(Dictionary<TrackedCell, bool> trackedCellInclude) {
            // Replaces the snapshot completely. Pixel coordinates are truncated to int, and
            // Included falls back to true for cells not in the given dictionary.
            StoredCellTracksInfo.Clear();
            foreach (TrackedCell trackedCell in TrackedCells) {
                StoredCellTrackInfo info = new StoredCellTrackInfo() {
                    FamilyNumber = trackedCell.FamilyNumber,
                    Color = trackedCell.Color,
                    InitialFrameGUID = trackedCell.InitialFrame.GUID,
                    InitialCellPosX = (int)trackedCell.InitialCell.PositionPxl().X,
                    InitialCellPosY = (int)trackedCell.InitialCell.PositionPxl().Y,
                    Included = trackedCellInclude.ContainsKey(trackedCell) ? trackedCellInclude[trackedCell] : true
                };
                StoredCellTracksInfo.Add(info);
            }
        }

        private TrackedCell GetBestMatchingTrackedCell(CellTrack track, IEnumerable<TrackedCell> trackedCells, Dictionary<TrackedCell, CellTrack> trackedCellTrackDictionary) {
            TrackedCell bestMatchingTrackedCell = null;
            // Same point-by-point ranking as GetBestMatchingCellTrack, here choosing among tracked
            // cells by comparing each one's old track with the given daughter track; the
            // comparison stops at the end of the shorter track.
            if (trackedCells.Count() > 1) {
                int lineMatches = 0;
                foreach (var candidateTrackedCell in trackedCells) {
                    int lineMatchesCandidate = 0;
                    var candidateCellTrack = trackedCellTrackDictionary[candidateTrackedCell];
                    for (int i = 0; i < track.Track.Count(); i++) {
                        var candidateTrackpoint = track.Track[i];
                        if (candidateCellTrack.Track.Count() <= i) {
                            break;
                        }
                        var oldTrackpoint = candidateCellTrack.Track[i];
                        var newCandidateOldCell = ModelCell.FindMatchingModelCell(oldTrackpoint.Cell, mModelCellTrackIds.Keys.Where(c => c.Frame.GUID == oldTrackpoint.Cell.Frame.GUID).ToList());
                        if (newCandidateOldCell.Label == candidateTrackpoint.Cell.Label && newCandidateOldCell.Frame.GUID == candidateTrackpoint.Frame.GUID) {
                            ++lineMatchesCandidate;
                        }
                    }
                    if (lineMatchesCandidate > lineMatches) {
                        lineMatches = lineMatchesCandidate;
                        bestMatchingTrackedCell = candidateTrackedCell;
                    }
                }
            } else if (trackedCells.Count() == 1) {
                bestMatchingTrackedCell = trackedCells.First();
            }
            return bestMatchingTrackedCell;
        }
        /// <summary>
        /// Setzt Farbe von TrackedCell: Von Parent kopieren, wenn vorhanden, sonst neue generieren.
        /// </summary>
        private void SetTrackedCellColor(TrackedCell cell) {
            // Daughters inherit the parent's color; only roots get a newly generated one.
            if (cell.Parent != null) {
                cell.Color = cell.Parent.Color;
            } else {
                cell.Color = GetTrackedCellColor();
            }
        }

        /// <summary>
        /// Ermittelt Farbe aus rotierendem Farbton des Farbkreises.
        /// </summary>
        private Color GetTrackedCellColor() {
            // Tries color index 0, 1, 2 and so on until the color is not used by any tracked cell.
            // Example: index 0 gives hue (202.5 mod 360) × 2/3 = 135 and lightness 100; index 1
            // gives hue (424.9923 mod 360) × 2/3 ≈ 43.3 and lightness ≈ 149.4.
            List<Color> existingColors = TrackedCells.Select(c => c.Color).ToList();
            int i = 0;
            Color matchingColor = new Color();
            bool ok = false;
            while (!ok) {
                double hue = ((i * mCellHueRotation) + mCellStartHue) % 360 * (2 / 3.0);
                // Multiplication and modulo bind left to right here, so the lightness is the
                // minimum plus (i × step / 360 × 80) mod 80 with the current constants.
                double lightness = mCellMinLightness + (i * (mCellHueRotation / 360.0)) * (mCellMaxLightness - mCellMinLightness) % (mCellMaxLightness - mCellMinLightness);
                Color testColor = new HSLColor(hue, mCellSaturation, lightness).ToColor();
                if (!existingColors.Contains(testColor)) {
                    matchingColor = testColor;
                    ok = true;
                }
                i++;
            }
            return matchingColor;
        }

        private void ApplyPreTrackingCorrections() {
            // Replayed oldest first, so a later correction can override an earlier one in the
            // scores before the tracker runs.
            foreach (var correction in this.TrackCorrections.Corrections.OrderBy(c => c.DateTime)) {
                correction.ExecutePreTracking(TrackingScores);
            }
        }

        private bool ApplyPostTrackingCorrections(bool trackingUpdated) {
            bool ok = true;
            // Every correction is replayed even after one fails; the result is false if any of
            // them failed.
            foreach (var correction in this.TrackCorrections.Corrections.OrderBy(c => c.DateTime)) {
                if (!correction.ExecutePostTracking(mModelCellTrackIds, mCellTracks, trackingUpdated, TrackedCells)) {
                    ok = false;
                }
            }
            return ok;
        }

        private void AssignFamilyNumberToDescendants(List<TrackedCell> trackedCells) {
            // Each visited cell takes its parent's number and then its subtree is visited, so
            // whenever a root is reached its whole family gets the root's number. Cells are
            // visited again as children of their parents, which settles any cell seen before its
            // parent.
            foreach (var trackedCell in trackedCells) {
                if (trackedCell.Parent != null) {
                    trackedCell.FamilyNumber = trackedCell.Parent.FamilyNumber;
                }
                if (trackedCell.Children.Any()) {
                    AssignFamilyNumberToDescendants(trackedCell.Children);
                }
            }
        }

        /// <summary>
        /// Bestimmt die Anzahl der Zellen pro Frame, die für den Track vorgesehen sind.
        /// </summary>
        private Dictionary<int, int> GetNbrObjectsPerFrame(bool includeEdgeCells) {
            // Counts cells with the same edge filter as UpdateFrameCellIdMappings, so each count
            // equals the number of track cell IDs in that frame's mapping. Keyed by track frame
            // ID; frames without a segmentation are left out.
            Dictionary<int, int> nbrObjectsPerFrame = new Dictionary<int, int>();
            foreach (var frameData in FramesData.Values) {
                var segmentation = frameData.Segmentation;
                if (segmentation != null) {
                    nbrObjectsPerFrame.Add(FrameCellIdMappings[frameData.Frame.ID].TrackFrameId, segmentation.Cells.Where(c => includeEdgeCells || !c.OnEdge).ToList().Count);
                }
            }
            return nbrObjectsPerFrame;
        }

        private ModelCell GetModelCell(TrackedCell trackedCell, ModelFrame frame) {
            // Reads from the last built Result; returns null when the tracked cell is not in it,
            // the frame is null or the frame has no entry.
            TrackingResult.TrackedCellResult trackedCellResult;
            ModelCell modelCell = null;
            TrackedCellInFrameData trackedCellInFrameData;
            if (Result.Data.TryGetValue(trackedCell, out trackedCellResult)) {
                if (frame != null && trackedCellResult.Points.TryGetValue(frame, out trackedCellInFrameData)) {
                    modelCell = trackedCellInFrameData.Cell;
                }
            }
            return modelCell;
        }

        private void UpdateCorrections() {
            // Failures are collected first and removed afterwards, because removing items from a
            // List during its foreach would throw.
            var failedUpdateCorrections = new List<TrackCorrection>();

            // Aktualisiere alle Korrekturen für die im System aktuell aktiven Frames.
            foreach (var correction in TrackCorrections.Corrections) {
                // Prüft, ob die Korrektur noch gültig ist, möglplicherweise versucht sich die Korrektur auch zu retten, 
                // indem die gleichen Frames ggf. Anteile an Korrekturen schon beinhalt.
                if (!correction.Update(FramesData)) {
                    failedUpdateCorrections.Add(correction);
                }
            }

            // Entferne die Korrekturen, die gemäß Update nun nicht mehr valide in ihrer zuvor korrigierenden Intention sind.
            this.TrackCorrections.Corrections.RemoveAll(c => failedUpdateCorrections.Contains(c));
        }

        private void UpdateIgnoredIssues() {
            // Same two-step removal as UpdateCorrections, applied to ignored issues.
            var failedUpdateIgnoredIssues = new List<IgnoredIssue>();
            foreach (var ignoredIssue in IgnoredIssues) {
                // Prüft, ob die Korrektur noch gültig ist, möglplicherweise versucht sich die Korrektur auch zu retten, 
                // indem die gleichen Frames ggf. Anteile an Korrekturen schon beinhalt.
                if (!ignoredIssue.Update(FramesData)) {
                    failedUpdateIgnoredIssues.Add(ignoredIssue);
                }
            }

            // Entferne die Korrekturen, die gemäß Update nun nicht mehr valide in ihrer zuvor korrigierenden Intention sind.
            this.IgnoredIssues.RemoveAll(c => failedUpdateIgnoredIssues.Contains(c));
        }

        #endregion

        #region public behaviors

        public void UpdateFrameCellIdMappings() {
            // Die Frame-IDs nach dem Import sind fortlaufende IDs der verwendeten Frames.
            int mappedFrameId = 1;
            // Cleared in place, because TrackingScores holds the same dictionary instance.
            FrameCellIdMappings.Clear();
            foreach (var frameData in FramesData.Values) {
                // Es muss ein Mapping-Container erzeugt werden, da das Tracking baasierend auf IDs > 0 beginnen muss.
                Dictionary<int, int> modelToTrackCellId = new Dictionary<int, int>();
                Dictionary<int, int> trackToModelCellId = new Dictionary<int, int>();
                int idCounter = 1;
                if (frameData.Segmentation != null) {
                    foreach (var modelCell in frameData.Segmentation.Cells.Where(c => Analysis.IncludeEdgeCells || !c.OnEdge)) {
                        modelToTrackCellId.Add(modelCell.Label, idCounter);
                        trackToModelCellId.Add(idCounter, modelCell.Label);
                        ++idCounter;
                    }
                }
                FrameCellIdMapping mapping = new FrameCellIdMapping();
                mapping.ModelFrameId = frameData.Frame.ID;
                mapping.TrackFrameId = mappedFrameId;
                mapping.ModelToTrackCellId = modelToTrackCellId;
                mapping.TrackToModelCellId = trackToModelCellId;
                FrameCellIdMappings.Add(frameData.Frame.ID, mapping);

                ++mappedFrameId;
            }
        }


        private void OnCellTracksListChanged(bool changed) {
            // The argument is ignored; any reported change raises the flag.
            HasTrackedCellListChanges = true;
        }
        #endregion

        #region Track Issues
        /// <summary>
        /// Cell-level issues are searched first, then track-level issues, both with the same
        /// sensitivity and list of ignored issues.
        /// </summary>
        private void IdentifyIssues(double issueSensitivity, List<TrackedCell> trackedCells, Dictionary<TrackedCell, IntTrackedCellData> cellsData, SortedDictionary<ModelFrame, IntFrameData> framesData) {
            // Find Issues
            TrackingIssueHelper.IdentifyCellIssues(issueSensitivity, cellsData, framesData, IgnoredIssues);
            TrackingIssueHelper.IdentifyTrackIssues(issueSensitivity, trackedCells, cellsData, framesData, IgnoredIssues);
        }
        #endregion
    }
}
