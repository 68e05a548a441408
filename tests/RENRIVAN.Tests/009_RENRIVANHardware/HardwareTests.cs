using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using FTD2XX;
using RENRIVAN.Hardware.FTDI;
using RENRIVAN.Hardware.M4;
using RENRIVAN.Hardware.Trinamic5031;
using RENRIVAN.Hardware.USB;
using RENRIVAN.Hardware.Utils;
using SetupAPI;
using Xunit;

namespace RENRIVAN.Tests.Hardware
{
    /// <summary>
    /// The jobs of 009 on the device stand-ins: the stage board's device list, EEPROM and motors
    /// (TMC5031 over FT2232 SPI), the USB tree, the raw HID and the image checksum.
    /// </summary>
    public class HardwareTests
    {
        /// <summary>
        /// Plugs a stage board with the given serial and the motorised table description, which the
        /// EEPROM test expects back as the device description.
        /// </summary>
        private static FT2232Board PlugBoard(string serial)
        {
            var board = new FT2232Board(serial, "M4 Motorized Table");
            board.Plug();
            return board;
        }

        /// <summary>
        /// Looks up the plugged board by serial; Single throws if it is absent or listed twice. It
        /// then points the R0 board config at that board's two channel serials.
        /// </summary>
        private static M4MotorizedTable OpenTable(string serial)
        {
            var device = FTDIUtils.GetAllFT2232Devices().Single(d => d.Serial == serial);
            var config = M4MotorizedTableConfigs.BoardConfigR0;
            config.ConfigName = device.Serial;
            config.FTDIChannel1Serial = device.SerialA;
            config.FTDIChannel2Serial = device.SerialB;
            return new M4MotorizedTable(config);
        }

        /// <summary>
        /// Turns the next firing of a motor event into a task. The caller's lambda subscribes the
        /// handler, and TrySetResult lets only the first firing count. Asynchronous continuations
        /// keep the awaiting test off the thread that raised the event.
        /// </summary>
        private static Task<Trinamic5031MotorDriver> Next(Action<Action<Trinamic5031MotorDriver>> subscribe)
        {
            var tcs = new TaskCompletionSource<Trinamic5031MotorDriver>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe(m => tcs.TrySetResult(m));
            return tcs.Task;
        }

        [Fact]
        public void CRC32_MatchesTheStandardCheckValue()
        {
            var bytes = Encoding.ASCII.GetBytes("123456789");
            // The buffer is pinned so its address stays fixed while the helpers read it through a
            // pointer.
            var p = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                // 0xCBF43926 is the standard CRC-32 check value for the ASCII digits 1 to 9; their
                // byte sum is 49 + 50 + … + 57 = 477.
                Assert.Equal(0xCBF43926u, HWUtils.CRC32(p.AddrOfPinnedObject(), bytes.Length));
                Assert.Equal((ulong)bytes.Sum(b => b), HWUtils.SumImage(p.AddrOfPinnedObject(), bytes.Length));
            }
            finally
            {
                p.Free();
            }
        }

        [Fact]
        public async Task Table_HomesThenMovesToATargetAndReadsItBack()
        {
            var board = PlugBoard("PHTAB001");
            var table = OpenTable("PHTAB001");
            try
            {
                Assert.True(table.Open());
                Assert.NotNull(table.ZMotor);

                // Subscribing before DoHoming means a homing that finishes at once is not missed.
                var homed = Next(h => table.XMotor.HomingCompletedEvent += h);
                table.XMotor.DoHoming();
                await Task.WhenAny(homed, Task.Delay(10000));
                Assert.True(table.XMotor.HasHomed);
                Assert.Equal(0, table.XMotor.Position);

                var reached = Next(h => table.XMotor.TargetPosReachedEvent += h);
                // Moves to 25000 steps at speed 400000; the motor must end exactly there and be
                // back in Idle.
                table.XMotor.SetTargetPosAndSpeed(25000, 400000);
                await Task.WhenAny(reached, Task.Delay(10000));
                Assert.True(reached.IsCompleted);
                Assert.Equal(25000, table.XMotor.Position);
                Assert.Equal(Trinamic5031MotorDriver.DriverState.Idle, table.XMotor.State);
            }
            finally
            {
                table.Close();
                board.Unplug();
            }
        }

