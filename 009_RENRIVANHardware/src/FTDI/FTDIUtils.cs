using System.ComponentModel.Design.Serialization;

namespace RENRIVAN.Hardware.FTDI
{
    public partial class FTDIUtils
    {
        /// <summary>
        /// One process-wide lock serialises every helper in this class, so EEPROM programming and
        /// channel closing never overlap.
        /// </summary>
        private static object _lock = new object();

        public struct FT2232DeviceInfo
        {
            public int ChannelADevice;
            public int ChannelBDevice;
            public string Serial;
            /// <summary>
            /// The channel serials are the base serial with the channel letter appended, e.g. "X"
            /// gives "XA" and "XB".
            /// </summary>
            public string SerialA => Serial + "A";
            public string SerialB => Serial + "B";
            public string Description;
            public uint LocID;
            public bool IsOpen;
        }

        // The following function causes the FTDI library to write the specified parameters to an FT2232 EEPROM.
        public static void EEPROMProgramFT2232AutoSerial(int device, string manufacturer, string manufacturerId, string description)
        {
            // Held for the whole programming call so no other helper here runs meanwhile.
            lock (_lock)
            {
                EEPROMProgramFT2232(device, manufacturer, manufacturerId, description, "");
            }
        }

        // Closes an opened SPI handle. Don't use this handle afterwards.
        public static unsafe uint SPI_CloseChannel(void* handle)
        {
            lock (_lock)
            {
                FT_Close(handle);
            }

            return 0;
        }
    }
}
