/*
 * The tests build tracking scores and track dictionaries by hand from frames and cells made with
 * the shared tracking-test helpers. They then run the manual corrections AddTrack, AddToTrack,
 * Divide and Flip, either before tracking on the scores or after it on the tracks and the
 * cell-to-track-id map. Scores numbers each frame's cells so the disappearance scores can be
 * looked up by CanDisappear. TrackIds builds the id map from the same dictionary that is passed
 * beside it, so the two agree when a post-tracking correction starts. Each test then checks which
 * cells may still disappear, or which cells each track holds in which order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using static RENRIVAN.Tests.HstudioNG.HstudioAnalyses.TrackingTests;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.Hstudio
{
    /// <summary>
    /// The manual track corrections of the tracking analysis: what they do to the scores before
    /// tracking, and to the tracks and the cell-to-track-id map after it.
    /// </summary>
    public class TrackCorrectionTests
    {
        /// <summary>
        /// The scores of the given frames and cells, the cells numbered from 1 per frame as
        /// TrackingAlgorithm.UpdateFrameCellIdMappings does.
        /// </summary>
        private static TrackingScores Scores(params (ModelFrame Frame, ModelCell[] Cells)[] frames)
        {
            // Frames are keyed with CreateDateTimeComparer, so the scoring walks them by creation
            // time and not by the order they were passed in.
            var framesData = new SortedDictionary<ModelFrame, IntFrameData>(new ModelFrames.CreateDateTimeComparer());
            var mappings = new Dictionary<int, FrameCellIdMapping>();
            // Track frame ids count up from 1 in argument order; three frames get 1, 2 and 3.
            int trackFrameId = 1;
            foreach (var (frame, cells) in frames)
            {
                // Each frame's segmentation result holds exactly the cells given for it.
                framesData[frame] = new IntFrameData { Frame = frame, Segmentation = new SegmentationResult(frame, null, cells.ToList(), 1000, 1000, 1.0) };
                // The cell at array index i gets track cell id i + 1, mapped both ways; two cells
                // with the same label in one frame would make ToDictionary throw.
                mappings[frame.ID] = new FrameCellIdMapping
                {
                    ModelFrameId = frame.ID,
                    TrackFrameId = trackFrameId++,
                    ModelToTrackCellId = cells.Select((c, i) => new { c.Label, Id = i + 1 }).ToDictionary(p => p.Label, p => p.Id),
                    TrackToModelCellId = cells.Select((c, i) => new { c.Label, Id = i + 1 }).ToDictionary(p => p.Id, p => p.Label)
                };
            }
            var scores = new TrackingScores(mappings);
            // Scores are calculated here, once, so a pre-tracking correction works on scores that
            // already exist.
            scores.CalculateScores(framesData, true, CancellationToken.None, null);
            return scores;
        }

        /// <summary>
        /// Looks the cell up through its frame's mapping and is true when a disappearance score
        /// exists for that track frame and track cell pair; a cell whose frame or label is not
        /// mapped throws KeyNotFoundException.
        /// </summary>
        private static bool CanDisappear(TrackingScores scores, ModelCell cell)
        {
            var mapping = scores.FrameCellIdMappings[cell.Frame.ID];
            return scores.DisappearanceScores.Any(s => s.trackFrameId == mapping.TrackFrameId && s.trackCellId == mapping.ModelToTrackCellId[cell.Label]);
        }

        /// <summary>
        /// Feeds every track to AddModelCellTrackIdRange to rebuild the map from model cell to its
        /// track ids; an empty dictionary gives an empty map.
        /// </summary>
        private static Dictionary<ModelCell, List<int>> TrackIds(Dictionary<int, CellTrack> cellTracks)
        {
            var ids = new Dictionary<ModelCell, List<int>>();
            foreach (var track in cellTracks.Values)
            {
                TrackCorrection.AddModelCellTrackIdRange(ids, track.Track, track.TrackId);
            }
            return ids;
        }

        /// <summary>
        /// Points keep the order of the cells given, and each point takes its frame from its cell.
        /// </summary>
        private static CellTrack Track(int id, params ModelCell[] cells)
        {
            return new CellTrack(id, cells.Select(c => new TrackPoint(c.Frame, c)).ToList(), true);
        }

        [Fact]
        public void AddTrackAndAddToTrack_LetOnlyTheLastLinkedCellDisappear()
        {
            // Four frames with one cell each, so the cell of frame i is cells[i - 1].
            var frames = Enumerable.Range(1, 4).Select(NewFrame).ToArray();
            var cells = frames.Select(f => NewCell(f, 1)).ToArray();
            var points = cells.Select(c => new TrackPoint(c.Frame, c)).ToList();

            // Each correction gets its own scores, since pre-tracking changes the scores it is
            // given.
            var addTrackScores = Scores(frames.Select((f, i) => (f, new[] { cells[i] })).ToArray());
            // AddTrack links the cells of frames 1 to 3 and leaves the cell of frame 4 out.
            new AddTrack(points.Take(3).ToList(), DateTime.UtcNow).ExecutePreTracking(addTrackScores);

            var addToTrackScores = Scores(frames.Select((f, i) => (f, new[] { cells[i] })).ToArray());
            // AddToTrack starts from the frame 1 cell and adds the cells of frames 2 and 3, giving
            // the same chain as the AddTrack above.
            new AddToTrack(frames[0], cells[0], points.Skip(1).Take(2).ToList(), DateTime.UtcNow).ExecutePreTracking(addToTrackScores);

            foreach (var scores in new[] { addTrackScores, addToTrackScores })
            {
                // The cells in frames 1 and 2 go on into the next frame; the track ends in frame 3.
                Assert.False(CanDisappear(scores, cells[0]));
                Assert.False(CanDisappear(scores, cells[1]));
                // Nothing links the frame 3 cell on to frame 4, so its disappearance score stays.
                Assert.True(CanDisappear(scores, cells[2]));
            }
        }

        [Fact]
        public void AddTrackAndAddToTrack_ChainTheChosenCellsInFrameOrder()
        {
            var frame1 = NewFrame(1);
            var frame2 = NewFrame(2);
            var frame3 = NewFrame(3);
            var s = NewCell(frame1, 1);
            var c = NewCell(frame2, 1);
            var x = NewCell(frame2, 2);
            // Frame 2 holds two cells: c continues s in the existing track, and x is the one
            // chosen.
            var y = NewCell(frame3, 1);
            // The cell in frame 3 is chosen first.
            var chosen = new List<TrackPoint> { new TrackPoint(frame3, y), new TrackPoint(frame2, x) };

            var addTrackTracks = new Dictionary<int, CellTrack>();
            // With no tracks yet, AddTrack creates track 0 and sorts the chosen points by frame,
            // so x comes before y.
            Assert.True(new AddTrack(chosen, DateTime.UtcNow).ExecutePostTracking(TrackIds(addTrackTracks), addTrackTracks, true, null));
            Assert.Equal(new[] { x, y }, addTrackTracks[0].Track.Select(p => p.Cell));

            // s's track goes on with c, which must not stay before the chosen cells.
            var cellTracks = new Dictionary<int, CellTrack> { { 0, Track(0, s, c) }, { 1, Track(1, x, y) } };
            // The chosen cells are appended to s's track 0, and c, which followed s there, must
            // move out.
            Assert.True(new AddToTrack(frame1, s, chosen, DateTime.UtcNow).ExecutePostTracking(TrackIds(cellTracks), cellTracks, false, null));
            Assert.Equal(new[] { s, x, y }, cellTracks[0].Track.Select(p => p.Cell));
            // Single also shows that only one other track is left: c sits alone, and track 1,
            // whose cells x and y were taken, is gone.
            Assert.Equal(new[] { c }, cellTracks.Values.Single(t => t.TrackId != 0).Track.Select(p => p.Cell));
        }

        [Fact]
        public void AddTrackAndAddToTrack_TakeTheChosenCellsOutOfTheEndAndMiddleOfOtherTracks()
        {
            var frames = Enumerable.Range(1, 4).Select(NewFrame).ToArray();
            var s = NewCell(frames[0], 1);
            var w = NewCell(frames[0], 2);
            var x = NewCell(frames[1], 1);
            var a = NewCell(frames[1], 2);
            var y = NewCell(frames[2], 1);
            var z = NewCell(frames[3], 1);
            // x ends track 1 and y lies in the middle of track 2, so both kinds of removal are
            // tested.
            var chosen = new List<TrackPoint> { new TrackPoint(frames[1], x), new TrackPoint(frames[2], y) };

            foreach (var correction in new TrackCorrection[] { new AddTrack(chosen, DateTime.UtcNow), new AddToTrack(frames[0], s, chosen, DateTime.UtcNow) })
            {
                // x ends track 1; y sits in the middle of track 2, which runs to the last frame.
                var cellTracks = new Dictionary<int, CellTrack> { { 0, Track(0, s) }, { 1, Track(1, w, x) }, { 2, Track(2, a, y, z) } };
                // The end cut flag must follow the tail of track 2 when y is taken out of it.
                cellTracks[2].Adjustment.IsEndCut = true;

                Assert.True(correction.ExecutePostTracking(TrackIds(cellTracks), cellTracks, false, null));
                // Taking x from the end of track 1 leaves only w.
                Assert.Equal(new[] { w }, cellTracks[1].Track.Select(p => p.Cell));
                Assert.False(cellTracks[2].Adjustment.IsEndCut);
                // z is split into a new track that takes the end cut flag, while track 2 keeps
                // only a and loses the flag.
                Assert.True(cellTracks.Values.Single(t => t.Track.Select(p => p.Cell).SequenceEqual(new[] { z })).Adjustment.IsEndCut);
            }
        }

        [Fact]
        public void AddTrack_ThroughAOnePointTrackAndTheMiddleOfAnother_SplitsOffTheTail()
        {
            var frame1 = NewFrame(1);
            var frame2 = NewFrame(2);
            var frame3 = NewFrame(3);
            var a = NewCell(frame1, 1);
            var b = NewCell(frame2, 1);
            var c = NewCell(frame3, 1);
            var x = NewCell(frame1, 2);
            var cellTracks = new Dictionary<int, CellTrack> { { 0, Track(0, a, b, c) }, { 1, Track(1, x) } };
            // The map is built before the correction, from the tracks as they are here.
            var trackIds = TrackIds(cellTracks);

            // x's one-point track 1, the highest id, goes before b splits track 0.
            var addTrack = new AddTrack(new List<TrackPoint> { new TrackPoint(frame1, x), new TrackPoint(frame2, b) }, DateTime.UtcNow);

            // Expected: track 0 is cut around b into a and a new track holding c, and x's track
            // becomes x then b, giving three tracks in all.
            Assert.True(addTrack.ExecutePostTracking(trackIds, cellTracks, true, null));
            Assert.Equal(3, cellTracks.Count);
            Assert.Equal(new[] { a }, cellTracks[0].Track.Select(p => p.Cell));
            Assert.Contains(cellTracks.Values, t => t.Track.Select(p => p.Cell).SequenceEqual(new[] { x, b }));
            Assert.Contains(cellTracks.Values, t => t.Track.Select(p => p.Cell).SequenceEqual(new[] { c }));
        }

        [Fact]
        public void Divide_DependsOnTheTrackOfEachChosenDaughter()
        {
            var frame1 = NewFrame(1);
            var frame2 = NewFrame(2);
            var mother = NewCell(frame1, 1);
            var daughter1 = NewCell(frame2, 1);
            var daughter2 = NewCell(frame2, 2);
            var cellTracks = new Dictionary<int, CellTrack> { { 0, Track(0, mother) }, { 1, Track(1, daughter1) }, { 2, Track(2, daughter2) } };
            // Marks track 0 as dividing into the daughter tracks 1 and 2.
            cellTracks[0].SetDivision(new List<int> { 1, 2 });

            var divide = new Divide(frame1, frame2, mother, new List<ModelCell> { daughter1, daughter2 }, DateTime.UtcNow);

            // A daughter with a track in this dictionary makes the division depend on that track
            // existing.
            Assert.Equal(TrackDependence.TrackToExist, divide.IsDependentOnTrack(daughter1, cellTracks[1], cellTracks));
        }

        [Fact]
        public void Flip_WithOneSourceCell_LeavesTracksThatTrackingAlreadyFlipped()
        {
            var frame1 = NewFrame(1);
            var frame2 = NewFrame(2);
            var source2 = NewCell(frame1, 1);
            var other = NewCell(frame1, 2);
            var target1 = NewCell(frame2, 1);
            var target2 = NewCell(frame2, 2);
            // Pre-tracking made source2 continue into target1, as the flip asks.
            var cellTracks = new Dictionary<int, CellTrack> { { 0, Track(0, source2, target1) }, { 1, Track(1, other, target2) } };
            var trackIds = TrackIds(cellTracks);

            // Only source2 is given as a source cell; the other source argument is null.
            var flip = new Flip(frame1, frame2, null, target1, source2, target2, DateTime.UtcNow);

            Assert.True(flip.ExecutePostTracking(trackIds, cellTracks, true, null));
            // Both tracks stay as they were, because tracking already joined source2 to target1 as
            // the flip asks.
            Assert.Equal(new[] { source2, target1 }, cellTracks[0].Track.Select(p => p.Cell));
            Assert.Equal(new[] { other, target2 }, cellTracks[1].Track.Select(p => p.Cell));
        }
    }
}
