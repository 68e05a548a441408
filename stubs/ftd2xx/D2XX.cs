// Stand-in for the calls of FTDI's D2XX driver (ftd2xx.dll) and of its MPSSE SPI library (libMPSSE.dll)
// that the maker's hardware library makes. There is no USB here: the FT2232 chips are the boards plugged
// into this process (FT2232Board.Plug); one stage board (FT2232Board.Default) is plugged from the moment
// the driver is loaded. Each appears as two devices, channel A and channel B, as the real driver lists
// them. Handles are small numbers passed as pointers, as the C API passes FT_HANDLE.
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX
{
    /// <summary>
    /// The EEPROM strings of FT_PROGRAM_DATA (the only fields the callers use).
    /// </summary>
    public class FT_PROGRAM_DATA
    {
        public string Manufacturer;
        public string ManufacturerId;
        public string Description;
        public string SerialNumber;
    }

    /// <summary>
    /// One entry of the device list (FT_DEVICE_LIST_INFO_NODE).
    /// </summary>
    public struct FT_DEVICE_LIST_INFO_NODE
    {
        public uint Flags;
        public uint Type;
        public uint ID;
        public uint LocId;
        public string SerialNumber;
        public string Description;
    }

    /// <summary>
    /// SPI channel set-up (ChannelConfig of libMPSSE).
    /// </summary>
    public struct ChannelConfig
    {
        public uint ClockRate;
        public byte LatencyTimer;
        public uint configOptions;
        public uint Pin;
    }

    public static unsafe class D2XX
    {
        public const uint FT_OK = 0;
        public const uint FT_INVALID_HANDLE = 1;
        public const uint FT_DEVICE_NOT_FOUND = 2;
        public const uint FT_DEVICE_NOT_OPENED = 3;
        public const uint FT_IO_ERROR = 4;
        public const uint FT_INVALID_PARAMETER = 6;

        public const uint FT_FLAGS_OPENED = 1;
        public const uint FT_DEVICE_2232H = 6;

        public const uint SPI_TRANSFER_OPTIONS_SIZE_IN_BYTES = 0x00;
        public const uint SPI_TRANSFER_OPTIONS_CHIPSELECT_ENABLE = 0x02;
        public const uint SPI_TRANSFER_OPTIONS_CHIPSELECT_DISABLE = 0x04;

        private class Device
        {
            public FT2232Board Board;
            public int Channel;
            public string Serial => Board.Eeprom.SerialNumber + (Channel == 0 ? "A" : "B");
            public string Description => Board.Eeprom.Description + (Channel == 0 ? " A" : " B");
        }

        private class Handle
        {
            public Device Device;
            public bool SpiReady;
            public List<byte> Frame = new List<byte>();
            public byte[] Answer = new byte[0];
        }

        private static readonly object sLock = new object();
        private static readonly List<FT2232Board> sBoards = new List<FT2232Board>();
        private static List<Device> sDeviceList = new List<Device>();
        private static readonly Dictionary<int, Handle> sHandles = new Dictionary<int, Handle>();
        private static int sNextHandle = 1;

        static D2XX()
        {
            sBoards.Add(FT2232Board.Default);
        }

        internal static void Plug(FT2232Board board)
        {
            lock (sLock)
            {
                if (!sBoards.Contains(board))
                    sBoards.Add(board);
            }
        }

        internal static void Unplug(FT2232Board board)
        {
            lock (sLock)
            {
                sBoards.Remove(board);
                // Open handles stay, but every call on them fails from now on.
            }
        }

        private static List<Device> CurrentDevices()
        {
            return sBoards.SelectMany(b => new[] { new Device { Board = b, Channel = 0 }, new Device { Board = b, Channel = 1 } }).ToList();
        }

        private static bool IsOpen(Device device)
        {
            return sHandles.Values.Any(h => h.Device.Board == device.Board && h.Device.Channel == device.Channel);
        }

        private static Handle Get(void* ftHandle, out uint status)
        {
            status = FT_OK;
            if (!sHandles.TryGetValue((int)ftHandle, out var handle))
            {
                status = FT_INVALID_HANDLE;
                return null;
            }
            if (!sBoards.Contains(handle.Device.Board))
            {
                status = FT_IO_ERROR;
                return null;
            }
            return handle;
        }

        private static void* NewHandle(Device device)
        {
            int id = sNextHandle++;
            sHandles[id] = new Handle { Device = device };
            return (void*)id;
        }

        // ---- D2XX ----

        /// <summary>
        /// Builds the device list that FT_GetDeviceInfoDetail and FT_Open index into.
        /// </summary>
        public static uint FT_CreateDeviceInfoList(out uint numDevs)
        {
            lock (sLock)
            {
                sDeviceList = CurrentDevices();
                numDevs = (uint)sDeviceList.Count;
                return FT_OK;
            }
        }

        public static uint FT_GetDeviceInfoDetail(uint index, out FT_DEVICE_LIST_INFO_NODE node)
        {
            lock (sLock)
            {
                node = new FT_DEVICE_LIST_INFO_NODE();
                if (index >= sDeviceList.Count)
                    return FT_DEVICE_NOT_FOUND;

                var device = sDeviceList[(int)index];
                node.Flags = IsOpen(device) ? FT_FLAGS_OPENED : 0;
                node.Type = FT_DEVICE_2232H;
                node.ID = 0x04036010;
                // The location id here comes from the board's place in the plug order and the
                // channel (second board, channel B gives 0x100 * 2 + 1 + 1 = 0x202), not from the
                // USB port path that the real driver reports.
                node.LocId = (uint)(0x100 * (sBoards.IndexOf(device.Board) + 1) + device.Channel + 1);
                node.SerialNumber = device.Serial;
                node.Description = device.Description;
                return FT_OK;
            }
        }

        public static uint FT_Open(int deviceNumber, out void* ftHandle)
        {
            lock (sLock)
            {
                ftHandle = null;
                if (deviceNumber < 0 || deviceNumber >= sDeviceList.Count || !sBoards.Contains(sDeviceList[deviceNumber].Board))
                    return FT_DEVICE_NOT_FOUND;
                if (IsOpen(sDeviceList[deviceNumber]))
                    return FT_DEVICE_NOT_OPENED;

                ftHandle = NewHandle(sDeviceList[deviceNumber]);
                return FT_OK;
            }
        }

        public static uint FT_Close(void* ftHandle)
        {
            lock (sLock)
            {
                return sHandles.Remove((int)ftHandle) ? FT_OK : FT_INVALID_HANDLE;
            }
        }

        public static uint FT_EE_Read(void* ftHandle, FT_PROGRAM_DATA data)
        {
            lock (sLock)
            {
                var handle = Get(ftHandle, out uint status);
                if (handle == null)
                    return status;

                var eeprom = handle.Device.Board.Eeprom;
                data.Manufacturer = eeprom.Manufacturer;
                data.ManufacturerId = eeprom.ManufacturerId;
                data.Description = eeprom.Description;
                data.SerialNumber = eeprom.SerialNumber;
                return FT_OK;
            }
        }

        public static uint FT_EE_Program(void* ftHandle, FT_PROGRAM_DATA data)
        {
            lock (sLock)
            {
                var handle = Get(ftHandle, out uint status);
                if (handle == null)
                    return status;

                var eeprom = handle.Device.Board.Eeprom;
                // The stub only changes the board's EepromContents in memory, so programmed
                // strings last until the process ends, unlike the real call, which writes the
                // chip's EEPROM.
                eeprom.Manufacturer = data.Manufacturer;
                eeprom.ManufacturerId = data.ManufacturerId;
                eeprom.Description = data.Description;
                eeprom.SerialNumber = data.SerialNumber;
                return FT_OK;
            }
        }

        public static uint FT_EE_UARead(void* ftHandle, byte* buffer, uint length, out uint bytesRead)
        {
            lock (sLock)
            {
                bytesRead = 0;
                var handle = Get(ftHandle, out uint status);
                if (handle == null)
                    return status;

                var area = handle.Device.Board.Eeprom.UserArea;
                if (length > area.Length)
                    return FT_INVALID_PARAMETER;
                for (int i = 0; i < length; i++)
                    buffer[i] = area[i];
                bytesRead = length;
                return FT_OK;
            }
        }

        public static uint FT_EE_UAWrite(void* ftHandle, byte* buffer, uint length)
        {
            lock (sLock)
            {
                var handle = Get(ftHandle, out uint status);
                if (handle == null)
                    return status;

                var area = handle.Device.Board.Eeprom.UserArea;
                if (length > area.Length)
                    return FT_INVALID_PARAMETER;
                for (int i = 0; i < length; i++)
                    area[i] = buffer[i];
                return FT_OK;
            }
        }

        // ---- libMPSSE (SPI) ----

        /// <summary>
        /// Every channel of an FT2232H has the MPSSE, so the SPI channels are the device list.
        /// </summary>
        public static uint SPI_GetNumChannels(out uint numChannels)
        {
            return FT_CreateDeviceInfoList(out numChannels);
        }

        public static uint SPI_GetChannelInfo(uint index, out FT_DEVICE_LIST_INFO_NODE node)
        {
            return FT_GetDeviceInfoDetail(index, out node);
        }

        public static uint SPI_OpenChannel(uint index, out void* ftHandle)
        {
            return FT_Open((int)index, out ftHandle);
        }

        public static uint SPI_InitChannel(void* ftHandle, ref ChannelConfig config)
        {
            lock (sLock)
            {
                var handle = Get(ftHandle, out uint status);
                if (handle == null)
                    return status;
                if (config.ClockRate == 0)
                    return FT_INVALID_PARAMETER;

                // Only a nonzero clock rate is checked; LatencyTimer, configOptions and Pin are
                // ignored here, while libMPSSE applies them to the channel.
                handle.SpiReady = true;
                return FT_OK;
            }
        }

        public static uint SPI_Write(void* ftHandle, byte* buffer, uint sizeToTransfer, out uint sizeTransferred, uint options)
        {
            return Transfer(ftHandle, buffer, null, sizeToTransfer, out sizeTransferred, options);
        }

        public static uint SPI_Read(void* ftHandle, byte* buffer, uint sizeToTransfer, out uint sizeTransferred, uint options)
        {
            return Transfer(ftHandle, null, buffer, sizeToTransfer, out sizeTransferred, options);
        }

        /// <summary>
        /// Clocks bytes out (zeros when only reading) and in. Chip select frames a datagram: the
        /// chip on the channel takes the bytes clocked out between select and deselect, and
        /// answers on the same clocks.
        /// </summary>
        private static uint Transfer(void* ftHandle, byte* output, byte* input, uint size, out uint sizeTransferred, uint options)
        {
            lock (sLock)
            {
                sizeTransferred = 0;
                var handle = Get(ftHandle, out uint status);
                if (handle == null)
                    return status;
                if (!handle.SpiReady)
                    return FT_DEVICE_NOT_OPENED;

                // The chip shifts out its answer (status and the value asked for by the previous
                // datagram) from the first clock on, and takes the datagram in when deselected.
                var chip = handle.Device.Board.Chips[handle.Device.Channel];
                if ((options & SPI_TRANSFER_OPTIONS_CHIPSELECT_ENABLE) != 0)
                {
                    handle.Frame.Clear();
                    handle.Answer = chip != null ? chip.Answer() : new byte[0];
                }

                // Size always counts bytes here, since SPI_TRANSFER_OPTIONS_SIZE_IN_BYTES is never
                // checked, whereas libMPSSE counts bits when that option is clear.
                for (int i = 0; i < size; i++)
                {
                    int pos = handle.Frame.Count;
                    if (input != null)
                        input[i] = pos < handle.Answer.Length ? handle.Answer[pos] : (byte)0;
                    handle.Frame.Add(output != null ? output[i] : (byte)0);
                }

                if ((options & SPI_TRANSFER_OPTIONS_CHIPSELECT_DISABLE) != 0 && chip != null)
                    chip.Execute(handle.Frame.ToArray());
                sizeTransferred = size;
                return FT_OK;
            }
        }
    }
}
