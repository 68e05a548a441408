using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.HAL.M4Laser;
using SetupAPI;
using Xunit;

namespace RENRIVAN.Tests.HAL
{
    /// <summary>
    /// The jobs of 008 on the device stand-ins: the stage homing, moving and its EEPROM, the laser's
    /// values and the settings files. The cameras go through WPF image types, which Mono lacks, and
    /// the M4 lookup reads its settings from a drive letter, which Linux lacks, so they are not run
    /// here.
    /// </summary>
    public class HALTests
    {
        /// <summary>
        /// Every axis has 1000 steps per millimetre, so X spans 100 mm, Y 60 mm and Z 10 mm, and Z
        /// is marked reversed.
        /// </summary>
        private static M4Settings SmallStageSettings()
        {
            // A millimetre is 1000 steps, so the travel tests stay short.
            var settings = new M4Settings();
            settings.Stage.X = new M4Settings.StageSettings.AxisSetting { MinStep = 0, MaxStep = 100000, StepsPerMm = 1000, RunCurrent = 14, BaseSpeed = 600000 };
            settings.Stage.Y = new M4Settings.StageSettings.AxisSetting { MinStep = 0, MaxStep = 60000, StepsPerMm = 1000, RunCurrent = 16, BaseSpeed = 600000 };
            settings.Stage.Z = new M4Settings.StageSettings.AxisSetting { MinStep = 0, MaxStep = 10000, StepsPerMm = 1000, Reversed = true, HoldCurrent = 2, RunCurrent = 18, BaseSpeed = 600000 };
            return settings;
        }

        [Fact]
        public async Task Stage_InitializesMovesToAPositionAndKeepsItsEeprom()
        {
            // The board's serial is in upper case while the device path below carries it in lower
            // case; the test expects the stage to find the board anyway.
            var board = new FT2232Board("PHSTG001", "M4 Motorized Table");
            board.Plug();
            var info = new M4.M4DeviceInfo() { StageDevicePath = @"\\?\USB#VID_0403&PID_6010#phstg001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", Settings = SmallStageSettings() };
            var stage = new M4Stage(new M4(info), info);
            try
            {
                Assert.True(stage.Open(CancellationToken.None));
                // The stage's own serial number reads as "1", apart from the board serial that
                // ReadEEPROMValue returns later.
                Assert.Equal("1", stage.SerialNumber);
                await stage.InitializeAsync(CancellationToken.None);
                Assert.True(stage.IsInitialized);

                await stage.GotoAsync(new StagePosition(12.5, 7.25, 4), CancellationToken.None);
                Assert.Equal("12.5,7.25,4", stage.CurrentPosition.ToString());
                var table = stage.GetStageHardware();
                // X and Y convert directly: 12.5 × 1000 = 12500 and 7.25 × 1000 = 7250. Reversed Z
                // counts down from its maximum: 10000 − 4 × 1000 = 6000.
                Assert.Equal(new[] { 12500, 7250, 6000 }, new[] { table.XMotor.Position, table.YMotor.Position, table.ZMotor.Position });
                Assert.Equal(0u, stage.GetFTDIComunicationStatus());

                // The move completes on the driver's poll thread; the EEPROM work, which closes and
                // reopens the table, runs off it as it would from the tool's UI thread.
                await Task.Run(() =>
                {
                    // Three bytes written at offset 2 read back as 0, 0, 7, 8, 9, 0. The bytes on
                    // either side stay zero, so the offset is honoured and nothing spills past the
                    // data.
                    stage.WriteEEPROMUserArea(new byte[] { 7, 8, 9 }, 2);
                    Assert.Equal(new byte[] { 0, 0, 7, 8, 9, 0 }, stage.ReadEEPROMUserArea().Take(6).ToArray());
                    Assert.Equal("PHSTG001", stage.ReadEEPROMValue(M4Stage.EEPROMValue.StageSerialNumber));
                });
            }
            finally
            {
                stage.Close();
                board.Unplug();
            }
        }

        [Fact]
        public void Stage_FailsToOpenWithoutItsBoard()
        {
            // No board with serial PHSTG404 is plugged, so Open is expected to return false rather
            // than throw.
            var info = new M4.M4DeviceInfo() { StageDevicePath = @"\\?\USB#VID_0403&PID_6010#PHSTG404#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", Settings = SmallStageSettings() };
            var stage = new M4Stage(new M4(info), info);
            Assert.False(stage.Open(CancellationToken.None));
        }

