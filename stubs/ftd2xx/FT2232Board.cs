// Stand-in for the M4 stage board as the D2XX stand-in reaches it: an FT2232H with its EEPROM, and on the
// SPI of each channel a TMC5031 dual stepper motor controller (see TMC5031.cs). A device: it is plugged into
// the process with Plug and taken out with Unplug, as a USB cable would be; the board Default is plugged in
// when the driver is loaded.
namespace FTD2XX
{
    public class FT2232Board
    {
        public class EepromContents
        {
            public string Manufacturer;
            public string ManufacturerId;
            public string Description;
            public string SerialNumber;
            public byte[] UserArea = new byte[64];
        }

        /// <summary>
        /// The EEPROM, shared by both channels of the chip.
        /// </summary>
        public EepromContents Eeprom { get; } = new EepromContents();

        /// <summary>
        /// The chip on the SPI of channel A and of channel B (null: nothing connected).
        /// </summary>
        public TMC5031[] Chips { get; } = new TMC5031[2];

        /// <summary>
        /// The stage board that is there from the start.
        /// </summary>
        public static FT2232Board Default { get; } = new FT2232Board("PHSTB001", "M4 Motorized Table");

        public FT2232Board(string serialNumber, string description)
        {
            Eeprom.Manufacturer = "FTDI";
            Eeprom.ManufacturerId = "FT";
            Eeprom.Description = description;
            Eeprom.SerialNumber = serialNumber;
            Chips[0] = new TMC5031();
            Chips[1] = new TMC5031();
        }

        public void Plug()
        {
            D2XX.Plug(this);
        }

        public void Unplug()
        {
            D2XX.Unplug(this);
        }
    }
}
