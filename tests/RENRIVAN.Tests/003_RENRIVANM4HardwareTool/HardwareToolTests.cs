using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Common.Log;
using RENRIVAN.HAL.M4;
using RENRIVAN.M4HardwareTool.Models;
using RENRIVAN.M4HardwareTool.UI;
using Xunit;

namespace RENRIVAN.Tests.M4HardwareTool
{
    /// <summary>
    /// The jobs of 003 that run without WPF: the calibration run's motor steps on the stage
    /// stand-in, the search for the M4 and the log window's view model. The rest of the runs, the
    /// old-generation view models (VMInstrumentHelper, VMDiag, VMStorageHandler) and the camera
    /// hold WPF types (images, brushes, message boxes), which Mono lacks, so the drift run, the
    /// EEPROM pages and the jog are not run here.
    /// </summary>
    public class HardwareToolTests
    {
        private static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            for (int waited = 0; !condition() && waited < timeoutMs; waited += 20)
                await Task.Delay(20);
            return condition();
        }

        [Fact]
        public async Task CalibrationRun_MovesAMotorToItsTargetAndStopsWaitingWhenCancelled()
        {
            // A millimetre is 1000 steps, so homing and the moves stay short.
            var settings = new M4Settings();
            settings.Stage.X = new M4Settings.StageSettings.AxisSetting { MinStep = 0, MaxStep = 100000, StepsPerMm = 1000, RunCurrent = 14, BaseSpeed = 600000 };
            settings.Stage.Y = new M4Settings.StageSettings.AxisSetting { MinStep = 0, MaxStep = 60000, StepsPerMm = 1000, RunCurrent = 16, BaseSpeed = 600000 };
            settings.Stage.Z = new M4Settings.StageSettings.AxisSetting { MinStep = 0, MaxStep = 10000, StepsPerMm = 1000, Reversed = true, HoldCurrent = 2, RunCurrent = 18, BaseSpeed = 600000 };
            var board = new FT2232Board("PHSTG003", "M4 Motorized Table");
            board.Plug();
            var info = new M4.M4DeviceInfo() { StageDevicePath = @"\\?\USB#VID_0403&PID_6010#phstg003#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", Settings = settings };
            var stage = new M4Stage(new M4(info), info);
            try
            {
                Assert.True(stage.Open(CancellationToken.None));
                await stage.InitializeAsync(CancellationToken.None);
                var table = stage.GetStageHardware();
                var run = new CalibrationRun();

                await run.GoToMotorStepAsync(table.XMotor, 4321);
                await run.GoToMotorStepAsync(table.ZMotor, 2500);
                Assert.Equal(new[] { 4321, 2500 }, new[] { table.XMotor.Position, table.ZMotor.Position });

                // Cancelling ends the wait, as the cancel buttons of the runs do; the move itself
                // was already commanded.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.GoToMotorStepAsync(table.YMotor, 3000, new CancellationToken(true)));
            }
            finally
            {
                // The moves complete on the driver's poll thread, which closing the table stops,
                // so the close runs off it.
                await Task.Run(() => stage.Close());
                board.Unplug();
            }
        }

        [Fact]
        public async Task InstrumentFinder_EndsWithoutAnInstrumentWhenCancelledBeforeOneIsFound()
        {
            var finder = new VMInstrumentFinder();
            using (var cancel = new CancellationTokenSource(500))
            {
                await finder.RunAsync(cancel.Token);
            }

            Assert.Null(finder.Instrument);
            Assert.False(finder.HasError);
        }

        [Fact]
        public async Task LogViewer_FollowsTheApplicationLog()
        {
            var dir = Path.Combine(Path.GetTempPath(), "m4tool-" + Guid.NewGuid().ToString("N"));
            var logs = new LogCentral(Path.Combine(dir, "Logs"), Path.Combine(dir, "Diagnostics"), "M4HardwareTool");
            var log = logs.OpenApplicationLog(false, false);
            log.WriteLine("M4: Camera: UI-1242LE-M (serial 4103)");
            var viewer = new VMLogViewer(new FileLogReader(log.FilePath));
            try
            {
                Assert.True(await WaitUntil(() => viewer.LogEntries.Count == 1));
                log.WriteLine("VMDiag: Instrument (4103) ready.");
                Assert.True(await WaitUntil(() => viewer.LogEntries.Count == 2));
                // Each line keeps the time stamp the application log puts before it.
                Assert.EndsWith(" VMDiag: Instrument (4103) ready.", viewer.LogEntries.Last());
            }
            finally
            {
                viewer.Dispose();
                logs.CloseAllLogs();
                Directory.Delete(dir, true);
            }
        }
    }
}
