using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using MireLin;
using RENRIVAN.Capture.Instrument.Laser;
using RENRIVAN.Hardware.USB;
using SetupAPI;
using Xunit;

namespace RENRIVAN.Tests.LaserCalibration
{
    /// <summary>
    /// The jobs of 018 that run without WPF: the contrast of a camera frame, as the scan and the live
    /// feed work it out, and the laser link (RawHid) on the laser board stand-in. The link's timer
    /// ticks are run by hand; received answers go to the WPF dispatcher, so only connecting, sending
    /// and losing the board run here.
    /// </summary>
    public class LaserCalibrationTests
    {
        private static void Tick(RawHid hid, string handler)
        {
            typeof(RawHid).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hid, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void Contrast_IsTheDeviationFromThe5x5Mean_ZeroForAFlatFrame()
        {
            var flat = Enumerable.Repeat((byte)90, 64 * 64).ToArray();
            Assert.Equal(0f, OldM4LaserCalibrator.CalculateContrastValue(flat, 64, 64));

            // Columns alternate 0 and 100: every 5x5 mean is 40 or 60, 40 away from its pixel.
            var striped = Enumerable.Range(0, 64 * 64).Select(i => (byte)(i % 2 * 100)).ToArray();
            Assert.Equal(40f, OldM4LaserCalibrator.CalculateContrastValue(striped, 64, 64), 3);
        }

        [Fact]
        public void LaserLink_ReachesTheBoardPresentAtStart_LoadsWhatItSaved_AndGetsTheHourCountersAsAAndB()
        {
            var hid = new RawHid();
            hid.Initialize("RENRIVAN Laser");
            Tick(hid, "ConnectTimer_Tick");
            Assert.True(hid.isOpen);

            // The board's answers are taken here, before the link's next poll would read them.
            var answers = new USBRawHID();
            Assert.True(answers.Open(LaserBoard.Default.Node.HidInterfaces[0].DevicePath, 0xFFAC, 512));
            Func<string, string[]> send = line =>
            {
                hid.WriteLine(line + "\r");
                Tick(hid, "PollTimer_Tick");
                var packet = new byte[answers.PacketSize];
                var lines = new List<string>();
                while (answers.ReadPacket(packet, 0) > 0)
                    lines.Add(Encoding.ASCII.GetString(packet).TrimEnd('\0', '\n', '\r'));
                return lines.ToArray();
            };

            send("$t2750");
            var saved = send("$S").Single();
            Assert.StartsWith("$S2750:", saved);
            send("$t3000");
            Assert.Equal("$L" + saved.Substring(2), send("$L").Single());
            Assert.Equal("$t2750", send("$t?").Single());

            // RawHid passes only '$' frames; ModelMain reads A as the hours on and B as the hours lasing.
            Assert.Equal("$A0", send("!f?").Last());
            Assert.Equal("$B0", send("!g?").Last());
        }

        [Fact]
        public void LaserLink_OpensTheBoardListedTwice_SendsEachQueuedCommandOnce_AndNoticesItsLoss()
        {
            var laser = new LaserBoard("LCAL01");
            // Port 1 is listed first, so the link opens this board.
            UsbHost.Plug(UsbHost.RootHub, 1, laser.Node);
            try
            {
                var hid = new RawHid();
                bool disconnected = false;
                hid.DisconnectedEvent += () => disconnected = true;
                hid.Initialize("RENRIVAN Laser");
                Tick(hid, "ConnectTimer_Tick");
                Assert.True(hid.isOpen);

                // The board's answers are taken here, before the link's next poll would read them.
                var answers = new USBRawHID();
                Assert.True(answers.Open(USBRawHID.EnumerateHIDDevices().First(d => d.DevicePath.Contains("LCAL01")).DevicePath, 0xFFAC, 512));
                var packet = new byte[answers.PacketSize];

                hid.WriteLine("$t2750\r");
                hid.WriteLine("$t2750\r");
                Tick(hid, "PollTimer_Tick");
                Assert.True(answers.ReadPacket(packet, 0) > 0);
                Assert.Equal("$t2750\r\n", Encoding.ASCII.GetString(packet).TrimEnd('\0'));
                Tick(hid, "PollTimer_Tick");
                Assert.Equal(0, answers.ReadPacket(packet, 0));

                UsbHost.Unplug(laser.Node);
                Tick(hid, "PollTimer_Tick");
                Assert.True(disconnected);
                Assert.False(hid.isOpen);
            }
            finally
            {
                UsbHost.Unplug(laser.Node);
            }
        }
    }
}
