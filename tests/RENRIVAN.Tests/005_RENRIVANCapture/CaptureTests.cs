/*
 * Tests the capture library's instrument manager, instrument status, feed settings, batch capture
 * and calibration math, using small hand-written implementations instead of hardware. Lookup lets
 * a test push connections and disconnections through Rx subjects into InstrumentManager, and
 * Reconstructors hands out plain HolographicReconstructor objects. Capture writes its name to a
 * shared list when run, and Recorder collects progress reports. NewEmulation builds an M4 with
 * IsEmulation set, and NewLogs gives each instrument logs in a fresh temporary folder. WaitUntil
 * polls a condition, because the manager and the instrument react to events asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Capture.Feed;
using RENRIVAN.Capture.ImageCapture;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.Instrument.Laser;
using RENRIVAN.Capture.Reconstruction;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.Reconstruction;
using Xunit;

namespace RENRIVAN.Tests.Capture
{
    /// <summary>
    /// The jobs of 005 that run without WPF: finding instruments, the instrument's status from its
    /// hardware, the live feed's settings, batch capture, the calibrator's limits and the old laser
    /// calibration's contrast. The cameras, images (PixelFormat) and vessel geometry (Point3D) are
    /// WPF types, which Mono lacks, so capture, reconstruction, autofocus and route planning are not
    /// run here.
    /// </summary>
    public class CaptureTests
    {
        private class Lookup : IHardwareLookup<IInstrumentHardware>
        {
            /// <summary>
            /// The subjects are public so the test can call OnNext and OnCompleted on them. The
            /// interface exposes them only as observables.
            /// </summary>
            public readonly Subject<IInstrumentHardware> Connected = new Subject<IInstrumentHardware>();
            public readonly Subject<IInstrumentHardware> Disconnected = new Subject<IInstrumentHardware>();
            public IObservable<IInstrumentHardware> Connections => Connected;
            public IObservable<IInstrumentHardware> Disconnections => Disconnected;
            /// <summary>
            /// Run completes at once, because connections come only from what the test pushes into
            /// the subjects.
            /// </summary>
            public Task Run(CancellationToken cancel) => Task.CompletedTask;
        }

        private class Reconstructors : IReconstructionFactory
        {
            public HolographicReconstructor NewReconstructor() => new HolographicReconstructor();
        }

        private class Capture : ImageCapture
        {
            private readonly List<string> mLog;
            private readonly string mName;
            public Capture(List<string> log, string name) { mLog = log; mName = name; }
            /// <summary>
            /// Runs synchronously and appends its name, so the list records which captures ran and
            /// in what order.
            /// </summary>
            protected override Task CaptureAsyncInternal(CancellationToken cancel)
            {
                mLog.Add(mName);
                return Task.CompletedTask;
            }
        }

        private class Recorder : IProgress<ProgressToken>
        {
            public readonly List<ProgressToken> Values = new List<ProgressToken>();
            /// <summary>
            /// Reports may come from threads other than the test's, so each addition is made under
            /// a lock.
            /// </summary>
            public void Report(ProgressToken value) { lock (Values) Values.Add(value); }
        }

        private static InstrumentLogs NewLogs()
        {
            // A GUID in the folder name keeps each set of logs apart from those of other tests.
            var dir = Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid().ToString("N"));
            return new InstrumentLogs(new LogCentral(Path.Combine(dir, "app"), Path.Combine(dir, "diag"), "Tests"));
        }

        private static M4 NewEmulation()
        {
            // An emulated M4 with default settings and the temp folder as its storage.
            return new M4(new M4.M4DeviceInfo() { IsEmulation = true, StorageDirectory = Path.GetTempPath(), Settings = new M4Settings() });
        }

        private static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            // The wait is counted only from the 20 ms delays, so the real time can exceed
            // timeoutMs. The condition is checked once more after the loop, so a condition met
            // during the last delay still counts.
            for (int waited = 0; !condition() && waited < timeoutMs; waited += 20)
                await Task.Delay(20);
            return condition();
        }

        [Fact]
        public async Task Manager_DeliversOneEmulationAndTakesItOfflineWhenItGoes()
        {
            var lookup = new Lookup();
            var manager = new InstrumentManager(lookup, NewLogs(), new Reconstructors());
            // The lookup loop is started here but awaited only at the end, after both subjects
            // have completed.
            Task run = manager.RunLookupAsync(CancellationToken.None);
            var emulation = NewEmulation();

            lookup.Connected.OnNext(emulation);
            Assert.True(await WaitUntil(() => manager.Instruments.Count == 1));
            // The same hardware again, or a second emulation, gives no second instrument.
            lookup.Connected.OnNext(emulation);
            // The delays give the manager time to act on both duplicates before the test checks
            // that only the first emulation became an instrument.
            await Task.Delay(100);
            lookup.Connected.OnNext(NewEmulation());
            await Task.Delay(200);
            IHoloMonitor instrument = Assert.Single(manager.Instruments);
            Assert.Same(emulation, instrument.Hardware);
            Assert.True(instrument.IsEmulation);

            // A disconnect must remove the instrument from the list and also set its status to
            // Offline.
            lookup.Disconnected.OnNext(emulation);
            Assert.True(await WaitUntil(() => manager.Instruments.Count == 0 && instrument.Status == HoloMonitorStatus.Offline));

            // Completing both subjects lets the lookup task end, so the await below can return.
            lookup.Connected.OnCompleted();
            lookup.Disconnected.OnCompleted();
            await run;
        }

        [Fact]
        public async Task Instrument_TurnsAHardwareFaultIntoAnErrorAndRefusesItsChannels()
        {
            var m4 = NewEmulation();
            using (var instrument = new HoloMonitorM4(m4, NewLogs(), new Reconstructors()))
            {
                // Waits for start-up to settle in either Error or Ready. The result is not
                // asserted, because the fault posted next must lead to Error either way.
                await WaitUntil(() => instrument.Status == HoloMonitorStatus.Error || instrument.Status == HoloMonitorStatus.Ready);

                // StageLostDevice must produce the stage message in ErrorSummary, set HasError and
                // Status to Error, and make both channel getters throw ApplicationException.
                m4.PostEvent(M4EventCodes.StageLostDevice);
                Assert.True(await WaitUntil(() => instrument.ErrorSummary == "Lost connection to stage."));
                Assert.True(instrument.HasError);
                Assert.Equal(HoloMonitorStatus.Error, instrument.Status);
                Assert.Throws<ApplicationException>(() => instrument.GetHolographicChannel());
                Assert.Throws<ApplicationException>(() => instrument.GetFluorescenceChannel());
            }
        }

        [Fact]
        public void FeedSettings_MergeAnAdjustmentIntoOneChangeAndClampTheFocus()
        {
            var settings = new ImageFeedSettings();
            int changes = 0;
            settings.SettingsChanged += () => changes++;
            // Limits of 0 to 2600 µm clamp every focal distance set after this.
            settings.SetFocalDistanceUmLimits(Tuple.Create(0.0, 2600.0));

            // Between BeginAdjustment and EndAdjustment the three changes raise no
            // SettingsChanged. EndAdjustment then raises it once for all of them.
            settings.BeginAdjustment();
            settings.SelectedImageChannel = ImageFeedSettings.Camera;
            settings.UseAutoFocus = false;
            // 3000 is above the 2600 limit, so both the setting and the frame request carry 2600.
            settings.FocalDistanceUm = 3000;
            Assert.Equal(0, changes);
            settings.EndAdjustment();
            Assert.Equal(1, changes);

            HolographicFrameRequest request = settings.ToFrameRequest();
            Assert.Equal(Channels.Camera, request.Channel);
            Assert.Equal(2600.0, request.FocalDistanceUm);
            Assert.False(request.UseAutoFocus);

            // -5 is below the lower limit, so it reads back as 0. Made outside an adjustment, this
            // single set raises the second change.
            settings.FocalDistanceUm = -5;
            Assert.Equal(0.0, settings.FocalDistanceUm);
            Assert.Equal(2, changes);
        }

        [Fact]
        public async Task Batch_RunsTheCapturesInOrderAndStopsWhenCancelled()
        {
            var log = new List<string>();
            var progress = new Recorder();
            var batch = new BatchCapturer(new[] { new Capture(log, "A"), new Capture(log, "B"), new Capture(log, "C") });
            var captured = new List<IImageCapture>();
            batch.ImageCaptured += c => captured.Add(c);

            await batch.ExecuteAsync(CancellationToken.None, progress);
            Assert.Equal(new[] { "A", "B", "C" }, log);
            Assert.Equal(3, captured.Count);
            // Progress is polled rather than checked at once, so a report of 100 that arrives
            // after ExecuteAsync returns still counts.
            Assert.True(await WaitUntil(() => progress.Values.Any(p => p.Progress == 100)));

            log.Clear();
            var cancel = new CancellationTokenSource();
            batch = new BatchCapturer(new[] { new Capture(log, "A"), new Capture(log, "B") });
            // Cancelling from the first ImageCaptured handler must keep B from running and make
            // ExecuteAsync throw.
            batch.ImageCaptured += c => cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => batch.ExecuteAsync(cancel.Token, progress));
            Assert.Equal(new[] { "A" }, log);
        }

        [Fact]
        public void CalibratorLimits_SortDiagnosticValuesIntoGoodWarnAndBad()
        {
            var exposure = M4Calibrator.ExposureTimeValueLimits;
            // For exposure time, 4.0 is good, 1.1 and 12.0 warn, and 0.5 and 16.0 are bad. Neither
            // 1.1 nor 16.0 may also count as good.
            Assert.True(exposure.IsGood(4.0));
            Assert.True(exposure.IsWarn(1.1) && exposure.IsWarn(12.0));
            Assert.True(exposure.IsBad(0.5) && exposure.IsBad(16.0));
            Assert.False(exposure.IsGood(1.1) || exposure.IsGood(16.0));

            // Its upper bad limit is its maximum, so no contrast is too high.
            var contrast = M4Calibrator.PatternContrastValueLimits;
            Assert.True(contrast.IsGood(40.0) && contrast.IsGood(100.0));
            Assert.True(contrast.IsWarn(30.0));
            Assert.True(contrast.IsBad(20.0));
        }

        [Fact]
        public void OldLaserCalibration_ContrastIsTheDeviationFromTheLocalMean()
        {
            // Columns alternate 10 and 0: each 5-wide mean is 6 or 4, so every pixel is 4 off it.
            var stripes = new byte[64 * 64];
            // Even indices get 10 and odd ones 0. Because the width 64 is even, every row starts
            // with 10, so the values alternate by column.
            for (int i = 0; i < stripes.Length; i++)
                stripes[i] = (byte)(i % 2 == 0 ? 10 : 0);
            // The last argument compares the result to 3 decimal places.
            Assert.Equal(4.0f, OldM4LaserCalibrator.CalculateContrastValue(stripes, 64, 64), 3);

            // A flat image does not differ from its local mean anywhere, so its contrast is 0.
            var flat = Enumerable.Repeat((byte)77, 64 * 64).ToArray();
            Assert.Equal(0.0f, OldM4LaserCalibrator.CalculateContrastValue(flat, 64, 64), 3);
        }
    }
}
