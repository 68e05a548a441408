using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// The scores the tracker links cells with, one list per kind of event, in the score classes of
    /// the TrackingHandler. Frames and cells are named by the track ids of FrameCellIdMappings; a
    /// migration or mitosis score's frame is its source cell's. Each score is a pair of
    /// log-likelihoods, of the event and of no event, and the tracker weighs their difference.
    /// CalculateScores builds them from the segmentations; the corrections then change them before
    /// the tracking runs.
    /// </summary>
    public class TrackingScores
    {
        #region Properties
        public Dictionary<int, FrameCellIdMapping> FrameCellIdMappings { get; }
        public SortedDictionary<ModelFrame, IntFrameData> FramesData { get; private set; }
        public TrackingSettings TrackingSettings { get; }

        public List<CountScore> CountScores { get; } = new List<CountScore>();
        public List<MigrationScore> MigrationScores { get; } = new List<MigrationScore>();
        public List<MitosisScore> MitosisScores { get; } = new List<MitosisScore>();
        public List<ApoptosisScore> ApoptosisScores { get; } = new List<ApoptosisScore>();
        public List<AppearanceScore> AppearanceScores { get; } = new List<AppearanceScore>();
        public List<DisappearanceScore> DisappearanceScores { get; } = new List<DisappearanceScore>();
        #endregion

        /// <param name="frameCellIdMappings">The tracking's own mappings, read when the scores are calculated.</param>
        public TrackingScores(Dictionary<int, FrameCellIdMapping> frameCellIdMappings)
        {
            FrameCellIdMappings = frameCellIdMappings;
            FramesData = new SortedDictionary<ModelFrame, IntFrameData>(new ModelFrames.CreateDateTimeComparer());
            // A second track in a cell loses log(0.1 / 0.8) per frame, more than the surest
            // migration gains (log(0.8 / 0.2)) or a correction's enforced one (migration_maxscore),
            // so no cell is tracked twice. minProbability is the no-event score of the events a
            // correction enforces.
            TrackingSettings = new TrackingSettings
            {
                count_maxNbrCellsPerObject = 3,
                count_cells0Probabilities = 0.1,
                count_cells1Probabilities = 0.8,
                count_cells2Probabilities = 0.1,
                count_decreaseProbabilityFactor = 0.1,
                migration_nbrneighbours = 5,
                migration_speedstd = 20,
                migration_probability = 0.8,
                migration_maxscore = 2,
                mitosis_maxscorediff = 5,
                mitosis_probability = 0.1,
                apoptosis_probability = 0.01,
                disappearance_probability = 0.05,
                appearance_probability = 0.05,
                minProbability = Math.Log(0.1),
                minscore_migration = -10,
                minscore_mitosis = -10,
                minscore_appearance = -10,
                minscore_disappearance = -10,
                minscore_swap = 0,
                includeEdgeCells = true
            };
        }

        /// <summary>
        /// Replaces all scores with new ones for the segmented frames. The mappings must be current
        /// (TrackingAlgorithm.PostSegmentation): only the cells they give a track id are scored, and
        /// migrations and mitoses go from each frame to the next one in time.
        /// </summary>
        public void CalculateScores(SortedDictionary<ModelFrame, IntFrameData> framesData, bool includeEdgeCells, CancellationToken cancel, IProgress<int> progress)
        {
            var pg = new ProgressGenerator(progress);
            FramesData = framesData;
            TrackingSettings.includeEdgeCells = includeEdgeCells;
            CountScores.Clear();
            MigrationScores.Clear();
            MitosisScores.Clear();
            ApoptosisScores.Clear();
            AppearanceScores.Clear();
            DisappearanceScores.Clear();

            var frames = framesData.Values.Where(f => FrameCellIdMappings.ContainsKey(f.Frame.ID)).ToList();
            var segmented = frames.Where(f => f.Segmentation != null).ToList();
            if (segmented.Any())
            {
                TrackingSettings.migration_imagewidth = segmented.Max(f => f.Segmentation.ImageWidth);
                TrackingSettings.migration_imageheight = segmented.Max(f => f.Segmentation.ImageHeight);
            }

            pg.PrepareTicks(frames.Count, 100);
            for (int i = 0; i < frames.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var mapping = FrameCellIdMappings[frames[i].Frame.ID];
                var cells = GetTrackedCells(frames[i], mapping);
                foreach (var cell in cells)
                {
                    AddCellScores(mapping.TrackFrameId, mapping.ModelToTrackCellId[cell.Label]);
                }
                if (i + 1 < frames.Count)
                {
                    var nextMapping = FrameCellIdMappings[frames[i + 1].Frame.ID];
                    AddMigrationAndMitosisScores(mapping, cells, nextMapping, GetTrackedCells(frames[i + 1], nextMapping));
                }
                pg.Tick();
            }
        }

        #region Implementation
        private static List<ModelCell> GetTrackedCells(IntFrameData frameData, FrameCellIdMapping mapping)
        {
            if (frameData.Segmentation == null)
            {
                return new List<ModelCell>();
            }
            return frameData.Segmentation.Cells.Where(c => mapping.ModelToTrackCellId.ContainsKey(c.Label)).ToList();
        }

        /// <summary>
        /// The count score holds the log-probability of 0 to 9 tracks in the cell: the settings give
        /// 0, 1 and 2, each further one is less likely by the decrease factor, and more than the
        /// maximum number is all but impossible.
        /// </summary>
        private void AddCellScores(int trackFrameId, int trackCellId)
        {
            var s = TrackingSettings;
            var count = new CountScore { trackFrameId = trackFrameId, trackCellId = trackCellId };
            count.scores[0] = Math.Log(s.count_cells0Probabilities);
            for (int n = 1; n < count.scores.Length; n++)
            {
                if (n > s.count_maxNbrCellsPerObject)
                {
                    count.scores[n] = count.scores[n - 1] + s.minProbability;
                }
                else if (n == 1)
                {
                    count.scores[n] = Math.Log(s.count_cells1Probabilities);
                }
                else if (n == 2)
                {
                    count.scores[n] = Math.Log(s.count_cells2Probabilities);
                }
                else
                {
                    count.scores[n] = count.scores[n - 1] + Math.Log(s.count_decreaseProbabilityFactor);
                }
            }
            CountScores.Add(count);

            ApoptosisScores.Add(new ApoptosisScore
            {
                trackFrameId = trackFrameId,
                trackCellId = trackCellId,
                scoreApoptosis = Math.Log(s.apoptosis_probability),
                scoreNoApoptosis = Math.Log(1 - s.apoptosis_probability)
            });
            AppearanceScores.Add(new AppearanceScore
            {
                trackFrameId = trackFrameId,
                trackCellId = trackCellId,
                scoreAppearance = Math.Log(s.appearance_probability),
                scoreNoAppearance = Math.Log(1 - s.appearance_probability)
            });
            DisappearanceScores.Add(new DisappearanceScore
            {
                trackFrameId = trackFrameId,
                trackCellId = trackCellId,
                scoreDisappearance = Math.Log(s.disappearance_probability),
                scoreNoDisappearance = Math.Log(1 - s.disappearance_probability)
            });
        }

        /// <summary>
        /// Each cell may migrate to one of its nearest cells in the next frame. How well a step
        /// fits is a normal distribution of its length (standard deviation migration_speedstd
        /// pixels), shared among the candidates and leaving the image, which counts as a step of
        /// three standard deviations; migration_probability is the most certain a migration gets.
        /// A mitosis into two of the candidates is as likely as the less likely of the two steps
        /// (twice that, as there are two daughters), times how well the daughters' volumes add up
        /// to their mother's, when the two steps are about equally likely (their log-likelihoods
        /// within mitosis_maxscorediff). Scores under the minimum scores are left out.
        /// </summary>
        private void AddMigrationAndMitosisScores(FrameCellIdMapping mapping, List<ModelCell> cells, FrameCellIdMapping nextMapping, List<ModelCell> nextCells)
        {
            var s = TrackingSettings;
            double variance = s.migration_speedstd * s.migration_speedstd;
            foreach (var cell in cells)
            {
                int cellId = mapping.ModelToTrackCellId[cell.Label];
                var candidates = nextCells
                    .Select(c => new { Cell = c, Id = nextMapping.ModelToTrackCellId[c.Label], Weight = Math.Exp(-c.PositionPxlRelativeTo(cell).LengthSquared / (2 * variance)) })
                    .OrderByDescending(c => c.Weight)
                    .Take(s.migration_nbrneighbours)
                    .ToList();
                double total = candidates.Sum(c => c.Weight) + Math.Exp(-4.5);
                var posteriors = candidates.Select(c => c.Weight / total).ToList();

                for (int i = 0; i < candidates.Count; i++)
                {
                    double p = s.migration_probability * posteriors[i];
                    if (Math.Log(p / (1 - p)) >= s.minscore_migration)
                    {
                        MigrationScores.Add(new MigrationScore
                        {
                            trackFrameId = mapping.TrackFrameId,
                            sourceTrackCellId = cellId,
                            targetTrackCellId = candidates[i].Id,
                            scoreMigration = Math.Log(p),
                            scoreNoMigration = Math.Log(1 - p),
                            sourceVolume = CellFeatures.FeatureValue(cell, CellFeature.VOLUMEUM3),
                            targetVolume = CellFeatures.FeatureValue(candidates[i].Cell, CellFeature.VOLUMEUM3)
                        });
                    }
                }

                double volume = CellFeatures.FeatureValue(cell, CellFeature.VOLUMEUM3);
                for (int i = 0; i < candidates.Count; i++)
                {
                    for (int j = i + 1; j < candidates.Count; j++)
                    {
                        if (posteriors[i] <= 0 || posteriors[j] <= 0 || Math.Abs(Math.Log(posteriors[i] / posteriors[j])) > s.mitosis_maxscorediff)
                        {
                            continue;
                        }
                        double daughtersVolume = CellFeatures.FeatureValue(candidates[i].Cell, CellFeature.VOLUMEUM3) + CellFeatures.FeatureValue(candidates[j].Cell, CellFeature.VOLUMEUM3);
                        double volumeFit = volume > 0 ? Math.Exp(-Math.Abs(daughtersVolume - volume) / volume) : 1;
                        double p = s.mitosis_probability * Math.Min(1, 2 * Math.Min(posteriors[i], posteriors[j])) * volumeFit;
                        if (p > 0 && p < 1 && Math.Log(p / (1 - p)) >= s.minscore_mitosis)
                        {
                            MitosisScores.Add(new MitosisScore
                            {
                                trackFrameId = mapping.TrackFrameId,
                                parentTrackCellId = cellId,
                                child1TrackCellId = candidates[i].Id,
                                child2TrackCellId = candidates[j].Id,
                                scoreMitosis = Math.Log(p),
                                scoreNoMitosis = Math.Log(1 - p)
                            });
                        }
                    }
                }
            }
        }
        #endregion
    }
}
