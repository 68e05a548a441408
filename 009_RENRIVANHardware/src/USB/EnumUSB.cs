using System.Collections.Generic;
using SetupAPI;

namespace RENRIVAN.Hardware.USB
{
    /// <summary>
    /// Enumerates the USB device tree: every root hub and, port by port, what hangs from it.
    /// </summary>
    public static class EnumUSB
    {
        public class USBDevice
        {
            public string DevicePath { get; internal set; }

            /// <summary>
            /// The device description of the device's driver, e.g. "uEye UI-124xLE Series".
            /// </summary>
            public string Descriptor { get; internal set; }

            /// <summary>
            /// The device's product string, or null when it has none.
            /// </summary>
            public string ProductName { get; internal set; }

            public bool IsHub => HubNoOfPorts > 0;

            public int HubNoOfPorts { get; internal set; }

            /// <summary>
            /// The port of the parent hub the device is on, counted from 1; 0 for a root hub.
            /// </summary>
            public int InHubPortNo { get; internal set; }

            /// <summary>
            /// The parent hub, or null for a root hub.
            /// </summary>
            public USBDevice Hub { get; internal set; }

            public List<USBDevice> Devices { get; } = new List<USBDevice>();

            public override string ToString()
            {
                return Descriptor + (string.IsNullOrEmpty(ProductName) ? "" : " (" + ProductName + ")") + " " + DevicePath;
            }
        }

        /// <summary>
        /// All devices, hubs included, each linked to its hub and its hub's ports.
        /// </summary>
        public static List<USBDevice> EnumerateUSBDevices()
        {
            var devices = new List<USBDevice>();
            foreach (var rootHub in UsbHost.GetRootHubs())
                AddDevice(devices, rootHub, null, 0);
            return devices;
        }

        private static USBDevice AddDevice(List<USBDevice> devices, UsbNode node, USBDevice hub, int port)
        {
            var device = new USBDevice()
            {
                DevicePath = node.DevicePath,
                Descriptor = node.DeviceDescription ?? "",
                ProductName = node.ProductString,
                HubNoOfPorts = node.PortCount,
                InHubPortNo = port,
                Hub = hub
            };
            devices.Add(device);

            for (int p = 1; p <= node.PortCount; p++)
            {
                var child = UsbHost.GetConnection(node, p);
                if (child != null)
                    device.Devices.Add(AddDevice(devices, child, device, p));
            }
            return device;
        }
    }
}
