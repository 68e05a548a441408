/*
 * Tests BelleNex helpers. ProgressGenerator maps parts of the work and ticks onto one overall 0 to
 * 100 progress, CopyFilesAndFolders copies only named entries while reporting int progress, and
 * AlphanumCompare orders digit runs by value. SynchronizeWith, OrderAs and MinBy make an
 * observable list follow a source. Recorder captures each reported value so a test can compare the
 * whole sequence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using RENRIVAN.Common;
using Xunit;

namespace RENRIVAN.Tests.BelleNex
{
    /// <summary>
    /// The jobs of 016 BelleNex: progress splitting, its own file copy with progress, and the
    /// collection helpers the database lists rest on.
    /// </summary>
    public class BelleNexTests
    {
        private class Recorder<T> : IProgress<T>
        {
            public readonly List<T> Values = new List<T>();

            public void Report(T value)
            {
                // Locked so that reports arriving from other threads cannot corrupt the list.
                lock (Values)
                    Values.Add(value);
            }
        }

        [Fact]
        public void ProgressGenerator_HandsAPartToTheNextWorkAndTicksThroughTheRest()
        {
            var progress = new Recorder<int>();
            var pg = new ProgressGenerator(progress);

            pg.Report(10);
            // The part's 0 to 100 is mapped onto 10 to 90: 50 becomes 10 + 0.5 * 80 = 50, and 100
            // becomes 90.
            IProgress<int> part = pg.ObserveTo(90).NewIntProgress();
            part.Report(50);
            part.Report(100);
            // The remaining 90 to 100 is split into two ticks of 5, giving 95 and then 100.
            pg.PrepareTicks(2, 100);
            pg.Tick();
            pg.Tick();

            Assert.Equal(new[] { 10, 50, 90, 95, 100 }, progress.Values);
        }

        [Fact]
        public void ProgressGenerator_TicksWithinTheObservedPartAndKeepsTheOperation()
        {
            var progress = new Recorder<ProgressToken>();
            var pg = new ProgressGenerator(progress);

            pg.Report(0, "Export");
            // Observing to 20 reports nothing; it only narrows the span the next ticks cover to 0
            // to 20.
            pg.ObserveTo(20);
            pg.PrepareTicks(4, 100);
            // Two of four ticks across 0 to 20 reach 10, and the operation "Export" is kept.
            pg.Tick(2);
            // Two more ticks reach 20 and change the operation to "Last".
            pg.Tick("Last", 2);
            // 20 to 100 is split into two ticks of 40.
            pg.ObserveTo(100).PrepareTicks(2, 100);
            // The part is one tick, 20 to 60, so its 50 maps to 40. The token gives no operation,
            // so "Last" is kept.
            pg.ObserveTicks(1).NewTokenProgress().Report(new ProgressToken { Progress = 50 });

            Assert.Equal(new[] { 0, 10, 20, 40 }, progress.Values.Select(t => t.Progress));
            Assert.Equal(new[] { "Export", "Export", "Last", "Last" }, progress.Values.Select(t => t.Operation));
        }

        [Fact]
        public void CopyFilesAndFolders_CopiesTheNamedEntriesWithIntProgress()
        {
            // A unique temporary root keeps runs apart; the finally block removes it recursively.
            var root = Path.Combine(Path.GetTempPath(), "bellenex-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "src", "dir"));
                File.WriteAllText(Path.Combine(root, "src", "dir", "a.txt"), "a");
                File.WriteAllText(Path.Combine(root, "src", "b.txt"), "b");
                File.WriteAllText(Path.Combine(root, "src", "left.txt"), "c");
                var progress = new Recorder<int>();

                // Only "dir" and "b.txt" are named, so left.txt must not be copied, while dir is
                // copied with its contents.
                global::BelleNex.FileUtils.CopyFilesAndFolders(Path.Combine(root, "src"), Path.Combine(root, "dst"),
                    new List<string> { "dir", "b.txt" }, CancellationToken.None, progress);

                Assert.Equal("a", File.ReadAllText(Path.Combine(root, "dst", "dir", "a.txt")));
                Assert.True(File.Exists(Path.Combine(root, "dst", "b.txt")));
                Assert.False(File.Exists(Path.Combine(root, "dst", "left.txt")));
                Assert.Equal(100, progress.Values.Last());
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void AlphanumCompare_OrdersDigitRunsLongerThanAnIntByValue()
        {
            // The 14-digit run exceeds the int range, yet it still sorts after 9 by value rather
            // than by its first character.
            Assert.True(global::BelleNex.CommonUtils.AlphanumCompare("frame 20240101123000", "frame 9") > 0);
            Assert.True(global::BelleNex.CommonUtils.AlphanumCompare("frame 20240101123000", "frame 20240101123001") < 0);
        }

        [Fact]
        public void SynchronizeWithAndOrderAs_MakeAListFollowItsSource()
        {
            var items = new ObservableCollection<string> { "old", "a" };
            var removed = new List<string>();

            // Items are matched to the source by the predicate, missing items are created from the
            // source, and unmatched ones are removed and passed to removed.Add.
            items.SynchronizeWith(new[] { "a", "b", "c" }, (item, source) => item == source, source => source, removed.Add);
            // Reorders the list so it follows the given key order.
            items.OrderAs(item => item, new[] { "c", "a", "b" });

            Assert.Equal(new[] { "c", "a", "b" }, items);
            Assert.Equal(new[] { "old" }, removed);
            // "ab" and "cd" tie at length 2, and the earlier "ab" is returned.
            Assert.Equal("ab", new[] { "xyz", "ab", "cd" }.MinBy(s => s.Length));
        }
    }
}
