using System;
using System.Collections.Generic;
using System.Linq;
using FTD2XX;

namespace RENRIVAN.Hardware.FTDI
{
    /// <summary>
    /// The device list and EEPROM helpers of FTDIUtils, over the FTDI D2XX driver.
    /// </summary>
    public partial class FTDIUtils
    {
        /// <summary>
        /// Bytes of the EEPROM user area that the read and write helpers transfer; callers pass
        /// buffers of this size.
        /// </summary>
        public const int UserAreaSize = 28;

        /// <summary>
        /// Lists the FT2232 chips: the driver lists each chip as two devices, channel A and channel
        /// B, whose serials are the chip's serial with "A" or "B" appended.
        /// </summary>
        public static List<FT2232DeviceInfo> GetAllFT2232Devices()
        {
            lock (_lock)
            {
                var devices = new List<FT2232DeviceInfo>();
                var nodes = GetDeviceList();

                for (int i = 0; i < nodes.Count; i++)
                {
                    var node = nodes[i];
                    if (node.SerialNumber == null || !node.SerialNumber.EndsWith("A"))
                        continue;

                    string serial = node.SerialNumber.Substring(0, node.SerialNumber.Length - 1);
                    int channelB = nodes.FindIndex(n => n.SerialNumber == serial + "B");
                    if (channelB < 0)
                        continue;

                    devices.Add(new FT2232DeviceInfo()
                    {
                        ChannelADevice = i,
                        ChannelBDevice = channelB,
                        Serial = serial,
                        Description = node.Description != null && node.Description.EndsWith(" A") ? node.Description.Substring(0, node.Description.Length - 2) : node.Description,
                        LocID = node.LocId,
                        IsOpen = ((node.Flags | nodes[channelB].Flags) & D2XX.FT_FLAGS_OPENED) != 0
                    });
                }

                return devices;
            }
        }

        /// <summary>
        /// Writes every FTDI device the driver lists to the console.
        /// </summary>
        public static void DebugScanFTDIDevices()
        {
            lock (_lock)
            {
                var nodes = GetDeviceList();
                Console.WriteLine("FTDI: " + nodes.Count + " device(s)");
                for (int i = 0; i < nodes.Count; i++)
                {
                    var node = nodes[i];
                    Console.WriteLine(String.Format("FTDI: [{0}] Serial={1} Description={2} Type={3} LocID=0x{4:X} Open={5}",
                        i, node.SerialNumber, node.Description, node.Type, node.LocId, (node.Flags & D2XX.FT_FLAGS_OPENED) != 0));
                }
            }
        }

        /// <summary>
        /// Writes manufacturer, manufacturer ID, description and serial to the EEPROM of the chip
        /// of the given device. An empty serial keeps the serial the chip has.
        /// </summary>
        public static unsafe void EEPROMProgramFT2232(int device, string manufacturer, string manufacturerId, string description, string serial)
        {
            lock (_lock)
            {
                void* handle = OpenDevice(device);
                try
                {
                    var data = new FT_PROGRAM_DATA();
                    Check(D2XX.FT_EE_Read(handle, data), "FT_EE_Read");

                    data.Manufacturer = manufacturer;
                    data.ManufacturerId = manufacturerId;
                    data.Description = description;
                    if (!String.IsNullOrEmpty(serial))
                        data.SerialNumber = serial;

                    Check(D2XX.FT_EE_Program(handle, data), "FT_EE_Program");
                }
                finally
                {
                    FT_Close(handle);
                }
            }
        }

        /// <summary>
        /// Reads UserAreaSize bytes of the EEPROM user area into buffer.
        /// </summary>
        public static unsafe void EEPROMReadUserAreaFT2232(int device, byte* buffer)
        {
            lock (_lock)
            {
                void* handle = OpenDevice(device);
                try
                {
                    Check(D2XX.FT_EE_UARead(handle, buffer, UserAreaSize, out uint read), "FT_EE_UARead");
                }
                finally
                {
                    FT_Close(handle);
                }
            }
        }

        /// <summary>
        /// Writes UserAreaSize bytes from buffer to the EEPROM user area.
        /// </summary>
        public static unsafe void EEPROMWriteUserAreaFT2232(int device, byte* buffer)
        {
            lock (_lock)
            {
                void* handle = OpenDevice(device);
                try
                {
                    Check(D2XX.FT_EE_UAWrite(handle, buffer, UserAreaSize), "FT_EE_UAWrite");
                }
                finally
                {
                    FT_Close(handle);
                }
            }
        }

        /// <summary>
        /// Reads one EEPROM string: 0 manufacturer, 1 manufacturer ID, 2 serial, 3 description.
        /// </summary>
        public static unsafe string EEPROMReadValues(int device, int value)
        {
            lock (_lock)
            {
                void* handle = OpenDevice(device);
                try
                {
                    var data = new FT_PROGRAM_DATA();
                    Check(D2XX.FT_EE_Read(handle, data), "FT_EE_Read");

                    string[] values = { data.Manufacturer, data.ManufacturerId, data.SerialNumber, data.Description };
                    if (value < 0 || value >= values.Length)
                        throw new ArgumentOutOfRangeException(nameof(value));

                    Console.WriteLine("FTDI: EEPROM value " + value + " of device " + device + ": " + values[value]);
                    return values[value];
                }
                finally
                {
                    FT_Close(handle);
                }
            }
        }

        private static unsafe uint FT_Close(void* handle)
        {
            return D2XX.FT_Close(handle);
        }

        private static List<FT_DEVICE_LIST_INFO_NODE> GetDeviceList()
        {
            var nodes = new List<FT_DEVICE_LIST_INFO_NODE>();
            Check(D2XX.FT_CreateDeviceInfoList(out uint count), "FT_CreateDeviceInfoList");
            for (uint i = 0; i < count; i++)
            {
                Check(D2XX.FT_GetDeviceInfoDetail(i, out var node), "FT_GetDeviceInfoDetail");
                nodes.Add(node);
            }
            return nodes;
        }

        /// <summary>
        /// Device numbers index the list of the last enumeration, so the list is refreshed first.
        /// </summary>
        private static unsafe void* OpenDevice(int device)
        {
            Check(D2XX.FT_CreateDeviceInfoList(out uint count), "FT_CreateDeviceInfoList");
            Check(D2XX.FT_Open(device, out void* handle), "FT_Open");
            return handle;
        }

        private static void Check(uint status, string call)
        {
            if (status != D2XX.FT_OK)
                throw new InvalidOperationException("FTDI: " + call + " failed with status " + status);
        }
    }
}
