namespace Power_Quality_Analyser
{
    public static class Utils
    {
        /// <summary>
        /// Splits a byte into its bits: element i is bit i (value 1 &lt;&lt; i).
        /// </summary>
        public static bool[] ByteToBits(byte value)
        {
            var bits = new bool[8];
            for (int i = 0; i < 8; i++)
                bits[i] = (value & (1 << i)) != 0;
            return bits;
        }
    }
}
