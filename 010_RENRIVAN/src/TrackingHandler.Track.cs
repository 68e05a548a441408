using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RENRIVAN.Common;

// The tracking itself (the native part of the handler). Frames are numbered 1..nFrames and the
// cells of a frame 1..count. Tracks are added one at a time, each time the one that raises the
// total score most (best path through the frames, found by dynamic programming), until no track
// raises it. A track's score is the sum of:
// - per cell: the count score change for one more track in it (scores[n + 1] - scores[n]);
// - per step to the next frame: the migration score change, at most the maximum migration score
//   (a migration score's frame is that of its source cell; a mitosis score's that of its parent);
// - its start: 0 in the first frame, else the appearance score change, or the mitosis score change
//   when it starts as the second daughter of a cell whose track goes on into the other daughter;
// - its end: 0 in the last frame, else the disappearance or (if higher) apoptosis score change.
// Each score change is the event's score less its no-event score. Swaps of cells between tracks
// are not searched.
public partial class TrackingHandler
{
    private class TrackPath
    {
        public int StartFrame;
        public List<int> Cells = new List<int>();
        public bool Apoptosis;
        // Mitosis start: the track it branches from.
        public int ParentTrack = -1;
    }

    private const double Impossible = double.NegativeInfinity;

    /// <summary>
    /// Links the cells of all frames into tracks; the results are read by GetCellTracks,
    /// GetMitoses and GetApoptoses until DeleteTrackingOutput. A cancel throws
    /// OperationCanceledException.
    /// </summary>
    public unsafe void Track(CancellationToken cancel, IProgress<ProgressToken> progress)
    {
        DeleteTrackingOutput();
        var pg = new ProgressGenerator(progress);
        int T = mNFrames;
        int[] cellsIn = new int[T + 2];
        for (int t = 1; t <= T; t++)
            cellsIn[t] = mNObjectsPerFrame != null && mNObjectsPerFrame.TryGetValue(t, out int n) ? n : 0;
        int totalCells = Math.Max(1, cellsIn.Sum());

        var count = new Dictionary<(int, int), double[]>();
        foreach (CountScore s in mCountScores ?? new List<CountScore>())
            count[(s.trackFrameId, s.trackCellId)] = s.scores;
        var migrations = new Dictionary<(int, int), List<MigrationScore>>();
        foreach (MigrationScore s in mMigrationScores ?? new List<MigrationScore>())
        {
            if (!migrations.TryGetValue((s.trackFrameId + 1, s.targetTrackCellId), out var list))
                migrations[(s.trackFrameId + 1, s.targetTrackCellId)] = list = new List<MigrationScore>();
            list.Add(s);
        }
        var appear = (mAppearanceScores ?? new List<AppearanceScore>()).ToDictionary(s => (s.trackFrameId, s.trackCellId), s => s.scoreAppearance - s.scoreNoAppearance);
        var disappear = (mDisappearanceScores ?? new List<DisappearanceScore>()).ToDictionary(s => (s.trackFrameId, s.trackCellId), s => s.scoreDisappearance - s.scoreNoDisappearance);
        var apoptosis = (mApoptosisScores ?? new List<ApoptosisScore>()).ToDictionary(s => (s.trackFrameId, s.trackCellId), s => s.scoreApoptosis - s.scoreNoApoptosis);

        var tracks = new List<TrackPath>();
        var used = new Dictionary<(int, int), int>();
        var divided = new HashSet<int>();
        int linked = 0;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            TrackPath best = BestPath(T, cellsIn, count, migrations, appear, disappear, apoptosis, tracks, used, divided, out double gain);
            if (best == null || gain <= 0)
                break;
            tracks.Add(best);
            if (best.ParentTrack >= 0)
                divided.Add(best.ParentTrack);
            for (int i = 0; i < best.Cells.Count; i++)
            {
                var key = (best.StartFrame + i, best.Cells[i]);
                used[key] = (used.TryGetValue(key, out int k) ? k : 0) + 1;
            }
            linked += best.Cells.Count;
            pg.Report(Math.Min(99, linked * 100 / totalCells));
        }
        WriteOutput(T, tracks);
        pg.Report(100);
    }

    private double MigrationGain(MigrationScore s)
    {
        return Math.Min(s.scoreMigration - s.scoreNoMigration, mMaxMigScore);
    }

    private static double CountGain(Dictionary<(int, int), double[]> count, Dictionary<(int, int), int> used, int t, int c)
    {
        if (!count.TryGetValue((t, c), out double[] s))
            return Impossible;
        int n = used.TryGetValue((t, c), out int k) ? k : 0;
        return n + 1 < s.Length ? s[n + 1] - s[n] : Impossible;
    }

    // The best new track (Viterbi over the frames); null when there is none.
    private TrackPath BestPath(int T, int[] cellsIn, Dictionary<(int, int), double[]> count, Dictionary<(int, int), List<MigrationScore>> migrations,
        Dictionary<(int, int), double> appear, Dictionary<(int, int), double> disappear, Dictionary<(int, int), double> apoptosis,
        List<TrackPath> tracks, Dictionary<(int, int), int> used, HashSet<int> divided, out double bestGain)
    {
        var score = new double[T + 2][];
        var from = new int[T + 2][];
        var parent = new int[T + 2][];
        bestGain = Impossible;
        int bestT = -1, bestC = -1;
        bool bestApoptosis = false;
        for (int t = 1; t <= T; t++)
        {
            score[t] = new double[cellsIn[t] + 1];
            from[t] = new int[cellsIn[t] + 1];
            parent[t] = new int[cellsIn[t] + 1];
            for (int c = 1; c <= cellsIn[t]; c++)
            {
                double cell = CountGain(count, used, t, c);
                parent[t][c] = -1;
                double start = t == 1 ? 0 : appear.TryGetValue((t, c), out double a) ? a : Impossible;
                from[t][c] = 0;
                // The second daughter of a mitosis: the parent cell's track goes on into the other daughter.
                if (t > 1)
                    foreach (MitosisScore m in mMitosisScores ?? new List<MitosisScore>())
                    {
                        if (m.trackFrameId != t - 1 || (m.child1TrackCellId != c && m.child2TrackCellId != c))
                            continue;
                        int other = m.child1TrackCellId == c ? m.child2TrackCellId : m.child1TrackCellId;
                        int through = tracks.FindIndex(p => PassesThrough(p, t - 1, m.parentTrackCellId) && PassesThrough(p, t, other));
                        if (through >= 0 && !divided.Contains(through) && m.scoreMitosis - m.scoreNoMitosis > start)
                        {
                            start = m.scoreMitosis - m.scoreNoMitosis;
                            parent[t][c] = through;
                        }
                    }
                double bestIn = start;
                if (t > 1 && migrations.TryGetValue((t, c), out var list))
                    foreach (MigrationScore m in list)
                    {
                        if (m.sourceTrackCellId < 1 || m.sourceTrackCellId > cellsIn[t - 1])
                            continue;
                        double v = score[t - 1][m.sourceTrackCellId] + MigrationGain(m);
                        if (v > bestIn)
                        {
                            bestIn = v;
                            from[t][c] = m.sourceTrackCellId;
                        }
                    }
                if (from[t][c] != 0)
                    parent[t][c] = -1;
                score[t][c] = bestIn + cell;

                double end = t == T ? 0 : disappear.TryGetValue((t, c), out double d) ? d : Impossible;
                bool apop = false;
                if (apoptosis.TryGetValue((t, c), out double ap) && ap > end)
                {
                    end = ap;
                    apop = true;
                }
                if (score[t][c] + end > bestGain)
                {
                    bestGain = score[t][c] + end;
                    bestT = t;
                    bestC = c;
                    bestApoptosis = apop;
                }
            }
        }
        if (bestT < 0 || double.IsNegativeInfinity(bestGain))
            return null;

        var path = new TrackPath { Apoptosis = bestApoptosis };
        int ct = bestT, cc = bestC;
        while (true)
        {
            path.Cells.Insert(0, cc);
            int prev = from[ct][cc];
            if (prev == 0)
            {
                path.StartFrame = ct;
                path.ParentTrack = parent[ct][cc];
                break;
            }
            cc = prev;
            ct--;
        }
        return path;
    }

    private static bool PassesThrough(TrackPath p, int t, int c)
    {
        int i = t - p.StartFrame;
        return i >= 0 && i < p.Cells.Count && p.Cells[i] == c;
    }

    // The native output: per track a row of nFrames cell ids (0 = none), two daughter track ids
    // (-1 = none) and an apoptosis flag. A track that divides ends before the division; its part
    // after it becomes the first daughter.
    private unsafe void WriteOutput(int T, List<TrackPath> tracks)
    {
        var rows = new List<int[]>();
        var children = new List<int[]>();
        var apop = new List<bool>();
        var rowOf = new int[tracks.Count];
        for (int i = 0; i < tracks.Count; i++)
        {
            var row = new int[T];
            for (int k = 0; k < tracks[i].Cells.Count; k++)
                row[tracks[i].StartFrame + k - 1] = tracks[i].Cells[k];
            rowOf[i] = rows.Count;
            rows.Add(row);
            children.Add(new[] { -1, -1 });
            apop.Add(tracks[i].Apoptosis);
        }
        for (int i = 0; i < tracks.Count; i++)
        {
            int p = tracks[i].ParentTrack;
            if (p < 0)
                continue;
            int split = tracks[i].StartFrame - 1;
            int[] parentRow = rows[rowOf[p]];
            var first = new int[T];
            for (int f = split; f < T; f++)
            {
                first[f] = parentRow[f];
                parentRow[f] = 0;
            }
            rows.Add(first);
            children.Add(children[rowOf[p]]);
            apop.Add(apop[rowOf[p]]);
            apop[rowOf[p]] = false;
            children[rowOf[p]] = new[] { rows.Count - 1, rowOf[i] };
            rowOf[p] = rows.Count - 1;
        }

        mNCellTracks = rows.Count;
        mCellTracks = (double*)Marshal.AllocHGlobal(Math.Max(1, rows.Count * T) * sizeof(double));
        mMitoses = (double*)Marshal.AllocHGlobal(Math.Max(1, rows.Count * 2) * sizeof(double));
        mApoptoses = (double*)Marshal.AllocHGlobal(Math.Max(1, rows.Count) * sizeof(double));
        for (int r = 0; r < rows.Count; r++)
        {
            for (int f = 0; f < T; f++)
                mCellTracks[r * T + f] = rows[r][f];
            mMitoses[r * 2] = children[r][0];
            mMitoses[r * 2 + 1] = children[r][1];
            mApoptoses[r] = apop[r] ? 1 : 0;
        }
    }

    /// <summary>
    /// Track id -> its (frame, cell) entries from its first to its last frame.
    /// </summary>
    public unsafe Dictionary<int, List<Tuple<int, int>>> GetCellTracks()
    {
        var result = new Dictionary<int, List<Tuple<int, int>>>();
        for (int r = 0; r < mNCellTracks && mCellTracks != null; r++)
        {
            int first = -1, last = -1;
            for (int f = 0; f < mNFrames; f++)
                if (mCellTracks[r * mNFrames + f] != 0)
                {
                    if (first < 0)
                        first = f;
                    last = f;
                }
            var entries = new List<Tuple<int, int>>();
            for (int f = first; f >= 0 && f <= last; f++)
                entries.Add(Tuple.Create(f + 1, (int)mCellTracks[r * mNFrames + f]));
            result[r] = entries;
        }
        return result;
    }

    /// <summary>
    /// Dividing track id -> its two daughter track ids.
    /// </summary>
    public unsafe Dictionary<int, Tuple<int, int>> GetMitoses()
    {
        var result = new Dictionary<int, Tuple<int, int>>();
        for (int r = 0; r < mNCellTracks && mMitoses != null; r++)
            if (mMitoses[r * 2] >= 0)
                result[r] = Tuple.Create((int)mMitoses[r * 2], (int)mMitoses[r * 2 + 1]);
        return result;
    }

    /// <summary>
    /// Ids of the tracks that end in apoptosis.
    /// </summary>
    public unsafe List<int> GetApoptoses()
    {
        var result = new List<int>();
        for (int r = 0; r < mNCellTracks && mApoptoses != null; r++)
            if (mApoptoses[r] != 0)
                result.Add(r);
        return result;
    }
}