        [Fact]
        public async Task Table_HomingPutsZeroOnTheSwitch()
        {
            var board = PlugBoard("PHTAB004");
            var table = OpenTable("PHTAB004");
            try
            {
                Assert.True(table.Open());
                var homed = Next(h => table.XMotor.HomingCompletedEvent += h);
                table.XMotor.DoHoming();
                await Task.WhenAny(homed, Task.Delay(10000));
                Assert.True(table.XMotor.HasHomed);

                // A few steps out from zero the motor has left the home switch.
                var reached = Next(h => table.XMotor.TargetPosReachedEvent += h);
                // Sixty steps at the slower speed 50000; the position must read exactly 60.
                table.XMotor.SetTargetPosAndSpeed(60, 50000);
                await Task.WhenAny(reached, Task.Delay(10000));
                Assert.True(reached.IsCompleted);
                Assert.Equal(60, table.XMotor.Position);
                Assert.False(table.XMotor.HomingSwitchActive);
            }
            finally
            {
                table.Close();
                board.Unplug();
            }
        }

        [Fact]
        public void Table_TargetBeforeHomingIsIgnored_AndStopAllHoldsAFreerun()
        {
            var board = PlugBoard("PHTAB002");
            var table = OpenTable("PHTAB002");
            try
            {
                Assert.True(table.Open());
                // The Y axis has not homed, so this target is ignored and the driver stays Idle. A
                // free run, though, starts at once and shows as RAMP until StopAllMotors puts it
                // in STOP.
                table.YMotor.SetTargetPos(5000);
                Assert.Equal(Trinamic5031MotorDriver.DriverState.Idle, table.YMotor.State);

                table.YMotor.SetFreerun(true);
                Assert.Equal(Trinamic5031MotorDriver.DriverState.RAMP, table.YMotor.State);
                table.StopAllMotors();
                Assert.Equal(Trinamic5031MotorDriver.DriverState.STOP, table.YMotor.State);
            }
            finally
            {
                table.Close();
                board.Unplug();
            }
        }

        [Fact]
        public void Table_LostBoardIsReportedAsDisconnectedWithItsFtdiStatus()
        {
            var board = PlugBoard("PHTAB003");
            var table = OpenTable("PHTAB003");
            try
            {
                Assert.True(table.Open());
                // With the board present, the SPI read status is 0.
                Assert.Equal(0u, table.GetFtdiReadWriteStatus().ftdi_Read_SpiRead_Status);

                board.Unplug();
                // With the board gone, Stop forces an SPI write that fails, so the write status
                // turns non-zero.
                table.XMotor.Stop();

                Assert.NotEqual(0u, table.GetFtdiReadWriteStatus().ftdi_Write_SpiWrite_Status);
                // OpenTable would throw here because Single finds no listed board, so OpenTable2
                // builds the config without enumerating.
                Assert.False(OpenTable2("PHTAB003").Open());
            }
            finally
            {
                table.Close();
            }

            // The board is gone, so its channels can no longer be opened.
            M4MotorizedTable OpenTable2(string serial)
            {
                // Forms the channel serials as the board serial plus A and B instead of reading
                // them from the device list.
                var config = M4MotorizedTableConfigs.BoardConfigR0;
                config.FTDIChannel1Serial = serial + "A";
                config.FTDIChannel2Serial = serial + "B";
                return new M4MotorizedTable(config);
            }
        }

        [Fact]
        public unsafe void Eeprom_ProgramsStringsKeepsTheSerialAndRoundTripsTheUserArea()
        {
            var board = PlugBoard("PHEEP001");
            try
            {
                var device = FTDIUtils.GetAllFT2232Devices().Single(d => d.Serial == "PHEEP001");
                Assert.Equal("M4 Motorized Table", device.Description);
                // Channel B's device index directly follows channel A's.
                Assert.Equal(device.ChannelADevice + 1, device.ChannelBDevice);

                // Programming with auto serial rewrites the strings but keeps the board's serial.
                // Index 0 reads back the first string passed, and index 2 reads back PHEEP001.
                FTDIUtils.EEPROMProgramFT2232AutoSerial(device.ChannelADevice, "RENRIVAN", "PH", "M4 Motorized Table");
                Assert.Equal("RENRIVAN", FTDIUtils.EEPROMReadValues(device.ChannelADevice, 0));
                Assert.Equal("PHEEP001", FTDIUtils.EEPROMReadValues(device.ChannelADevice, 2));

                byte* written = stackalloc byte[FTDIUtils.UserAreaSize];
                byte* read = stackalloc byte[FTDIUtils.UserAreaSize];
                // Each byte gets i + 1, so the pattern differs from a blank area. Writing through
                // channel A and reading through channel B shows both channels reach the same
                // EEPROM.
                for (int i = 0; i < FTDIUtils.UserAreaSize; i++)
                    written[i] = (byte)(i + 1);
                FTDIUtils.EEPROMWriteUserAreaFT2232(device.ChannelADevice, written);
                FTDIUtils.EEPROMReadUserAreaFT2232(device.ChannelBDevice, read);
                for (int i = 0; i < FTDIUtils.UserAreaSize; i++)
                    Assert.Equal(written[i], read[i]);
            }
            finally
            {
                board.Unplug();
            }
        }

