using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SetupAPI;

namespace RENRIVAN.Hardware.USB
{
    /// <summary>
    /// A raw HID interface: fixed-size reports sent and read as packets.
    /// </summary>
    public class USBRawHID
    {
        public class HIDDevice
        {
            public string DevicePath;
            public string Product;

            public override string ToString()
            {
                return Product + " " + DevicePath;
            }
        }

        private HidInterface mDevice;

        /// <summary>
        /// Report size of the open interface.
        /// </summary>
        public int PacketSize { get; private set; } = 64;

        /// <summary>
        /// Every HID interface of the connected USB devices.
        /// </summary>
        public static List<HIDDevice> EnumerateHIDDevices()
        {
            return EnumerateInterfaces().Select(i => new HIDDevice()
            {
                DevicePath = i.DevicePath,
                Product = i.Product
            }).ToList();
        }

        /// <summary>
        /// Opens the interface with the given path, if it has the given usage page and usage.
        /// </summary>
        public bool Open(string devicePath, ushort usagePage, ushort usage)
        {
            var device = EnumerateInterfaces().FirstOrDefault(i => i.DevicePath == devicePath && i.UsagePage == usagePage && i.Usage == usage);
            if (device == null)
                return false;

            mDevice = device;
            PacketSize = device.ReportLength;
            return true;
        }

        public void Close()
        {
            mDevice = null;
        }

        /// <summary>
        /// Sends one report. Returns the bytes sent, or -1 when the device is closed or gone.
        /// </summary>
        public int SendPacket(byte[] packet, int timeoutMs)
        {
            var device = mDevice;
            if (device == null || !UsbHost.IsConnected(device.Device))
                return -1;

            var report = new byte[PacketSize];
            int length = Math.Min(packet.Length, PacketSize);
            Array.Copy(packet, report, length);
            device.OutputReport(report);
            return length;
        }

        /// <summary>
        /// Reads one report, waiting up to timeoutMs for it. Returns the bytes read, 0 when none came,
        /// or -1 when the device is closed or gone.
        /// </summary>
        public int ReadPacket(byte[] packet, int timeoutMs)
        {
            var device = mDevice;
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                if (device == null || !UsbHost.IsConnected(device.Device))
                    return -1;

                var report = device.InputReport();
                if (report != null)
                {
                    int length = Math.Min(packet.Length, report.Length);
                    Array.Copy(report, packet, length);
                    return length;
                }
                if (DateTime.Now >= until)
                    return 0;
                Thread.Sleep(1);
            }
        }

        private static IEnumerable<HidInterface> EnumerateInterfaces()
        {
            var nodes = new List<UsbNode>();
            foreach (var rootHub in UsbHost.GetRootHubs())
                Collect(rootHub, nodes);
            return nodes.SelectMany(n => n.HidInterfaces).ToList();
        }

        private static void Collect(UsbNode node, List<UsbNode> nodes)
        {
            nodes.Add(node);
            for (int p = 1; p <= node.PortCount; p++)
            {
                var child = UsbHost.GetConnection(node, p);
                if (child != null)
                    Collect(child, nodes);
            }
        }
    }
}
