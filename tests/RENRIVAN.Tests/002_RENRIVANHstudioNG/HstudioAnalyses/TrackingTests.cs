/*
 * Runs the cell tracker on small hand-built frame sequences and checks which cells share a track
 * and which tracks divide. Tracking builds the frames, a segmentation per frame and the
 * label-to-track-id mappings, then computes TrackingScores in its constructor. A correction's
 * ExecutePreTracking changes those scores, so it must come after construction and before Run,
 * which hands the scores to a TrackingHandler. Run maps the handler's tracks, given as track frame
 * and track cell ids, back to ModelCell objects through the mappings. RemoveFamily instead works
 * after tracking, on CellTrack dictionaries assembled by hand without running the tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using RENRIVAN.ImageDatabase;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.HstudioAnalyses
{
    /// <summary>
    /// The tracking of cells over frames as TrackingAlgorithm runs it: the scores from the
    /// segmentations, the corrections that change them, and the tracker. TrackingAlgorithm itself
    /// keys its data by TrackedCell, whose color needs WPF, so the tests make the same calls it
    /// makes between its setup and its result.
    /// </summary>
    public class TrackingTests
    {
        private static readonly DateTime Start = new DateTime(2021, 3, 4, 10, 0, 0);

        /// <summary>
        /// Frames 10 minutes apart, each with the cells given as (label, x, y, volume); the
        /// mapping numbers the cells from 1 in segmentation order, as UpdateFrameCellIdMappings does.
        /// </summary>
        private class Tracking
        {
            public List<ModelFrame> Frames { get; } = new List<ModelFrame>();
            public Dictionary<int, FrameCellIdMapping> Mappings { get; } = new Dictionary<int, FrameCellIdMapping>();
            public TrackingScores Scores { get; }
            public List<List<ModelCell>> Tracks { get; private set; }
            public Dictionary<int, Tuple<int, int>> Mitoses { get; private set; }
            /// <summary>
            /// Keyed by creation time; as each frame id gets its own time, later frames sort after
            /// earlier ones.
            /// </summary>
            private readonly SortedDictionary<ModelFrame, IntFrameData> mFramesData = new SortedDictionary<ModelFrame, IntFrameData>(new ModelFrames.CreateDateTimeComparer());

            public Tracking(params (int Label, double X, double Y, float Volume)[][] cellsPerFrame)
            {
                foreach (var cells in cellsPerFrame)
                {
                    // Ids run from 1 in the order the frames are given, and the same number
                    // becomes the track frame id below, so frame n of a test is track frame n.
                    var frame = NewFrame(Frames.Count + 1);
                    var modelCells = cells.Select(c => NewCell(frame, c.Label, c.X, c.Y, c.Volume)).ToList();
                    mFramesData[frame] = new IntFrameData { Frame = frame, Segmentation = new SegmentationResult(frame, null, modelCells, 1000, 1000, 1.0) };
                    // Each label maps to its 1-based position in the frame and back; labels (4, 7)
                    // give 4→1 and 7→2. Labels within one frame must differ, or ToDictionary
                    // throws.
                    var mapping = new FrameCellIdMapping
                    {
                        ModelFrameId = frame.ID,
                        TrackFrameId = Frames.Count + 1,
                        ModelToTrackCellId = modelCells.Select((c, i) => new { c.Label, Id = i + 1 }).ToDictionary(p => p.Label, p => p.Id),
                        TrackToModelCellId = modelCells.Select((c, i) => new { c.Label, Id = i + 1 }).ToDictionary(p => p.Id, p => p.Label)
                    };
                    Mappings[frame.ID] = mapping;
                    Frames.Add(frame);
                }
                Scores = new TrackingScores(Mappings);
                Scores.CalculateScores(mFramesData, true, CancellationToken.None, null);
            }

            public ModelCell Cell(int frame, int label)
            {
                // frame is the 1-based test frame number; Single throws if no cell or several
                // cells carry the label.
                return mFramesData[Frames[frame - 1]].Segmentation.Cells.Single(c => c.Label == label);
            }

            public void Run()
            {
                var handler = new TrackingHandler();
                // Cell counts per track frame come from the mapping sizes; the migration and
                // mitosis scores are handed over ordered by track frame.
                handler.Setup(Frames.Count, Mappings.Values.ToDictionary(m => m.TrackFrameId, m => m.ModelToTrackCellId.Count),
                    Scores.CountScores,
                    Scores.MigrationScores.OrderBy(s => s.trackFrameId).ToList(),
                    Scores.MitosisScores.OrderBy(s => s.trackFrameId).ToList(),
                    Scores.ApoptosisScores,
                    Scores.AppearanceScores,
                    Scores.DisappearanceScores,
                    Scores.TrackingSettings.migration_maxscore,
                    Scores.TrackingSettings.minscore_swap);
                handler.Track(CancellationToken.None, null);
                // Tracks are ordered by track id, and the mitosis tests index this list with ids
                // from GetMitoses, which lines up while the ids run from 0 without gaps. Points
                // with a cell id of 0 or less have no cell and are dropped; the rest go from track
                // ids to label to cell.
                Tracks = handler.GetCellTracks().OrderBy(t => t.Key).Select(t => t.Value
                    .Where(p => p.Item2 > 0)
                    .Select(p => Cell(p.Item1, Mappings.Values.Single(m => m.TrackFrameId == p.Item1).TrackToModelCellId[p.Item2]))
                    .ToList()).ToList();
                Mitoses = handler.GetMitoses();
                handler.Dispose();
            }

            public bool HasTrack(params ModelCell[] cells)
            {
                // The cells must form a whole track in the given order; a longer track that merely
                // contains them does not match.
                return Tracks.Any(t => t.SequenceEqual(cells));
            }
        }

        internal static ModelFrame NewFrame(int id)
        {
            // Frame id n is created 10·n minutes after Start, so frame 3 comes 30 minutes in.
            var row = new PIFrame { FrameID = id, FrameNumber = id, GUID = Guid.NewGuid(), CreateDateTime = Start.AddMinutes(10 * id) };
            // ImageDBFrame is built through its non-public constructor, with null as the first
            // argument and the row as the second.
            var dbFrame = (ImageDBFrame)Activator.CreateInstance(typeof(ImageDBFrame), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null, row }, null);
            return new ModelFrame(dbFrame);
        }

        internal static ModelCell NewCell(ModelFrame frame, int label, double x = 100, double y = 100, float volume = 1000f)
        {
            var cell = new ModelCell { Label = label, Frame = frame };
            cell.Features[CellFeature.CENTROIDXPXL] = (float)x;
            cell.Features[CellFeature.CENTROIDYPXL] = (float)y;
            cell.Features[CellFeature.VOLUMEUM3] = volume;
            return cell;
        }

        /// <summary>
        /// A cell of 2000 µm³ that divides in frame 3 into two of 1000 µm³ beside it.
        /// </summary>
        private static Tracking Division()
        {
            // The mother's 2000 µm³ splits into two daughters of 1000 µm³, each 10 px from where
            // it was in frame 2, and both continue in frame 4.
            return new Tracking(
                new[] { (1, 100.0, 100.0, 2000f) },
                new[] { (1, 102.0, 100.0, 2000f) },
                new[] { (1, 92.0, 100.0, 1000f), (2, 112.0, 100.0, 1000f) },
                new[] { (1, 90.0, 100.0, 1000f), (2, 115.0, 100.0, 1000f) });
        }

        [Fact]
        public void Tracking_LinksEachCellToItsNearestCellInTheNextFrame()
        {
            // Frame 2 lists its cells in the other order, so labels and track cell ids differ
            // between frames. Each cell moves about 5 to 11 px per step, while the two cells stay
            // some 200 px apart.
            var t = new Tracking(
                new[] { (4, 100.0, 100.0, 1000f), (7, 300.0, 300.0, 1000f) },
                new[] { (1, 305.0, 310.0, 1000f), (2, 105.0, 100.0, 1000f) },
                new[] { (9, 110.0, 102.0, 1000f), (3, 300.0, 318.0, 1000f) });

            t.Run();

            Assert.Equal(2, t.Tracks.Count);
            Assert.True(t.HasTrack(t.Cell(1, 4), t.Cell(2, 2), t.Cell(3, 9)));
            Assert.True(t.HasTrack(t.Cell(1, 7), t.Cell(2, 1), t.Cell(3, 3)));
            Assert.Empty(t.Mitoses);
        }

        [Fact]
        public void Tracking_FindsACellDividingIntoTwoDaughters()
        {
            var t = Division();

            t.Run();

            var mitosis = Assert.Single(t.Mitoses);
            // The mother's track holds only frames 1 and 2; each daughter starts a track of its
            // own in frame 3.
            Assert.Equal(new[] { t.Cell(1, 1), t.Cell(2, 1) }, t.Tracks[mitosis.Key]);
            var daughters = new[] { t.Tracks[mitosis.Value.Item1], t.Tracks[mitosis.Value.Item2] };
            Assert.Contains(daughters, d => d.SequenceEqual(new[] { t.Cell(3, 1), t.Cell(4, 1) }));
            Assert.Contains(daughters, d => d.SequenceEqual(new[] { t.Cell(3, 2), t.Cell(4, 2) }));
        }

        [Fact]
        public void Disappear_EndsTheTrackAtItsCell()
        {
            var t = new Tracking(
                new[] { (1, 100.0, 100.0, 1000f) },
                new[] { (1, 102.0, 100.0, 1000f) },
                new[] { (1, 104.0, 100.0, 1000f) },
                new[] { (1, 106.0, 100.0, 1000f) });

            // The cell of frame 3, only 2 px away, then starts a new track instead of continuing
            // this one.
            new Disappear(t.Frames[1], t.Cell(2, 1), DateTime.UtcNow).ExecutePreTracking(t.Scores);
            t.Run();

            Assert.True(t.HasTrack(t.Cell(1, 1), t.Cell(2, 1)));
            Assert.True(t.HasTrack(t.Cell(3, 1), t.Cell(4, 1)));
        }

        [Fact]
        public void Flip_SwapsTheTracksOfTwoCellsInTheTargetFrame()
        {
            var t = new Tracking(
                new[] { (1, 100.0, 100.0, 1000f), (2, 300.0, 300.0, 1000f) },
                new[] { (1, 105.0, 100.0, 1000f), (2, 300.0, 305.0, 1000f) });

            // Without the flip each cell would link to the one 5 px away; with it each links to
            // the cell some 280 px away.
            new Flip(t.Frames[0], t.Frames[1], t.Cell(1, 1), t.Cell(2, 1), t.Cell(1, 2), t.Cell(2, 2), DateTime.UtcNow).ExecutePreTracking(t.Scores);
            t.Run();

            Assert.True(t.HasTrack(t.Cell(1, 1), t.Cell(2, 2)));
            Assert.True(t.HasTrack(t.Cell(1, 2), t.Cell(2, 1)));
        }

        [Fact]
        public void Divide_MakesTheCellDivideIntoTheChosenCells()
        {
            var t = new Tracking(
                new[] { (1, 100.0, 100.0, 1000f) },
                new[] { (1, 102.0, 100.0, 1000f), (2, 400.0, 400.0, 1000f) });

            // The second chosen cell lies about 420 px off, and neither daughter has half the
            // mother's volume, so the mitosis comes from the correction alone.
            new Divide(t.Frames[0], t.Frames[1], t.Cell(1, 1), new List<ModelCell> { t.Cell(2, 1), t.Cell(2, 2) }, DateTime.UtcNow).ExecutePreTracking(t.Scores);
            t.Run();

            var mitosis = Assert.Single(t.Mitoses);
            // Every track here is one frame long: the mother's in frame 1, each daughter's in
            // frame 2.
            Assert.Equal(new[] { t.Cell(1, 1) }, t.Tracks[mitosis.Key]);
            Assert.Equal(new[] { t.Cell(2, 1), t.Cell(2, 2) }.OrderBy(c => c.Label),
                new[] { t.Tracks[mitosis.Value.Item1].Single(), t.Tracks[mitosis.Value.Item2].Single() }.OrderBy(c => c.Label));
        }

        [Fact]
        public void NoDivide_KeepsTheCellFromDividing()
        {
            var t = Division();

            // Set on the mother in frame 2, the last frame before the split; the same sequence
            // without it gives one mitosis.
            new NoDivide(t.Frames[1], t.Cell(2, 1), DateTime.UtcNow).ExecutePreTracking(t.Scores);
            t.Run();

            Assert.Empty(t.Mitoses);
        }

        [Fact]
        public void RemoveFamily_DeletesTheLineageOfTheCellAndOnlyIt()
        {
            var frame1 = NewFrame(1);
            var frame2 = NewFrame(2);
            var mother = NewCell(frame1, 1, 100, 100, 2000);
            var daughter1 = NewCell(frame2, 1, 90, 100, 1000);
            var daughter2 = NewCell(frame2, 2, 110, 100, 1000);
            var other = NewCell(frame1, 2, 400, 400, 1000);
            // Track 0 is the mother, tracks 1 and 2 become its daughters through SetDivision, and
            // track 3 is an unrelated cell in frame 1.
            var cellTracks = new Dictionary<int, CellTrack>
            {
                { 0, new CellTrack(0, new List<TrackPoint> { new TrackPoint(frame1, mother) }, true) },
                { 1, new CellTrack(1, new List<TrackPoint> { new TrackPoint(frame2, daughter1) }, true) },
                { 2, new CellTrack(2, new List<TrackPoint> { new TrackPoint(frame2, daughter2) }, true) },
                { 3, new CellTrack(3, new List<TrackPoint> { new TrackPoint(frame1, other) }, true) }
            };
            cellTracks[0].SetDivision(new List<int> { 1, 2 });
            var modelCellTrackIds = new Dictionary<ModelCell, List<int>>
            {
                { mother, new List<int> { 0 } }, { daughter1, new List<int> { 1 } }, { daughter2, new List<int> { 2 } }, { other, new List<int> { 3 } }
            };

            var removeFamily = new RemoveFamily(frame2, daughter2, DateTime.UtcNow);
            bool listChanged = false;
            removeFamily.CellTracksListChanged += c => listChanged = c;

            // Removing one daughter removes its whole lineage, mother and sister too, from both
            // dictionaries, leaving only track 3 and its cell.
            Assert.True(removeFamily.ExecutePostTracking(modelCellTrackIds, cellTracks, true, null));
            Assert.Equal(new[] { 3 }, cellTracks.Keys);
            Assert.Equal(new[] { other }, modelCellTrackIds.Keys);
            Assert.True(listChanged);

            // A cell no longer tracked leaves the tracks as they are.
            Assert.True(new RemoveFamily(frame2, daughter1, DateTime.UtcNow).ExecutePostTracking(modelCellTrackIds, cellTracks, true, null));
            Assert.Equal(new[] { 3 }, cellTracks.Keys);
        }
    }
}
