/*
 * Drives the stage-control program's model, view models and automations against FT2232Board
 * instances that the tests plug in. Each hardware test plugs a board with its own serial, opens it
 * as an M4MotorizedTable through ModelMain, and in a finally block closes the table and then
 * unplugs the board. ModelMain.Instance and VMMain.Instance are shared by every test, so the
 * boards get distinct serials and each lookup by serial finds only its own board. OpenStage and
 * Finished are the shared helpers: the first finds and opens a board by serial, and the second
 * turns an automation's Finished event into a task that a test can await with a timeout.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX;
using MotorizedStageControlApp;
using RENRIVAN.Hardware.M4;
using RENRIVAN.Hardware.Trinamic5031;
using Xunit;

namespace RENRIVAN.Tests.StageControl
{
    /// <summary>
    /// The jobs of 004 on the stage board stand-in, through ModelMain, VMMotor and the automations
    /// as the program calls them.
    /// </summary>
    public class StageControlTests
    {
        /// <summary>
        /// Single throws unless exactly one connected device carries the serial, so a board that is
        /// not plugged in, or two boards with the same serial, fail here instead of at the table's
        /// first use.
        /// </summary>
        private static async Task<M4MotorizedTable> OpenStage(string serial)
        {
            var devices = await ModelMain.Instance.GetConnectedDevicesAsync();
            var table = await ModelMain.Instance.OpenTableAsync(devices.Single(d => d.Serial == serial), ModelMain.Instance.GetDefaultBoardConfig());
            Assert.NotNull(table);
            return table;
        }

        private static Task Finished(Automation automation)
        {
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline on
            // whatever thread raises Finished.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Callers subscribe before calling Start, so a Finished raised at once is not missed,
            // and TrySetResult ignores any later Finished. The handler is never removed, so each
            // call adds one more.
            automation.Finished += () => tcs.TrySetResult(true);
            return tcs.Task;
        }

        [Fact]
        public async Task OpenDevice_ListsTheBoardPresentAtStart_AndOpensItAsTheSelectedStage()
        {
            var open = new VMOpenDevice();
            open.Refresh();
            // Refresh fills Devices in the background, so this polls every 50 ms for up to 100
            // rounds (about 5 s) and stops once the view model is not busy and lists at least one
            // device.
            for (int i = 0; i < 100 && (open.IsBusy || open.Devices.Count == 0); i++)
                await Task.Delay(50);

            // Single also asserts that only the default board is connected at this point.
            open.SelectedDevice = open.Devices.Single();
            Assert.Equal(FT2232Board.Default.Eeprom.SerialNumber, open.SelectedDevice.Serial);
            Assert.True(await VMMain.Instance.OpenStageAsync(open.SelectedDevice, ModelMain.Instance.GetLastUsedBoardConfig()));
            var stage = VMMain.Instance.SelectedStage;
            try
            {
                Assert.Equal(open.SelectedDevice.Serial, stage.Name);
                Assert.NotNull(stage.ZMotor);
            }
            finally
            {
                // Closing in finally keeps the shared VMMain from holding this stage after the
                // test.
                VMMain.Instance.CloseStage(stage);
            }
        }

        [Fact]
        public async Task ProgramEEPROM_WritesAPHSerialWithTheNumber_AndTheUserAreaTestPattern()
        {
            // The starting serial does not follow the PH pattern, so the lookup after programming
            // can only match the newly written serial.
            var board = new FT2232Board("FT1EEP", "Dual RS232-HS");
            board.Plug();
            try
            {
                var device = (await ModelMain.Instance.GetConnectedDevicesAsync()).Single(d => d.Serial == "FT1EEP");
                await ModelMain.Instance.ProgramDeviceEEPROMAsync(device, "M4 Motorized Table", 42);

                // Programming rewrites the board's EEPROM, so the device is looked up again by the
                // serial now stored there rather than by FT1EEP.
                var programmed = (await ModelMain.Instance.GetConnectedDevicesAsync()).Single(d => d.Serial == board.Eeprom.SerialNumber);
                // For number 42 the serial is PH, then three capital letters, then the number
                // padded to three digits, 042. GetSerialNumber reads 42 back out of that serial.
                Assert.Matches(new Regex("^PH[A-Z]{3}042$"), programmed.Serial);
                Assert.Equal(42, ModelMain.Instance.GetSerialNumber(programmed));
                // The first 28 bytes of the user area must hold 0, 1, …, 27 in order.
                Assert.Equal(Enumerable.Range(0, 28).Select(i => (byte)i), board.Eeprom.UserArea.Take(28));
            }
            finally
            {
                board.Unplug();
            }
        }

        [Fact]
        public async Task ConfigFile_SavedSettingsLoadBack_AndAFileMissingASettingLoadsAsNull()
        {
            // The values cover several axes and kinds of setting, and SameAs compares the loaded
            // copy against them.
            var settings = new ModelMain.ConfigSettings()
            {
                MotorizedXY = true, SpeedX = 600000, CurrentY = 16, MinPosX = 100, MaxPosX = 9350000,
                StepsPerMmY = 200, MaxPosFocus = 500000, SafePosFocus = 1234, LengthMmFocus = 9
            };
            // GetTempFileName creates an empty file, which the save overwrites. The finally block
            // deletes it.
            string path = Path.GetTempFileName();
            try
            {
                Assert.True(ModelMain.Instance.SaveConfigSettings(settings, path));
                var loaded = await ModelMain.Instance.LoadConfigSettingAsync(path);
                Assert.True(loaded.SameAs(settings));

                // This file carries only the two Motorized flags and no other setting, and loading
                // it must give null rather than partly filled settings.
                File.WriteAllText(path, "<StageSetting MotorizedXY=\"True\" MotorizedZ=\"False\" />");
                Assert.Null(await ModelMain.Instance.LoadConfigSettingAsync(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task Jog_FreerunMoveAwayIsStoppedByTheSafeMoveWatchdog()
        {
            var board = new FT2232Board("PHJOG001", "M4 Motorized Table");
            board.Plug();
            var table = await OpenStage("PHJOG001");
            try
            {
                // MoveAway(false) starts a free-running move with no jog call after it, so only
                // the watchdog can end it.
                var motor = new VMMotor(table.XMotor, table.XMotor.Name, null);
                motor.MoveAway(false);
                Assert.Equal(Trinamic5031MotorDriver.DriverState.RAMP, table.XMotor.State);

                // The watchdog stops the move one second after the last jog call.
                await Task.Delay(1600);
                // The 1600 ms delay leaves 600 ms beyond the one-second watchdog for the stop to
                // reach the driver. A position above 0 shows the motor really moved before it
                // stopped.
                Assert.Equal(Trinamic5031MotorDriver.DriverState.STOP, table.XMotor.State);
                Assert.True(table.XMotor.Position > 0);
            }
            finally
            {
                table.Close();
                board.Unplug();
            }
        }

        [Fact]
        public async Task TransportPosition_HomesAllAxesThenMovesXAndZToTheirTargets()
        {
            var board = new FT2232Board("PHAUT001", "M4 Motorized Table");
            board.Plug();
            var table = await OpenStage("PHAUT001");
            try
            {
                // Equal minimum and maximum speeds at a high value keep the homing and the moves
                // short enough for the 30-second limit.
                var automation = new SimpleTableTransportPosition() { Table = table, SpeedMin = 8000000, SpeedMax = 8000000 };
                var finished = Finished(automation);
                automation.Start();
                // WhenAny never throws for the timeout branch, so a hang shows up only as finished
                // not being completed.
                await Task.WhenAny(finished, Task.Delay(30000));

                Assert.True(finished.IsCompleted);
                Assert.True(table.XMotor.HasHomed && table.YMotor.HasHomed && table.ZMotor.HasHomed);
                // X must end at 4675000 steps and Z at 900000 steps. Y is only checked for having
                // homed.
                Assert.Equal(4675000, table.XMotor.Position);
                Assert.Equal(900000, table.ZMotor.Position);
            }
            finally
            {
                table.Close();
                board.Unplug();
            }
        }

        [Fact]
        public async Task BurnIn_EndsAtItsMaximumDuration_AndAnAbortEndsItAtOnceWithTheMotorsStopped()
        {
            var board = new FT2232Board("PHAUT002", "M4 Motorized Table");
            board.Plug();
            var table = await OpenStage("PHAUT002");
            try
            {
                // With a two-second maximum duration, the run must finish within the 15-second
                // wait.
                var burnIn = new SimpleTableBurnInXAutomation()
                {
                    Table = table, MinX = 0, MaxX = 2000000, SpeedMin = 8000000, SpeedMax = 8000000, MaximumDurationSeconds = 2
                };
                var finished = Finished(burnIn);
                burnIn.Start();
                await Task.WhenAny(finished, Task.Delay(15000));
                Assert.True(finished.IsCompleted);

                // With a maximum of 0, the run is still going after 1.5 s, so only Stop ends it.
                burnIn.MaximumDurationSeconds = 0;
                finished = Finished(burnIn);
                burnIn.Start();
                await Task.Delay(1500);
                Assert.False(finished.IsCompleted);
                burnIn.Stop();

                // There is no wait after Stop: Finished must already have fired, IsStarted must be
                // false and X must be in STOP by the time Stop returns.
                Assert.True(finished.IsCompleted);
                Assert.False(burnIn.IsStarted);
                Assert.Equal(Trinamic5031MotorDriver.DriverState.STOP, table.XMotor.State);
            }
            finally
            {
                table.Close();
                board.Unplug();
            }
        }

        [Fact]
        public async Task BurnIn_WhoseLapsFindTheAxisAlreadyThere_StillEndsAtItsMaximumDuration()
        {
            var board = new FT2232Board("PHAUT003", "M4 Motorized Table");
            board.Plug();
            var table = await OpenStage("PHAUT003");
            try
            {
                // After the first lap X stands at both limits, so no step waits and there is no delay.
                var burnIn = new SimpleTableBurnInXAutomation()
                {
                    Table = table, MinX = 1000, MaxX = 1000, SpeedMin = 8000000, SpeedMax = 8000000, MaximumDurationSeconds = 2
                };
                // With MinX and MaxX both at 1000, laps after the first command no motion. The run
                // must still end at its two-second maximum, with X left at 1000.
                var finished = Finished(burnIn);
                burnIn.Start();
                await Task.WhenAny(finished, Task.Delay(15000));

                Assert.True(finished.IsCompleted);
                Assert.False(burnIn.IsStarted);
                Assert.Equal(1000, table.XMotor.Position);
            }
            finally
            {
                table.Close();
                board.Unplug();
            }
        }
    }
}
