/*
 * Records one user correction to automatic cell tracking and provides the shared helpers its
 * subclasses use to apply it. Before tracking runs, the protected Enforce and Remove helpers
 * rewrite the migration, mitosis, appearance, disappearance and apoptosis scores held in
 * TrackingScores. They first turn each frame and cell into tracker ids through that frame's id
 * mapping; -1 marks an unmapped frame or cell, and the Enforce helpers then add no new score.
 * After tracking, the static helpers edit the track graph, which is kept in two parallel maps:
 * track id to CellTrack, and cell to the ids of the tracks that contain it. Helpers that split or
 * merge tracks re-point the moved cells in the second map before removing those points from their
 * source track. Override and Update keep a stored list of corrections consistent when corrections
 * pile up or the segmentation is recomputed.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.Reconstruction;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public abstract class TrackCorrection : ICloneable
    {
        /// <summary>
        /// Raised only through OnCellTracksListChanged, which passes the bool on to listeners
        /// unchanged.
        /// </summary>
        public event Action<bool> CellTracksListChanged;

        protected ModelFrame Frame { get; set; }
        /// <summary>
        /// The cell the correction targets. Update may replace it with the matching cell from a new
        /// segmentation, and Override compares it with == to find corrections on the same cell.
        /// </summary>
        public ModelCell Cell { get; set; }
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Every score query and Enforce/Remove helper reads this object, yet this class never
        /// assigns it, so a subclass must set it before calling any of them.
        /// </summary>
        protected TrackingScores TrackingScores{get;set;}

        public TrackCorrection(ModelFrame frame, ModelCell cell, DateTime dateTime)
        {
            Frame = frame;
            Cell = cell;
            DateTime = dateTime;
        }

        /// <summary>
        /// Drops from previousCorrections every earlier non-AddTrack correction whose Cell equals
        /// this one, so only the newest such correction stays for a cell. AddTrack corrections are
        /// always kept. The two dictionaries are not used in this base version.
        /// </summary>
        public virtual void Override(List<TrackCorrection> previousCorrections, Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks)
        {
            // Matches are collected first and removed afterwards, because removing items from a
            // list while the Where query is still enumerating it would throw.
            var sameCorrections = new List<TrackCorrection>();
            foreach (var previousCorrection in previousCorrections.Where(c => !(c is AddTrack) && c.Cell == Cell))
            {
                sameCorrections.Add(previousCorrection);

            }
            
            sameCorrections.ForEach(c => 
                {
                    previousCorrections.Remove(c);
                });
        }
        public abstract void WriteToXml(System.Xml.XmlTextWriter writer);
        public abstract object Clone();
        public abstract TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int, CellTrack> cellTracks);
        /// <summary>
        /// Rebinds Cell to its counterpart in the current segmentation of Frame and reports whether
        /// that happened. When no match is found, Cell keeps its old reference and the method
        /// returns false. Frame must be a key of frameData, because the SortedDictionary indexer
        /// throws on a missing key.
        /// </summary>
        public virtual bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            bool affected = false;
            var newCells = frameData[Frame].Segmentation.Cells;
            var newCell = ModelCell.FindMatchingModelCell(Cell, newCells);
            if(newCell != null)
            {
                Cell = newCell;
                affected = true;
            }
            return affected;
        }
        protected virtual void OnCellTracksListChanged(bool hasChanged)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot turn the call into a null invocation.
            var listener = CellTracksListChanged;
            if (listener != null) listener(hasChanged);
        }

        /// <summary>
        /// Subclasses apply themselves in two phases: first to the score set that the Enforce and
        /// Remove helpers edit, then to the track maps that the static helpers edit.
        /// </summary>
        public abstract void ExecutePreTracking(TrackingScores trackingScores);
        public abstract bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells);

        /// <summary>
        /// Migration scores are keyed by the frame they leave from, so this returns every candidate
        /// move out of cell, whatever its target.
        /// </summary>
        protected List<MigrationScore> GetMigrationScoresFromCell(ModelFrame frame, ModelCell cell)
        {
            int cellId = GetTrackCellId(frame,cell);
            int frameId = GetTrackFrameId(frame);

            return this.TrackingScores.MigrationScores.Where(s => s.trackFrameId == frameId && s.sourceTrackCellId == cellId).ToList();
        }
        /// <summary>
        /// Filters on the source frame's tracker id, because that is the frame id stored in
        /// migration scores, but looks up the cell id in the target frame's mapping. The result is
        /// every candidate move into targetCell.
        /// </summary>
        protected List<MigrationScore> GetMigrationScoresToCell(ModelFrame sourceFrame, ModelFrame targetFrame, ModelCell targetCell)
        {
            int sourceFrameId = GetTrackFrameId(sourceFrame);
            int cellId = GetTrackCellId(targetFrame,targetCell);

            return this.TrackingScores.MigrationScores.Where(s => s.trackFrameId == sourceFrameId && s.targetTrackCellId == cellId).ToList();
        }
        /// <summary>
        /// Returns null when no score links the two cells. SingleOrDefault throws if the score list
        /// holds two entries for the same pair.
        /// </summary>
        protected MigrationScore GetMigrationScore(ModelFrame sourceFrame, ModelFrame targetFrame, ModelCell sourceCell, ModelCell targetCell)
        {

            int trackFrameId = GetTrackFrameId(sourceFrame);
            int sourceCellId = GetTrackCellId(sourceFrame,sourceCell);
            int targetCellId = GetTrackCellId(targetFrame,targetCell);

            return this.TrackingScores.MigrationScores.SingleOrDefault(s => s.trackFrameId == trackFrameId && s.sourceTrackCellId == sourceCellId && s.targetTrackCellId == targetCellId);
        }

        /// <summary>
        /// Returns every candidate division of motherCell in frame; the daughter ids in each score
        /// refer to cells of the next frame.
        /// </summary>
        protected List<MitosisScore> GetMitosisScores(ModelFrame frame, ModelCell motherCell)
        {
            int motherCellId = GetTrackCellId(frame,motherCell);
            int frameId = GetTrackFrameId(frame);

            return this.TrackingScores.MitosisScores.Where(s => s.trackFrameId == frameId && s.parentTrackCellId == motherCellId).ToList(); 
        }
        /// <summary>
        /// Exact match on mother and both daughters in that order. A score stored with the
        /// daughters swapped is not found.
        /// </summary>
        protected MitosisScore GetMitosisScore(ModelFrame sourceFrame, ModelFrame targetFrame, ModelCell motherCell, ModelCell daughterCell1, ModelCell daughterCell2)
        {
            int trackFrameId = GetTrackFrameId(sourceFrame);
            int motherCellId = GetTrackCellId(sourceFrame,motherCell);
            int daughter1CellId = GetTrackCellId(targetFrame,daughterCell1);
            int daughter2CellId = GetTrackCellId(targetFrame,daughterCell2);

            return this.TrackingScores.MitosisScores.SingleOrDefault(s => s.trackFrameId == trackFrameId && s.parentTrackCellId == motherCellId && s.child1TrackCellId == daughter1CellId && s.child2TrackCellId == daughter2CellId);
        }


        /// <summary>
        /// Appearance and disappearance scores are keyed by the frame the cell lives in. Like the
        /// other single-score queries, these return null when nothing matches.
        /// </summary>
        protected AppearanceScore GetAppearScore(ModelFrame frame, ModelCell cell)
        {
            int frameId = GetTrackFrameId(frame);
            int cellId = GetTrackCellId(frame,cell);

            return this.TrackingScores.AppearanceScores.SingleOrDefault(s => s.trackFrameId == frameId && s.trackCellId == cellId);
        }
        protected DisappearanceScore GetDisappearScore(ModelFrame frame, ModelCell cell)
        {
            int frameId = GetTrackFrameId(frame);
            int cellId = GetTrackCellId(frame,cell);

            return this.TrackingScores.DisappearanceScores.SingleOrDefault(s => s.trackFrameId == frameId && s.trackCellId == cellId);
        }

        /// <summary>
        /// Forces sourceCell to migrate to each cell in targetCells. Each pair's migration score
        /// gets migration_maxscore and its no-migration score gets minProbability. Existing scores
        /// are updated in place; missing ones are created only when all three ids are mapped.
        /// Afterwards, every other migration in the source frame that leaves sourceCell or enters
        /// one of the targets is removed, together with any mitosis score built on it.
        /// </summary>
        protected void EnforceMigration(ModelFrame sourceFrame, ModelFrame targetFrame, ModelCell sourceCell, List<ModelCell> targetCells)
        {
            var newScores = new List<MigrationScore>();

            int sourceFrameId = GetTrackFrameId(sourceFrame);
            int targetFrameId = GetTrackFrameId(targetFrame);
            int sourceCellId = GetTrackCellId(sourceFrame,sourceCell);

            var targetCellIds = new List<int>();

            foreach(var targetCell in targetCells)
            {
                MigrationScore score = this.GetMigrationScore(sourceFrame, targetFrame, sourceCell, targetCell);
                int targetCellId = GetTrackCellId(targetFrame,targetCell);
                targetCellIds.Add(targetCellId);
                bool valid=true;

                // An existing score is reused and its two values are overwritten, so its volume
                // fields stay as they were.
                if (score != null)
                {
                    score.scoreMigration = this.TrackingScores.TrackingSettings.migration_maxscore;
                    score.scoreNoMigration = this.TrackingScores.TrackingSettings.minProbability;
                }
                else
                {
                    double maxpenalty = Math.Log(1 - this.TrackingScores.TrackingSettings.migration_probability);
                    double maxDist = Math.Log(1.0 / (this.TrackingScores.TrackingSettings.migration_imageheight * this.TrackingScores.TrackingSettings.migration_imagewidth));

                    // A pair with an unmapped frame or cell gets no score. Its target id (-1) is
                    // still added to targetCellIds, so scores keyed with -1 targets would also be
                    // cleared below.
                    if (sourceCellId != -1 && targetCellId != -1 && sourceFrameId != -1)
                    {
                        score = new MigrationScore
                        {
                            trackFrameId = sourceFrameId,
                            sourceTrackCellId = sourceCellId,
                            targetTrackCellId = targetCellId,
                            scoreMigration = this.TrackingScores.TrackingSettings.migration_maxscore,
                            scoreNoMigration = this.TrackingScores.TrackingSettings.minProbability,
                            sourceVolume = CellFeatures.FeatureValue(sourceCell,CellFeature.VOLUMEUM3),
                            targetVolume = CellFeatures.FeatureValue(targetCell,CellFeature.VOLUMEUM3)

                        };
                    }
                    else
                    {
                        valid = false;
                    }
                }

                if(valid)
                {
                    newScores.Add(score);
                }
            }

            // Every forced score, reused ones included, is taken out of MigrationScores here.
            // Scores that survive are put back on the last line, so reused scores end up at the
            // end of the list.
            var migrationScoresToRemove = this.TrackingScores.MigrationScores.Where(s => s.trackFrameId==sourceFrameId && (s.sourceTrackCellId == sourceCellId || targetCellIds.Contains(s.targetTrackCellId)) ).ToList();
            migrationScoresToRemove.ForEach(s=>this.TrackingScores.MigrationScores.Remove(s));
            // Removing the kept scores from the removal list keeps the mitosis cleanup below
            // limited to migrations that are really being discarded.
            newScores.ForEach(s => migrationScoresToRemove.Remove(s));

            foreach (var mig in migrationScoresToRemove)
            {
                // A division whose mother-to-daughter link was just discarded cannot remain valid,
                // so every mitosis score using that source and target pair goes too.
                this.TrackingScores.MitosisScores.RemoveAll(s => s.trackFrameId == mig.trackFrameId && s.parentTrackCellId == mig.sourceTrackCellId && (s.child1TrackCellId == mig.targetTrackCellId || s.child2TrackCellId == mig.targetTrackCellId));
            }

            newScores.ForEach(s => this.TrackingScores.MigrationScores.Add(s));
        }
        /// <summary>
        /// Forces motherCell to divide into exactly these two daughters. All other mitosis scores
        /// of the mother in sourceFrame are deleted, and the chosen one gets scoreMitosis 0 and
        /// scoreNoMitosis minProbability. If the score does not exist and any id is -1, nothing
        /// changes, and the competing scores are kept as well.
        /// </summary>
        protected void EnforceMitosis(ModelFrame sourceFrame, ModelFrame targetFrame, ModelCell motherCell, ModelCell daughterCell1, ModelCell daughterCell2)
        {
            var score = this.GetMitosisScore(sourceFrame, targetFrame, motherCell, daughterCell1, daughterCell2);
            var mitosisScoresFromMother = this.GetMitosisScores(sourceFrame, motherCell);

            if (score != null)
            {
                // The chosen score is taken out of the mother's list first, so the RemoveAll that
                // follows deletes only its rivals.
                mitosisScoresFromMother.Remove(score);
                this.TrackingScores.MitosisScores.RemoveAll(s => mitosisScoresFromMother.Contains(s));

                score.scoreMitosis = 0;
                score.scoreNoMitosis = this.TrackingScores.TrackingSettings.minProbability;
            }
            else
            {
                int cellTrackFrameId = GetTrackFrameId(sourceFrame);
                int motherCellTrackId = GetTrackCellId(sourceFrame,motherCell);
                int daughterCell1TrackId = GetTrackCellId(targetFrame,daughterCell1);
                int daughterCell2TrackId = GetTrackCellId(targetFrame,daughterCell2);

                if(cellTrackFrameId != -1 && motherCellTrackId != -1 && daughterCell1TrackId != -1 && daughterCell2TrackId != -1)
                {
                    this.TrackingScores.MitosisScores.RemoveAll(s => mitosisScoresFromMother.Contains(s));

                    this.TrackingScores.MitosisScores.Add(new MitosisScore
                    {
                        trackFrameId = cellTrackFrameId,
                        parentTrackCellId = motherCellTrackId,
                        child1TrackCellId = daughterCell1TrackId,
                        child2TrackCellId = daughterCell2TrackId,
                        scoreMitosis = 0,
                        scoreNoMitosis = this.TrackingScores.TrackingSettings.minProbability
                    });
                }                            
            }
        }
        /// <summary>
        /// Forces targetCell to start a new track in targetFrame. Its appearance score is set or
        /// created with the same 0 and minProbability pair the other Enforce helpers use, and every
        /// migration into it from sourceFrame is then removed, along with the divisions built on
        /// those migrations.
        /// </summary>
        protected void EnforceAppear (ModelFrame sourceFrame, ModelFrame targetFrame, ModelCell targetCell)
        {
            var score = this.GetAppearScore(targetFrame, targetCell);
            int frameId = GetTrackFrameId(targetFrame);

            if (score != null)
            {
                score.scoreAppearance = 0;
                score.scoreNoAppearance = this.TrackingScores.TrackingSettings.minProbability;
            }
            else
            {
                var trackFrameId = GetTrackFrameId(targetFrame);
                var trackCellId = GetTrackCellId(targetFrame,targetCell);

                // An unmapped frame or cell gets no new appearance score, but the migration
                // removal below still runs.
                if(trackFrameId!=-1 && trackCellId !=-1)
                {
                    this.TrackingScores.AppearanceScores.Add(new AppearanceScore
                    {
                        trackFrameId = trackFrameId,
                        trackCellId = trackCellId,
                        scoreAppearance = 0,
                        scoreNoAppearance = this.TrackingScores.TrackingSettings.minProbability
                    });
                }
            }

            this.RemoveMigrationScoresToCell(sourceFrame, targetFrame, targetCell);
        }
        /// <summary>
        /// Same pattern as EnforceAppear, but for disappearance in frame. It leaves migration
        /// scores out of cell untouched; callers that also want those cut can use
        /// RemoveMigrationScoresFromCell.
        /// </summary>
        protected void EnforceDisappear(ModelFrame frame, ModelCell cell)
        {
            var score = this.GetDisappearScore(frame, cell);
            if (score != null)
            {
                score.scoreDisappearance = 0;
                score.scoreNoDisappearance = this.TrackingScores.TrackingSettings.minProbability;
            }
            else
            {
                var frameId = GetTrackFrameId(frame);
                var cellId = GetTrackCellId(frame,cell);

                if(frameId!=-1 && cellId !=-1)
                {
                    this.TrackingScores.DisappearanceScores.Add(new DisappearanceScore
                    {
                        trackFrameId = frameId,
                        trackCellId = cellId,
                        scoreDisappearance = 0,
                        scoreNoDisappearance = this.TrackingScores.TrackingSettings.minProbability
                    });
                }
            }

            
        }

        /// <summary>
        /// Mitosis scores are deleted before the migrations because they are matched through each
        /// migration's source and target ids. Both child positions are checked, so a division is
        /// removed if either daughter link disappears.
        /// </summary>
        protected void RemoveMigrationScoresFromCell(ModelFrame frame, ModelCell cell)
        {
            var removedMigrations = this.GetMigrationScoresFromCell(frame, cell);
            foreach (var mig in removedMigrations)
            {
                this.TrackingScores.MitosisScores.RemoveAll(s => s.trackFrameId == mig.trackFrameId && s.parentTrackCellId == mig.sourceTrackCellId && (s.child1TrackCellId == mig.targetTrackCellId || s.child2TrackCellId == mig.targetTrackCellId));
            }
            removedMigrations.ForEach(s => this.TrackingScores.MigrationScores.Remove(s));
        }
        /// <summary>
        /// Mirror of RemoveMigrationScoresFromCell for moves that end in targetCell, looked up with
        /// the source frame's id as the migration key.
        /// </summary>
        protected void RemoveMigrationScoresToCell(ModelFrame sourceFrame, ModelFrame targetFrame, ModelCell targetCell)
        {
            var removedMigrations = this.GetMigrationScoresToCell(sourceFrame, targetFrame, targetCell);
            foreach (var mig in removedMigrations)
            {
                this.TrackingScores.MitosisScores.RemoveAll(s => s.trackFrameId == mig.trackFrameId && s.parentTrackCellId == mig.sourceTrackCellId && (s.child1TrackCellId == mig.targetTrackCellId || s.child2TrackCellId == mig.targetTrackCellId));
            }
            removedMigrations.ForEach(s => this.TrackingScores.MigrationScores.Remove(s));
        }

        /// <summary>
        /// These four removals all key by the cell's own frame. A cell id of -1 removes only scores
        /// stored with -1, not every score in the frame.
        /// </summary>
        protected void RemoveDisappearanceScore(ModelFrame frame, ModelCell cell)
        {
            var cellId = GetTrackCellId(frame,cell);
            var frameId = GetTrackFrameId(frame);

            this.TrackingScores.DisappearanceScores.RemoveAll(s => s.trackFrameId == frameId && s.trackCellId == cellId);
        }
        protected void RemoveApoptosisScore(ModelFrame frame, ModelCell cell)
        {
            var cellId = GetTrackCellId(frame,cell);
            var frameId = GetTrackFrameId(frame);

            this.TrackingScores.ApoptosisScores.RemoveAll(s => s.trackFrameId == frameId && s.trackCellId == cellId);
        }
        protected void RemoveAppearanceScore(ModelFrame frame, ModelCell cell)
        {
            var cellId = GetTrackCellId(frame,cell);
            var frameId = GetTrackFrameId(frame);

            this.TrackingScores.AppearanceScores.RemoveAll(s => s.trackFrameId == frameId && s.trackCellId == cellId);
        }
        /// <summary>
        /// Removes every candidate division with cell as mother, whatever its daughters are.
        /// </summary>
        protected void RemoveMitosisScore(ModelFrame frame, ModelCell cell)
        {
            var cellId = GetTrackCellId(frame,cell);
            var frameId = GetTrackFrameId(frame);

            this.TrackingScores.MitosisScores.RemoveAll(s => s.trackFrameId == frameId && s.parentTrackCellId == cellId);
        }

        /// <summary>
        /// Maps a cell to its tracker id through its Label in the frame's mapping, returning -1
        /// when the label is unmapped. Unlike GetTrackFrameId, it indexes the mapping by frame.ID
        /// directly, so the frame must already be present in FrameCellIdMappings.
        /// </summary>
        protected int GetTrackCellId(ModelFrame frame, ModelCell cell)
        {
            var mapping = this.TrackingScores.FrameCellIdMappings[frame.ID];
            if(!mapping.ModelToTrackCellId.ContainsKey(cell.Label))
            {
                return -1;
            }
            else 
            {
                return mapping.ModelToTrackCellId[cell.Label];
            }

            
        }
        /// <summary>
        /// Returns -1 for frames that have no mapping. The Enforce helpers treat -1 as a reason not
        /// to create a score.
        /// </summary>
        protected int GetTrackFrameId(ModelFrame frame)
        {
            int trackFrameId = -1;

            if(this.TrackingScores.FrameCellIdMappings.ContainsKey(frame.ID))
            {
                trackFrameId = this.TrackingScores.FrameCellIdMappings[frame.ID].TrackFrameId;
            }

            return trackFrameId;
        }

        /// <summary>
        /// Deletes a track and, depth first, every descendant listed in ChildrenTrackIds, each
        /// child before its parent. The null check only skips entries stored with a null value; the
        /// indexer itself requires parentIdx to be a key.
        /// </summary>
        public static void RemoveDescendantTracks(Dictionary<int, CellTrack> cellTracks, int parentIdx)
        {
            var parent = cellTracks[parentIdx];
            if (parent != null)
            {
                foreach (var child in parent.ChildrenTrackIds)
                {
                    RemoveDescendantTracks(cellTracks, child);
                }
                cellTracks.Remove(parent.TrackId);
            }
        }

        /// <summary>
        /// Example: with 5 source points, start 2 and count 3, points 2 to 4 are appended to the
        /// target and the source keeps points 0 and 1. The range must lie inside the source list,
        /// or GetRange throws before anything is moved.
        /// </summary>
        public static void MoveTrackRange(CellTrack sourceTrack, CellTrack targetTrack, int sourceStartIdx, int sourceCount)
        {
            targetTrack.Track.AddRange(sourceTrack.Track.GetRange(sourceStartIdx, sourceCount));
            sourceTrack.Track.RemoveRange(sourceStartIdx, sourceCount);
        }
        public static void AddNewCellTrackFromPart(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, CellTrack cellTrack, int startIdx, int count, bool isActive)
        {
            // New ids are one above the current maximum, or 0 for an empty map. With keys {0, 3,
            // 7}, the new track gets 8.
            int newIndex = cellTracks.Any() ? cellTracks.Keys.Max() + 1 : 0;
            var newCellTrack = new CellTrack
            {
                TrackId = newIndex,
                ChildrenTrackIds = new List<int>(cellTrack.ChildrenTrackIds),
                IsActive = isActive,
                Disappears = cellTrack.Disappears,
                IsTracked = false,
                Track = new List<TrackPoint>()
            };
            // Re-pointing the cell map must come before MoveTrackRange, because it reads the range
            // from cellTrack.Track, and the move deletes those points from there.
            ReplaceModelCellTrackIds(modelCellTrackIds, cellTrack, startIdx, count, newIndex);
            MoveTrackRange(cellTrack, newCellTrack, startIdx, count);

            cellTracks.Add(newCellTrack.TrackId, newCellTrack);
        }

        /// <summary>
        /// Removes the whole map entry of each cell in the track and its descendants, not just this
        /// track's id, so any other track id listed for those cells is dropped as well. A
        /// parentTrackId of -1 and ids missing from cellTracks are ignored.
        /// </summary>
        public static void RemoveDescendantModelCellTrackIds(Dictionary<ModelCell, List<int>> modelCellTracks, Dictionary<int, CellTrack> cellTracks, int parentTrackId)
        {
            if (parentTrackId != -1)
            {
                CellTrack parent = null;
                if (cellTracks.TryGetValue(parentTrackId, out parent))
                {
                    foreach (var cell in parent.Track)
                    {
                        modelCellTracks.Remove(cell.Cell);
                    }
                    foreach (var child in parent.ChildrenTrackIds)
                    {
                        RemoveDescendantModelCellTrackIds(modelCellTracks, cellTracks, child);
                    }
                }
            }
        }
        /// <summary>
        /// Joins appendTrack onto the end of baseTrack; both tracks must be non-empty, because
        /// First and Last throw on empty lists. If appendTrack starts after base's last frame, the
        /// whole of it is moved over, its cells are re-pointed and it is deleted. Otherwise the
        /// tracks overlap, and only the points after base's last frame move.
        /// </summary>
        public static void AppendTrack(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, CellTrack baseTrack, CellTrack appendTrack, bool setInactive)
        {
            if (appendTrack.Track.First().Frame.CreateDateTime <= baseTrack.Track.Last().Frame.CreateDateTime)
            {
                var lastBaseFrame = baseTrack.Track.Last().Frame;
                // Frames are matched by GUID. If base's last frame is not in appendTrack, or is
                // its final point, nothing is changed.
                var lastBaseIdx = appendTrack.Track.FindIndex(t => t.Frame.GUID == lastBaseFrame.GUID);
                if (lastBaseIdx != -1 && lastBaseIdx < appendTrack.Track.Count - 1)
                {
                    // Example: base covers t1 to t3 and append covers t2 to t5. Base's last frame
                    // has index 1 in append, so 4 - 1 - 1 = 2 points (t4, t5) move to base, and
                    // append keeps t2 and t3.
                    baseTrack.Track.AddRange(appendTrack.Track.GetRange(lastBaseIdx + 1, appendTrack.Track.Count - lastBaseIdx - 1));
                    baseTrack.Disappears = appendTrack.Disappears;
                    baseTrack.SetDivision(appendTrack.ChildrenTrackIds);
                    // The end-cut flags are swapped rather than copied, so the truncated
                    // appendTrack inherits the flag that base had before.
                    var baseEndCut = baseTrack.Adjustment.IsEndCut;
                    baseTrack.Adjustment.IsEndCut = appendTrack.Adjustment.IsEndCut;
                    appendTrack.Adjustment.IsEndCut = baseEndCut;
                    // Re-pointing runs before RemoveRange because it reads the moved points from
                    // appendTrack.Track.
                    ReplaceModelCellTrackIds(modelCellTrackIds, appendTrack, lastBaseIdx + 1, appendTrack.Track.Count - lastBaseIdx - 1, baseTrack.TrackId);

                    appendTrack.Track.RemoveRange(lastBaseIdx + 1, appendTrack.Track.Count - lastBaseIdx - 1);
                    // The overlapping prefix stays as its own track, now ending without division;
                    // setInactive decides whether it stays active.
                    appendTrack.Disappears = true;
                    appendTrack.SetNoDivision();
                    appendTrack.IsActive = !setInactive;
                }
            }
            else
            {
                baseTrack.Track.AddRange(appendTrack.Track);
                baseTrack.Disappears = appendTrack.Disappears;
                baseTrack.SetDivision(appendTrack.ChildrenTrackIds);
                baseTrack.Adjustment.IsEndCut = appendTrack.Adjustment.IsEndCut;
                // Cells are re-pointed to the base id before appendTrack is deleted, so no map
                // entry is left pointing at the removed track.
                ReplaceModelCellTrackIds(modelCellTrackIds, appendTrack, baseTrack.TrackId);
                cellTracks.Remove(appendTrack.TrackId);
            }
        }
        public static bool RemoveDaughterFromMothers(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, int daughterTrackId)
        {
            // The mothers are snapshotted with ToList because RemoveDaughterFromMother can merge a
            // track into its mother, which deletes entries from cellTracks; changing a dictionary
            // while enumerating it throws.
            foreach (var motherTrack in cellTracks.Where(t => t.Value.Divides && t.Value.ChildrenTrackIds.Contains(daughterTrackId)).Select(kvp => kvp.Value).ToList())
            {
                if (!RemoveDaughterFromMother(modelCellTrackIds, cellTracks, motherTrack, daughterTrackId))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Detaches one daughter from motherTrack. If one child is left, a division into one cell
        /// no longer applies, so that child is merged into the mother through AppendTrack, with any
        /// overlapping remainder set inactive. With no children left the mother is marked as not
        /// dividing; with two or more nothing else changes. A surviving child id missing from
        /// cellTracks throws.
        /// </summary>
        public static bool RemoveDaughterFromMother(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, CellTrack motherTrack, int daughterTrackId)
        {
            motherTrack.ChildrenTrackIds.Remove(daughterTrackId);
            if (motherTrack.ChildrenTrackIds.Count() < 2)
            {
                if (motherTrack.ChildrenTrackIds.Count() == 1)
                {
                    CellTrack childTrack = null;
                    if (!cellTracks.TryGetValue(motherTrack.ChildrenTrackIds[0], out childTrack))
                    {
                        throw new Exception("Could not find track of only child");
                    }
                    AppendTrack(modelCellTrackIds, cellTracks, motherTrack, childTrack, true);
                }
                else
                {
                    motherTrack.SetNoDivision();
                }
            }
            return true;
        }

        public static void AddModelCellTrackIdRange(Dictionary<ModelCell, List<int>> modelCellTrackIds, List<TrackPoint> trackPointsToAdd, int trackId)
        {
            foreach (var trackPoint in trackPointsToAdd)
            {
                AddModelCellTrackId(modelCellTrackIds, trackPoint, trackId);
            }
        }

        /// <summary>
        /// Duplicates are not checked, so adding the same id twice for a cell stores it twice.
        /// </summary>
        public static void AddModelCellTrackId(Dictionary<ModelCell, List<int>> modelCellTrackIds, TrackPoint trackPoint, int trackId)
        {
            if (!modelCellTrackIds.ContainsKey(trackPoint.Cell))
            {
                modelCellTrackIds.Add(trackPoint.Cell, new List<int> { trackId });
            }
            else
            {
                modelCellTrackIds[trackPoint.Cell].Add(trackId);
            }
        }

        /// <summary>
        /// List.Remove drops only one occurrence of the id per point. A cell whose list becomes
        /// empty loses its entry, so this path leaves no empty lists in the map.
        /// </summary>
        public static void RemoveModelCellTrackId(Dictionary<ModelCell, List<int>> modelCellTrackIds, CellTrack cellTrack)
        {
            foreach (var trackPoint in cellTrack.Track)
            {
                if (modelCellTrackIds.ContainsKey(trackPoint.Cell))
                {
                    var trackIds = modelCellTrackIds[trackPoint.Cell];
                    trackIds.Remove(cellTrack.TrackId);
                    if (!trackIds.Any())
                    {
                        modelCellTrackIds.Remove(trackPoint.Cell);
                    }
                }
            }
        }
        /// <summary>
        /// Same as RemoveModelCellTrackId, but limited to the points in the given range; GetRange
        /// throws if the range exceeds the track.
        /// </summary>
        public static void RemoveModelCellTrackIdRange(Dictionary<ModelCell, List<int>> modelCellTrackIds, CellTrack cellTrack, int startIndex, int count)
        {
            var cellsToRemove = cellTrack.Track.GetRange(startIndex, count);
            foreach (var trackPoint in cellsToRemove)
            {
                if (modelCellTrackIds.ContainsKey(trackPoint.Cell))
                {
                    var trackIds = modelCellTrackIds[trackPoint.Cell];
                    trackIds.Remove(cellTrack.TrackId);
                    if (!trackIds.Any())
                    {
                        modelCellTrackIds.Remove(trackPoint.Cell);
                    }
                }
            }
        }

        /// <summary>
        /// Removing before adding keeps each cell listed at most once for the new id, as long as it
        /// was listed once for the old one.
        /// </summary>
        public static void ReplaceModelCellTrackIds(Dictionary<ModelCell, List<int>> modelCellTrackIds, CellTrack cellTrack, int newTrackId)
        {
            RemoveModelCellTrackIdRange(modelCellTrackIds, cellTrack, 0, cellTrack.Track.Count);
            AddModelCellTrackIdRange(modelCellTrackIds, cellTrack.Track, newTrackId);
        }

        /// <summary>
        /// Touches only the map, not the track itself. Callers move or delete the points
        /// afterwards, and must pass a range that is still valid at the time of the call.
        /// </summary>
        public static void ReplaceModelCellTrackIds(Dictionary<ModelCell, List<int>> modelCellTrackIds, CellTrack cellTrack, int startIdx, int count, int newTrackId)
        {
            RemoveModelCellTrackIdRange(modelCellTrackIds, cellTrack, startIdx, count);
            AddModelCellTrackIdRange(modelCellTrackIds, cellTrack.Track.GetRange(startIdx, count), newTrackId);
        }

        /// <summary>
        /// Cuts cellTrack at splitFrame: the new track holds the points from splitFrame onward, and
        /// the original keeps the earlier ones. Example: with 6 points and the split frame at index
        /// 2, the new track gets points 2 to 5 and the original keeps 0 and 1. splitFrame must
        /// occur exactly once, because SingleOrDefault throws on duplicates and a missing frame
        /// makes RemoveRange(0, -1) throw.
        /// </summary>
        public static CellTrack SplitTrack(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, CellTrack cellTrack, ModelFrame splitFrame)
        {
            int newIndex = cellTracks.Any() ? cellTracks.Keys.Max() + 1 : 0;
            var newCellTrack = new CellTrack
            {
                TrackId = newIndex,
                ChildrenTrackIds = new List<int>(cellTrack.ChildrenTrackIds),
                IsActive = true,
                Disappears = cellTrack.Disappears,
                Track = new List<TrackPoint>(cellTrack.Track)
            };

            // Its end now belongs to the new track, so the new track takes the end-cut flag and
            // the children, while the original loses both and no longer divides.
            newCellTrack.Adjustment.IsEndCut = cellTrack.Adjustment.IsEndCut;
            cellTrack.Adjustment.IsEndCut = false;
            
            var splitTrackPoint = cellTrack.Track.SingleOrDefault(t => t.Frame.GUID == splitFrame.GUID);
            int firstIdx = cellTrack.Track.IndexOf(splitTrackPoint);

            newCellTrack.Track.RemoveRange(0, firstIdx);

            // Cells are re-pointed to the new id before the tail is removed from the original,
            // because the replacement reads that tail from cellTrack.Track.
            ReplaceModelCellTrackIds(modelCellTrackIds, cellTrack, firstIdx, cellTrack.Track.Count() - firstIdx, newCellTrack.TrackId);
            cellTrack.Track.RemoveRange(firstIdx, cellTrack.Track.Count() - firstIdx);

            cellTrack.SetNoDivision();

            cellTracks.Add(newCellTrack.TrackId, newCellTrack);
            return newCellTrack;
        }

        /// <summary>
        /// Starts a one-point, active track that ends in disappearance, with its id one above the
        /// current maximum. The cell must not already be a key of modelCellTrackIds, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        public static CellTrack CreateTrack(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, ModelCell cell)
        {
            int newIndex = cellTracks.Any() ? cellTracks.Keys.Max() + 1 : 0;
            var newCellTrack = new CellTrack
            {
                TrackId = newIndex,
                ChildrenTrackIds = new List<int>(),
                IsActive = true,
                Disappears = true,
                Track = new List<TrackPoint> { new TrackPoint(cell.Frame, cell) }
            };

            modelCellTrackIds.Add(cell, new List<int> { newCellTrack.TrackId });
            cellTracks.Add(newCellTrack.TrackId, newCellTrack);
            return newCellTrack;
        }
    }
}
