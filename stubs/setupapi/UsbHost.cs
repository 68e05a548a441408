// Stand-in for the Windows USB device tree as SetupAPI and the USB hub driver report it (root hubs, the
// device on each hub port, device paths, device descriptions and product strings), and for the HID
// interfaces that hid.dll opens. There is no USB here: one root hub, into whose ports devices are
// plugged (Plug) and from which they are taken out (Unplug) by whoever hosts the process. The laser board
// (LaserBoard.Default) is on port 2 from the start; no instrument hub is. On Windows, the
// USB disks the system has mounted are listed on a hub of their own, so a settings drive is found.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace SetupAPI
{
    public class UsbNode
    {
        public string DevicePath;
        public string DeviceDescription;
        public string ProductString;

        /// <summary>
        /// Number of downstream ports; above zero for a hub.
        /// </summary>
        public int PortCount;

        public List<HidInterface> HidInterfaces { get; } = new List<HidInterface>();

        internal readonly Dictionary<int, UsbNode> Ports = new Dictionary<int, UsbNode>();
        internal UsbNode Parent;
    }

    public abstract class HidInterface
    {
        public string DevicePath;
        public string Product;
        public ushort UsagePage;
        public ushort Usage;
        public int ReportLength;

        /// <summary>
        /// The USB device this interface belongs to.
        /// </summary>
        public UsbNode Device;

        /// <summary>
        /// An output report from the host.
        /// </summary>
        public abstract void OutputReport(byte[] report);

        /// <summary>
        /// The next input report for the host, or null while none is waiting.
        /// </summary>
        public abstract byte[] InputReport();
    }

    public static class UsbHost
    {
        private static readonly object sLock = new object();

        public static UsbNode RootHub { get; } = new UsbNode()
        {
            DevicePath = @"\\?\USB#ROOT_HUB30#4&2F3C5D1&0&0#{f18a0e88-c30c-11d0-8815-00a0c906bed8}",
            DeviceDescription = "USB Root Hub (USB 3.0)",
            PortCount = 8
        };

        static UsbHost()
        {
            Plug(RootHub, 2, LaserBoard.Default.Node);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                PlugMountedUsbDisks();
        }

        /// <summary>
        /// Lists each USB disk named in the system's mounted-devices table (values such as
        /// "_??_USB#VID_059F&amp;PID_101A#&lt;serial&gt;#{...}") on a hub on the root hub's last port.
        /// </summary>
        private static void PlugMountedUsbDisks()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\MountedDevices"))
                {
                    var paths = key.GetValueNames()
                        .Select(name => key.GetValue(name) as byte[])
                        .Where(data => data != null)
                        .Select(data => Encoding.Unicode.GetString(data))
                        .Where(value => value.StartsWith("_??_USB#"))
                        .Select(value => @"\\?\" + value.Substring(4))
                        .Distinct().ToList();

                    var hub = new UsbNode() { DevicePath = @"\\?\USB#ROOT_HUB#DISKS#{f18a0e88-c30c-11d0-8815-00a0c906bed8}", DeviceDescription = "Generic USB Hub", PortCount = paths.Count };
                    for (int i = 0; i < paths.Count; i++)
                        Plug(hub, i + 1, new UsbNode() { DevicePath = paths[i], DeviceDescription = "USB Mass Storage Device" });
                    Plug(RootHub, RootHub.PortCount, hub);
                }
            }
            catch (Exception)
            {
                // No table: no disks listed.
            }
        }

        public static void Plug(UsbNode hub, int port, UsbNode device)
        {
            lock (sLock)
            {
                hub.Ports[port] = device;
                device.Parent = hub;
            }
        }

        public static void Unplug(UsbNode device)
        {
            lock (sLock)
            {
                var hub = device.Parent;
                if (hub == null)
                    return;
                foreach (var port in hub.Ports.Where(p => p.Value == device).Select(p => p.Key).ToList())
                    hub.Ports.Remove(port);
                device.Parent = null;
            }
        }

        public static List<UsbNode> GetRootHubs()
        {
            return new List<UsbNode>() { RootHub };
        }

        /// <summary>
        /// The device on a hub port, or null when the port is empty.
        /// </summary>
        public static UsbNode GetConnection(UsbNode hub, int port)
        {
            lock (sLock)
            {
                return hub.Ports.TryGetValue(port, out var device) ? device : null;
            }
        }

        /// <summary>
        /// True while the node hangs, through its hubs, from the root hub.
        /// </summary>
        public static bool IsConnected(UsbNode node)
        {
            lock (sLock)
            {
                while (node != null && node != RootHub)
                    node = node.Parent;
                return node == RootHub;
            }
        }
    }
}
