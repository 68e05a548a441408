/*
 * Computes checksums over unmanaged bytes: a table-driven CRC-32 whose 256-entry table is built
 * once at first use, and a plain byte sum.
 */
using System;

namespace RENRIVAN.Hardware.Utils
{
    public static class HWUtils
    {
        private static readonly uint[] sCrcTable = CreateCrcTable();

        /// <summary>
        /// CRC-32 (IEEE 802.3, as in zip) of length bytes at data.
        /// </summary>
        public static unsafe uint CRC32(IntPtr data, int length)
        {
            byte* p = (byte*)data;
            // Starting from all ones and inverting at the end makes a zero-length input return 0.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
                crc = sCrcTable[(crc ^ p[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        /// <summary>
        /// Sum of length bytes at data.
        /// </summary>
        public static unsafe ulong SumImage(IntPtr data, int length)
        {
            byte* p = (byte*)data;
            // A ulong cannot overflow, since at most int.MaxValue bytes of up to 255 are added.
            ulong sum = 0;
            for (int i = 0; i < length; i++)
                sum += p[i];
            return sum;
        }

        private static uint[] CreateCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Entry n is byte n shifted right eight times, xored with the constant whenever
                // the bit shifted out is 1.
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