        [Fact]
        public void EnumUSB_BuildsTheHubTree()
        {
            // A four-port hub goes on root hub port 7 and the stage on the hub's port 3, giving
            // the tree root hub, then hub, then stage.
            var hub = new UsbNode() { DevicePath = @"\\?\USB#VID_05E3&PID_0608#HUBT01#{f18a0e88-c30c-11d0-8815-00a0c906bed8}", DeviceDescription = "Generic USB Hub", ProductString = "USB2.0 Hub", PortCount = 4 };
            var stage = new UsbNode() { DevicePath = @"\\?\USB#VID_0403&PID_6010#PHUSB001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", DeviceDescription = "USB Composite Device", ProductString = "M4 Motorized Table" };
            UsbHost.Plug(UsbHost.RootHub, 7, hub);
            UsbHost.Plug(hub, 3, stage);
            try
            {
                var devices = EnumUSB.EnumerateUSBDevices();
                var h = devices.Single(d => d.DevicePath == hub.DevicePath);
                var s = h.Devices.Single();
                Assert.True(h.IsHub);
                Assert.Equal(4, h.HubNoOfPorts);
                Assert.Same(h, s.Hub);
                Assert.Equal(3, s.InHubPortNo);
                Assert.Equal("M4 Motorized Table", s.ProductName);
                // The root hub is the parentless hub that lists the plugged hub among its devices;
                // its own Hub is null.
                Assert.Null(devices.Single(d => d.IsHub && d.Hub == null && d.Devices.Contains(h)).Hub);
            }
            finally
            {
                // Unplugging the hub also removes the stage below it, which the enumeration after
                // the block checks.
                UsbHost.Unplug(hub);
            }
            Assert.DoesNotContain(EnumUSB.EnumerateUSBDevices(), d => d.DevicePath == stage.DevicePath);
        }

        [Fact]
        public void RawHID_OpensOnlyTheRawInterfaceAndExchangesPackets()
        {
            var laser = new LaserBoard("LHID01");
            UsbHost.Plug(UsbHost.RootHub, 5, laser.Node);
            var hid = new USBRawHID();
            try
            {
                var paths = USBRawHID.EnumerateHIDDevices().Where(d => d.DevicePath.Contains("LHID01")).Select(d => d.DevicePath).ToList();
                // The laser board shows two HID interfaces, and with these open arguments only one
                // of them opens.
                Assert.Equal(2, paths.Count);
                Assert.Equal(1, paths.Count(p => new USBRawHID().Open(p, 0xFFAC, 512)));

                // The interface that opens is the one whose path contains MI_00.
                Assert.True(hid.Open(paths.First(p => p.Contains("MI_00")), 0xFFAC, 512));
                var packet = new byte[hid.PacketSize];
                // The query "$e?\r" is answered with "$e15\r", the same firmware revision 15 the
                // HAL laser test expects; both calls move 64 bytes.
                Encoding.ASCII.GetBytes("$e?\r", 0, 4, packet, 0);
                Assert.Equal(64, hid.SendPacket(packet, 100));
                Assert.Equal(64, hid.ReadPacket(packet, 100));
                Assert.StartsWith("$e15\r", Encoding.ASCII.GetString(packet));
                // With nothing waiting, a zero-timeout read returns 0; after unplugging, it
                // returns -1.
                Assert.Equal(0, hid.ReadPacket(packet, 0));

                UsbHost.Unplug(laser.Node);
                Assert.Equal(-1, hid.ReadPacket(packet, 0));
            }
            finally
            {
                UsbHost.Unplug(laser.Node);
            }
        }
    }
}
