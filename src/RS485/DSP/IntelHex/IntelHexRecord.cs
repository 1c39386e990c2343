/*
 * Models one Intel HEX record and formats it as hex address, type, data and checksum. The checksum
 * is not stored but recomputed from the current fields on every read.
 */
using System;
using System.Linq;
using System.Text;

namespace EvbeDex.Bootloader.RS485.DSP.IntelHex
{
    public class IntelHexRecord
    {
        public IntelHexRecordType Type { get; set; }

        public int DataLength { get; set; }

        public Int64 Address { get; set; }

        public byte[] Data { get; set; }

        public byte Checksum { get { return GetCheckSum(); } }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();

            byte[] addressArray = System.BitConverter.GetBytes(Address);
            if (!System.BitConverter.IsLittleEndian)
            {
                Array.Reverse(addressArray);
            }

            // After the endian fix, index 0 is the least significant byte, so this prints the low
            // 32 bits of Address with the most significant first, for example 0x1234 as 00001234.
            text.Append(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}  ", addressArray[3], addressArray[2], addressArray[1], addressArray[0]));
            text.Append(string.Format("{0:X2} ", (byte)Type));
            for (int i = 0; i < DataLength; i++)
            {
                text.Append(string.Format("{0:X2} ", Data[i]));
            }
            text.Append(string.Format("{0:X2}", Checksum));

            return text.ToString();
        }

        public void Copy(IntelHexRecord src)
        {
            this.Type = src.Type;
            this.DataLength = src.DataLength;
            this.Address = src.Address;

            // Data is duplicated rather than shared; src.Data must not be null.
            this.Data = new byte[src.Data.Length];
            Array.Copy(src.Data, 0, this.Data, 0, src.Data.Length);
        }

        /// <summary>
        /// Takes the two's complement of the byte sum of length, type, the low 16 address bits and
        /// the data. For example, length 1, type 0, address 0x0010 and data 01 sum to 0x12, giving
        /// 0xEE.
        /// </summary>
        private byte GetCheckSum()
        {
            byte cs = (byte)DataLength;

            cs += (byte)Type;

            cs += (byte)Address;
            cs += (byte)((Address & 0xff00) >> 8);

            if (Data != null)
            {
                for (int i = 0; i < DataLength; i++)
                {
                    cs += Data[i];
                }
            }

            cs = (byte)(~cs + 1);

            return cs;
        }
    }
}
