/*
 * The tests check the shared utilities against a temporary folder with a unique name, created when
 * the test instance is made and deleted with all its contents on Dispose. MakeFile places small
 * text files under it, and Recorder stores progress reports as they arrive. The tests cover
 * copying, moving and deleting with progress and rollback, free space and disk-full checks,
 * loading files into unmanaged memory, MD5 and XML attributes. They also cover number parsing,
 * natural sort order and HSL colours, log files with rotation and console capture, and reading a
 * log that is still being written. The rest cover time estimates from a stepped clock, named
 * mutexes across threads, single-user access, affine matrices and timed async calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Common;
using RENRIVAN.Common.InstanceAccess;
using RENRIVAN.Common.Log;
using RENRIVAN.Common.Xml;
using Xunit;

namespace RENRIVAN.Tests.Common
{
    /// <summary>
    /// Takes every report at once, on the reporting thread.
    /// </summary>
    internal class Recorder<T> : IProgress<T>
    {
        /// <summary>
        /// Read by the tests only after the operation under test has returned.
        /// </summary>
        public readonly List<T> Values = new List<T>();

        public void Report(T value)
        {
            // Adds are locked so reports arriving on several threads at once cannot corrupt the
            // list.
            lock (Values)
                Values.Add(value);
        }
    }

    /// <summary>
    /// The jobs of 006 Common: file operations with progress, XML, parsing, colours, logs with
    /// rotation, time estimates, single-instance mutexes, and the access and timing rules the
    /// hardware layers rest on.
    /// </summary>
    public class CommonTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no dashes, so each test instance gets its own
        /// folder and tests cannot see each other's files.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "common-" + Guid.NewGuid().ToString("N"));

        public CommonTests()
        {
            Directory.CreateDirectory(mRoot);
        }

        public void Dispose()
        {
            Directory.Delete(mRoot, true);
        }

        /// <summary>
        /// Creates any missing folders first and overwrites an existing file; the content defaults
        /// to "x".
        /// </summary>
        private string MakeFile(string relativePath, string text = "x")
        {
            var path = Path.Combine(mRoot, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void CopyFilesAndFolders_CopiesTheTreeAndReportsUpTo100()
        {
            // Twelve files in a nested folder, so both the tree and a file count can be checked.
            for (int i = 0; i < 12; i++)
                MakeFile(Path.Combine("src", "sub", "f" + i + ".txt"), "file " + i);
            var progress = new Recorder<ProgressToken>();

            FileUtils.CopyFilesAndFolders(Path.Combine(mRoot, "src"), Path.Combine(mRoot, "dst"), null, CancellationToken.None, progress);

            Assert.Equal("file 7", File.ReadAllText(Path.Combine(mRoot, "dst", "sub", "f7.txt")));
            Assert.Equal(12, Directory.GetFiles(Path.Combine(mRoot, "dst", "sub")).Length);
            // Whatever the intermediate reports are, the last one must be 100.
            Assert.Equal(100, progress.Values.Last().Progress);
            Assert.Contains(progress.Values, t => t.Operation != null && t.Operation.StartsWith("Copying files"));
        }

        [Fact]
        public void MoveFilesAndFolders_RollsBackWhenAMoveFails()
        {
            MakeFile(Path.Combine("src", "a.txt"));
            MakeFile(Path.Combine("src", "b.txt"));
            // b.txt already exists at the target, so moving b fails after a has been moved; the
            // rollback must put a back in src.
            MakeFile(Path.Combine("dst", "b.txt"));

            Assert.ThrowsAny<IOException>(() => FileUtils.MoveFilesAndFolders(Path.Combine(mRoot, "src"), Path.Combine(mRoot, "dst"),
                new List<string> { "a.txt", "b.txt" }, true, CancellationToken.None, new Recorder<int>()));

            Assert.True(File.Exists(Path.Combine(mRoot, "src", "a.txt")));
            Assert.False(File.Exists(Path.Combine(mRoot, "dst", "a.txt")));
        }

        [Fact]
        public void DeleteFilesAndFolders_DeletesOnlyTheNamedEntries()
        {
            MakeFile(Path.Combine("root", "gone", "deep", "1.txt"));
            MakeFile(Path.Combine("root", "gone", "2.txt"));
            MakeFile(Path.Combine("root", "kept.txt"));
            var progress = new Recorder<int>();

            // Only "gone" is named; its nested subfolder goes with it, while kept.txt beside it
            // stays.
            FileUtils.DeleteFilesAndFolders(Path.Combine(mRoot, "root"), new List<string> { "gone" }, true, CancellationToken.None, progress);

            Assert.False(Directory.Exists(Path.Combine(mRoot, "root", "gone")));
            Assert.True(File.Exists(Path.Combine(mRoot, "root", "kept.txt")));
            Assert.Equal(100, progress.Values.Last());
        }

        [Fact]
        public void FreeSpaceChecks_SeeTheVolumeAndTheDiskFullErrors()
        {
            // The temporary folder's volume must report some free space.
            Assert.True(FileUtils.GetVolumeFreeMB(mRoot) > 0);
            // Two HResult values count as a full disk and the third does not.
            Assert.True(FileUtils.IsDiskFull(new IOException("full", unchecked((int)0x80070070))));
            Assert.True(FileUtils.IsDiskFull(new IOException("full", unchecked((int)0x80070027))));
            Assert.False(FileUtils.IsDiskFull(new IOException("denied", unchecked((int)0x80070005))));
        }

        [Fact]
        public void LoadFile_ReadsTheWholeFileIntoUnmanagedMemory()
        {
            // 3000 bytes whose cast wraps around, so 255 is followed by 0 again at i = 256.
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            var path = Path.Combine(mRoot, "data.bin");
            File.WriteAllBytes(path, bytes);

            // The caller owns the returned memory, which the test frees with FreeHGlobal.
            IntPtr data = FileUtils.LoadFile(path, out int length);
            try
            {
                var read = new byte[length];
                Marshal.Copy(data, read, 0, length);
                Assert.Equal(bytes, read);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
            // A missing file gives IntPtr.Zero instead of throwing.
            Assert.Equal(IntPtr.Zero, FileUtils.LoadFile(Path.Combine(mRoot, "missing.bin"), out length));
        }

        [Fact]
        public void ComputeMD5_GivesTheDigestAsHex()
        {
            var path = Path.Combine(mRoot, "abc.txt");
            File.WriteAllText(path, "abc");

            // The digest comes back as 32 uppercase hex characters.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", FileUtils.ComputeMD5(path));
        }

        [Fact]
        public void XmlAttributes_ReadBackWhatWasWritten()
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb))
            {
                writer.WriteStartElement("Item");
                writer.WriteAttribute("Value", 2.5);
                writer.WriteAttribute("Count", 7);
                // The enum is written as an attribute and GetAttributeEnum must read back the same
                // value.
                writer.WriteAttribute("Mode", DayOfWeek.Friday);
                writer.WriteEndElement();
            }
            var doc = new XmlDocument();
            doc.LoadXml(sb.ToString());
            XmlNode node = doc.DocumentElement;

            Assert.Equal(2.5, node.GetAttributeDouble("Value"));
            Assert.Equal(7, node.GetAttributeIntOrDefault("Count"));
            Assert.Equal(DayOfWeek.Friday, node.GetAttributeEnum<DayOfWeek>("Mode"));
            // A missing attribute gives null from the nullable getter instead of throwing.
            Assert.Null(node.GetAttributeInt("Missing"));
        }

        [Fact]
        public void ValueParser_FallsBackToACommaDecimalSeparator()
        {
            // Surrounding spaces are ignored and "1,5" is read as 1.5 once the comma is tried as
            // the decimal separator.
            Assert.True(ValueParser.parse(" 1,5 ", out float f));
            Assert.Equal(1.5f, f);
            Assert.True(ValueParser.parse(" -42 ", out int i));
            Assert.Equal(-42, i);
            // Text that is not a number returns false.
            Assert.False(ValueParser.parse("forty", out i));
        }

        [Fact]
        public void AlphanumCompare_OrdersDigitRunsLongerThanAnIntByValue()
        {
            // The digit run is far beyond the int maximum of 2147483647 and is still compared by
            // value, so it ranks above 9; comparing the characters alone would put "2" below "9".
            Assert.True(CommonUtils.AlphanumCompare("frame 20240101123000", "frame 9") > 0);
            Assert.True(CommonUtils.AlphanumCompare("frame 20240101123000", "frame 20240101123001") < 0);
        }

        [Fact]
        public void HSLColor_ConvertsRgbToTheScaleOf240()
        {
            // Pure red gives hue 0, full saturation of 240 and luminosity 120, half of 240.
            var red = new HSLColor(255, 0, 0);
            Assert.Equal(0, red.Hue, 3);
            Assert.Equal(240, red.Saturation, 3);
            Assert.Equal(120, red.Luminosity, 3);
            // Green at 120 of 360 degrees becomes 80 on the scale of 240.
            Assert.Equal(80, new HSLColor(0, 255, 0).Hue, 3);
        }

        [Fact]
        public void LogCentral_WritesTimedConsoleLinesAndDeletesTheOldestLog()
        {
            var logs = Path.Combine(mRoot, "logs");
            Directory.CreateDirectory(logs);
            // The 41 old logs are dated from 100 days back to 60 days back, so old0 is the oldest.
            for (int i = 0; i < 41; i++)
                File.SetLastWriteTime(MakeFile(Path.Combine("logs", "old" + i + ".txt")), DateTime.Now.AddDays(-100 + i));
            // Kept to check that CloseAllLogs restores the original console writer.
            var console = Console.Out;
            var central = new LogCentral(logs, Path.Combine(mRoot, "diag"), "Test");

            // The line written to the console next must appear in this log's file.
            FileLogWriter log = central.OpenApplicationLog(true, false);
            Console.WriteLine("hello from the console");
            central.CloseAllLogs();

            Assert.Same(console, Console.Out);
            // Opening the logs removes the oldest file, old0, and keeps old1.
            Assert.False(File.Exists(Path.Combine(logs, "old0.txt")));
            Assert.True(File.Exists(Path.Combine(logs, "old1.txt")));
            string line = File.ReadAllLines(log.FilePath).Single(l => l.EndsWith("hello from the console"));
            // The first 19 characters of the line must parse as a date and time.
            Assert.True(DateTime.TryParse(line.Substring(0, 19), out _), line);
        }

        [Fact]
        public void LogCentral_SharesOneDiagnosticLogPerIdentifier()
        {
            var central = new LogCentral(mRoot, Path.Combine(mRoot, "diag"), "Test");

            FileLogWriter first = central.OpenHardwareDiagnosticLog("M4:123");
            // Asking again with the same identifier returns the same writer, not a second file.
            Assert.Same(first, central.OpenHardwareDiagnosticLog("M4:123"));
            // An identifier made only of spaces gives no log.
            Assert.Null(central.OpenHardwareDiagnosticLog("  "));
            central.CloseAllLogs();
        }

        [Fact]
        public async Task FileLogReader_ReturnsOnlyWholeLinesAsTheyAreWritten()
        {
            var path = Path.Combine(mRoot, "follow.txt");
            using (var writer = new FileLogWriter(path))
            using (var reader = new FileLogReader(path))
            {
                writer.WriteLine("first");
                writer.Write("sec");
                // The reader returns the whole line "first" and holds back the partial "sec".
                Assert.Equal("first", await reader.WaitAndReadLineAsync(CancellationToken.None));

                Task<string> next = reader.WaitAndReadLineAsync(CancellationToken.None);
                // Waiting 300 ms shows that the read does not finish without a newline.
                await Task.Delay(300);
                Assert.False(next.IsCompleted);
                writer.WriteLine("ond");
                // The read completes once the newline arrives and joins both pieces into "second".
                Assert.Equal("second", await next);
            }
        }

        /// <summary>
        /// A clock that moves one second per reading.
        /// </summary>
        private class SteppedTimeTracker : TimeTracker
        {
            /// <summary>
            /// Starts at 0, and each reading adds a second before returning, so the first reading
            /// is one second.
            /// </summary>
            private long mNow;

            public SteppedTimeTracker(int maxTick) : base(maxTick) { }

            protected override long GetCurrentTime()
            {
                return mNow += TimeSpan.TicksPerSecond;
            }
        }

        [Fact]
        public void TimeTracker_EstimatesTheTimeLeftFromTheAverageTick()
        {
            var tracker = new SteppedTimeTracker(10);
            for (int i = 0; i < 3; i++)
                tracker.Tick();

            // Three ticks one second apart give an average of one second per tick; 10 - 3 = 7
            // ticks left, so 7 seconds.
            Assert.Equal(TimeSpan.FromSeconds(7), tracker.Report.TimeLeft);
            Assert.Equal("less than one minute", tracker.Report.DefaultTimeSpanToString(tracker.Report.TimeLeft));
        }

        [Fact]
        public void MigrationTimeEstimater_EstimatesFromTheRecordCount()
        {
            // A million records are estimated as about ten minutes, and a negative count is
            // rejected.
            Assert.Equal("about 10 minutes", new MigrationTimeEstimater(1000000).PreMigrationEstimatedTime);
            Assert.Throws<ArgumentException>(() => new MigrationTimeEstimater(-1));
        }

        [Fact]
        public void ApplicationMutexes_LetOneInstanceRegister()
        {
            string name = "renrivan-test-" + Guid.NewGuid().ToString("N");
            bool otherRegistered = true, otherSeesRunning = false;
            // A named mutex can be taken again by the thread that owns it, so the second attempt
            // runs on another thread.
            Assert.True(ApplicationMutexes.RegisterRunning(name));
            var other = new Thread(() =>
            {
                otherSeesRunning = ApplicationMutexes.Running(name);
                otherRegistered = ApplicationMutexes.RegisterRunning(name);
            });
            other.Start();
            // Join makes the flags written by the other thread safe to read here.
            other.Join();
            ApplicationMutexes.UnregisterRunning();

            Assert.True(otherSeesRunning);
            Assert.False(otherRegistered);
            // After unregistering, the name is no longer seen as running.
            Assert.False(ApplicationMutexes.Running(name));
        }

        [Fact]
        public async Task SingleUserAccessHandler_GrantsOneAccessAtATime()
        {
            var handler = new SingleUserAccessHandler();
            IInstanceAccess first = handler.GetAccessObject();
            IInstanceAccess second = handler.GetAccessObject();
            // The first access is granted at once, so the second must wait.
            await first.RequestAccessAsync(CancellationToken.None);

            Task waiting = second.RequestAccessAsync(CancellationToken.None);
            await Task.Delay(100);
            // After 100 ms the second request is still pending while the first holds access.
            Assert.False(waiting.IsCompleted);
            // Disposing the first access releases it and lets the waiting request finish.
            first.Dispose();
            await waiting;

            handler.Shutdown();
            // After Shutdown a new request is cancelled instead of waiting.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => handler.GetAccessObject().RequestAccessAsync(CancellationToken.None));
        }

        [Fact]
        public void AffineTransformation_ScalesAndRotatesAboutTheImageCentre()
        {
            // Traced: the centre (50, 50) of a 100 by 100 image only moves by (5, 0) to (55, 50);
            // for (60, 50) the offset (10, 0) is scaled to (20, 0), turned 90 degrees to (0, 20),
            // and ends at (55, 70).
            var t = new AffineTransformation(new System.Windows.Point(5, 0), new System.Windows.Point(2, 2), 90);
            var points = new[] { new System.Drawing.PointF(50, 50), new System.Drawing.PointF(60, 50) };

            t.GetTransformationMatrix(100, 100).TransformPoints(points);

            Assert.Equal(55, points[0].X, 3);
            Assert.Equal(50, points[0].Y, 3);
            Assert.Equal(55, points[1].X, 3);
            Assert.Equal(70, points[1].Y, 3);
        }

        [Fact]
        public async Task TimedCall_GivesUpOnACallThatOverrunsItsTime()
        {
            var neverEnds = new TaskCompletionSource<bool>();

            // A task that never ends makes TimedCall throw TimeoutException after 100 ms.
            await Assert.ThrowsAsync<TimeoutException>(() =>
                AsyncUtils.TimedCall(c => neverEnds.Task, CancellationToken.None, TimeSpan.FromMilliseconds(100)));
            // A call that finishes within its time limit completes normally.
            await AsyncUtils.TimedCall(c => Task.Delay(10, c), CancellationToken.None, TimeSpan.FromSeconds(10));
        }
    }
}
