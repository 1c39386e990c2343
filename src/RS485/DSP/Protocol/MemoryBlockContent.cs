/*
 * Pairs a block of image bytes with its target address; Merge outputs four address bytes followed
 * by the data.
 */
using System;

namespace EvbeDex.Bootloader.RS485.DSP.Protocol
{
    class MemoryBlockContent
    {
        public long Address { get; set; }
        public byte[] DataArray { get; set; }

        public MemoryBlockContent(int dataLength)
        {
            DataArray = new byte[dataLength];
        }

        public byte[] Merge()
        {
            byte[] result = new byte[4 + DataArray.Length];

            // Only the low 32 bits of Address are kept, least significant first, so 0x00123456
            // becomes 56 34 12 00; any higher bits are dropped.
            result[0] = (byte)(this.Address);
            result[1] = (byte)(this.Address >> 8);
            result[2] = (byte)(this.Address >> 16);
            result[3] = (byte)(this.Address >> 24);

            Array.Copy(DataArray, 0, result, 4, DataArray.Length);

            return result;
        }
    }
}
