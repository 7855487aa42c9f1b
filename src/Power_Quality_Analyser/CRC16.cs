namespace Power_Quality_Analyser
{
    public static class CRC16
    {
        /// <summary>
        /// Modbus RTU CRC-16 (reflected polynomial 0xA001, start value 0xFFFF) over data from
        /// start up to, not counting, its last two bytes, which the frame keeps for the CRC.
        /// Returns the low byte first, as it goes on the wire.
        /// </summary>
        public static byte[] AddCRC(byte[] data, int start)
        {
            ushort crc = 0xFFFF;
            for (int i = start; i < data.Length - 2; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }
    }
}
