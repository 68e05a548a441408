using FTD2XX;
using RENRIVAN.Hardware.Trinamic5031;

namespace RENRIVAN.Hardware.FTDI
{
    /// <summary>
    /// FTDI status of the SPI write and the SPI read made by the last register read and by the last
    /// register write. Zero (FT_OK) when they succeeded.
    /// </summary>
    public struct FTDI_Read_Write_Status
    {
        public uint ftdi_Read_SpiRead_Status;
        public uint ftdi_Read_SpiWrite_Status;
        public uint ftdi_Write_SpiRead_Status;
        public uint ftdi_Write_SpiWrite_Status;
    }

    /// <summary>
    /// TMC5031 register access over the SPI (MPSSE) of one FT2232 channel, found by the channel's
    /// serial. Every access is a 40-bit datagram written, then a datagram read for the chip's
    /// answer. A failed transfer marks the link disconnected.
    /// </summary>
    public unsafe class FTDISPICommunications : TMC5031Communications
    {
        const uint SPI_CONFIG_OPTION_MODE3 = 0x03;
        const uint SPI_CONFIG_OPTION_CS_ACTIVELOW = 0x20;
        const uint TransferOptions = D2XX.SPI_TRANSFER_OPTIONS_SIZE_IN_BYTES | D2XX.SPI_TRANSFER_OPTIONS_CHIPSELECT_ENABLE | D2XX.SPI_TRANSFER_OPTIONS_CHIPSELECT_DISABLE;

        private readonly object mLock = new object();
        private void* mHandle;
        private FTDI_Read_Write_Status mStatus;

        public FTDI_Read_Write_Status Status
        {
            get { lock (mLock) { return mStatus; } }
        }

        /// <summary>
        /// Opens and sets up the SPI channel whose serial is given. False when no such channel is
        /// listed or it cannot be opened.
        /// </summary>
        public bool Open(string serial)
        {
            lock (mLock)
            {
                if (D2XX.SPI_GetNumChannels(out uint channels) != D2XX.FT_OK)
                    return false;

                for (uint i = 0; i < channels; i++)
                {
                    if (D2XX.SPI_GetChannelInfo(i, out var node) != D2XX.FT_OK || node.SerialNumber != serial)
                        continue;

                    void* handle;
                    if (D2XX.SPI_OpenChannel(i, out handle) != D2XX.FT_OK)
                        return false;

                    // The TMC5031 takes SPI mode 3 with an active-low chip select, at up to 4 MHz.
                    var config = new ChannelConfig()
                    {
                        ClockRate = 1000000,
                        LatencyTimer = 2,
                        configOptions = SPI_CONFIG_OPTION_MODE3 | SPI_CONFIG_OPTION_CS_ACTIVELOW
                    };
                    if (D2XX.SPI_InitChannel(handle, ref config) != D2XX.FT_OK)
                    {
                        FTDIUtils.SPI_CloseChannel(handle);
                        return false;
                    }

                    mHandle = handle;
                    mDisconnected = false;
                    return true;
                }

                return false;
            }
        }

        public void Close()
        {
            lock (mLock)
            {
                if (mHandle != null)
                {
                    FTDIUtils.SPI_CloseChannel(mHandle);
                    mHandle = null;
                }
            }
        }

        public override uint ReadRegister(byte address)
        {
            lock (mLock)
            {
                byte* datagram = stackalloc byte[5];
                datagram[0] = (byte)(address & 0x7F);
                datagram[1] = datagram[2] = datagram[3] = datagram[4] = 0;

                mStatus.ftdi_Read_SpiWrite_Status = D2XX.SPI_Write(mHandle, datagram, 5, out uint written, TransferOptions);
                mStatus.ftdi_Read_SpiRead_Status = D2XX.SPI_Read(mHandle, datagram, 5, out uint read, TransferOptions);
                if (!CheckStatus(mStatus.ftdi_Read_SpiWrite_Status, mStatus.ftdi_Read_SpiRead_Status))
                    return 0;

                return (uint)(datagram[1] << 24 | datagram[2] << 16 | datagram[3] << 8 | datagram[4]);
            }
        }

        public override void WriteRegister(byte address, uint data)
        {
            lock (mLock)
            {
                byte* datagram = stackalloc byte[5];
                datagram[0] = (byte)(address | 0x80);
                datagram[1] = (byte)(data >> 24);
                datagram[2] = (byte)(data >> 16);
                datagram[3] = (byte)(data >> 8);
                datagram[4] = (byte)data;

                mStatus.ftdi_Write_SpiWrite_Status = D2XX.SPI_Write(mHandle, datagram, 5, out uint written, TransferOptions);
                mStatus.ftdi_Write_SpiRead_Status = D2XX.SPI_Read(mHandle, datagram, 5, out uint read, TransferOptions);
                CheckStatus(mStatus.ftdi_Write_SpiWrite_Status, mStatus.ftdi_Write_SpiRead_Status);
            }
        }

        private bool CheckStatus(uint writeStatus, uint readStatus)
        {
            if (writeStatus == D2XX.FT_OK && readStatus == D2XX.FT_OK)
                return true;

            if (!IsDisconnected)
                IsDisconnected = true;
            return false;
        }
    }
}