        [Fact]
        public async Task Stage_ClosedAfterAFailedOpen_OpensAndInitializesOnceItsBoardIsThere()
        {
            var info = new M4.M4DeviceInfo() { StageDevicePath = @"\\?\USB#VID_0403&PID_6010#phstg002#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", Settings = SmallStageSettings() };
            var stage = new M4Stage(new M4(info), info);
            // Open fails first and Close is still called; the same object must then open and
            // initialize normally once the board appears.
            Assert.False(stage.Open(CancellationToken.None));
            stage.Close();

            var board = new FT2232Board("PHSTG002", "M4 Motorized Table");
            board.Plug();
            try
            {
                Assert.True(stage.Open(CancellationToken.None));
                await stage.InitializeAsync(CancellationToken.None);
                Assert.True(stage.IsInitialized);
                // The travel tests of the initialization leave the stage at its target.
                Assert.True(stage.InPosition);
            }
            finally
            {
                stage.Close();
                board.Unplug();
            }
        }

        [Fact]
        public async Task Laser_OpensReadsItsValuesAndSetsTheCurrent()
        {
            // The laser board goes straight onto root hub port 4; the scan below filters on its
            // serial.
            var board = new LaserBoard("LAS042");
            UsbHost.Plug(UsbHost.RootHub, 4, board.Node);
            M4Laser laser = null;
            try
            {
                // Each scanned path for the board is tried; a path that fails to open is skipped,
                // and the last one that opens becomes the laser.
                foreach (var path in M4Laser.ScanForDevicePaths().Where(p => p.Contains("LAS042")))
                {
                    var candidate = new M4Laser(path);
                    if (candidate.Open(CancellationToken.None, new SynchronizationContext()))
                        laser = candidate;
                }
                Assert.NotNull(laser);
                Assert.Equal(15, laser.FirmwareRevision);

                // The maximum current arrives after Open, so the test polls up to 40 × 100 ms = 4
                // s for it to turn non-zero.
                for (int i = 0; i < 40 && laser.LaserMaxCurrentMa == 0; i++)
                    await Task.Delay(100);
                Assert.Equal(57f, laser.LaserMaxCurrentMa);
                Assert.Equal("42", laser.SerialNumber);

                // The token cancels after 5 s, so a set that gets no answer fails instead of
                // hanging; the read-back allows two decimal places.
                laser.SetLaserCurrentMa(20.5f, new CancellationTokenSource(5000).Token);
                Assert.Equal(20.5f, laser.LaserCurrentMa, 2);

                UsbHost.Unplug(board.Node);
                // Once unplugged, raw sends throw InvalidOperationException and the laser reports
                // itself disconnected.
                Assert.Throws<InvalidOperationException>(() => laser.SendLineRaw("$e?"));
                Assert.False(laser.IsConnected);
            }
            finally
            {
                laser?.Close();
                UsbHost.Unplug(board.Node);
            }
        }

        [Fact]
        public void SettingsFiles_SaveAndLoadRoundTrip_AndTheLegacyFileGivesThePlateCentre()
        {
            // A fresh folder name per run keeps files from an earlier run out of the load.
            var dir = Path.Combine(Path.GetTempPath(), "m4settings-" + Guid.NewGuid().ToString("N"));
            try
            {
                var saved = SmallStageSettings();
                saved.Camera.Name = "M4 NG";
                saved.StageToBody.PlateCenterXStep = 51000;
                saved.StageToBody.PlateCenterYStep = 29000;
                saved.Fluorescence.ScaleX = 1.25f;
                // The second folder receives a backup under the tag "1234", found below as
                // backup/1234 plus the stage file name.
                new M4SettingsFiles(dir, Path.Combine(dir, "backup")).SaveFromSettings(saved, "1234");

                var loaded = new M4Settings();
                new M4SettingsFiles(dir).LoadToSettings(loaded);
                Assert.Equal("M4 NG", loaded.Camera.Name);
                Assert.Equal(saved.Stage.Z, loaded.Stage.Z);
                Assert.Equal(51000, loaded.StageToBody.PlateCenterXStep);
                Assert.Equal(1.25f, loaded.Fluorescence.ScaleX);
                // A fluorescence offset saved as not calibrated (NaN) loads as 0.
                Assert.Equal(0.0, loaded.Fluorescence.ZAxisOffsetMm);
                Assert.True(File.Exists(Path.Combine(dir, "backup", "1234", M4SettingsFiles.StageFileName)));

                // Only the legacy stage file left: the plate centre comes back from it.
                Directory.Delete(Path.Combine(dir, "NG"), true);
                var legacy = new M4Settings();
                new M4SettingsFiles(dir).LoadToSettings(legacy);
                // MaxStep 100000 comes from SmallStageSettings, so the legacy file still holds the
                // saved axis limits.
                Assert.Equal(100000, legacy.Stage.X.MaxStep);
                Assert.Equal(51000, legacy.StageToBody.PlateCenterXStep);
                Assert.Equal(29000, legacy.StageToBody.PlateCenterYStep);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
