namespace EvbeDex.Bootloader
{
    public static class Utility
    {
        /// <summary>
        /// CRC-16/MODBUS (initial 0xFFFF, reflected polynomial 0xA001) over the first length bytes;
        /// the ASCII bytes "123456789" give 0x4B37.
        /// </summary>
        public static int CalculateCRC16(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = ((crc & 0x0001) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1);
                }
            }
            return crc;
        }
    }
}
