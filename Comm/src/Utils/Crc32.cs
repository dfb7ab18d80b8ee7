namespace Comm.Utils
{
    /// <summary>
    /// CRC-32 (反射多项式 0xEDB88320, 初值与结果异或 0xFFFFFFFF)
    /// </summary>
    public static class Crc32
    {
        /// <summary>
        /// Only the first len bytes are read, so len must not exceed data.Length.
        /// </summary>
        public static uint crc32(byte[] data, int len)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    // One bit per step: shift right and fold in the reflected polynomial when the
                    // dropped bit was 1.
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            // With this final inversion the function returns 0xCBF43926 for the ASCII bytes
            // "123456789".
            return crc ^ 0xFFFFFFFF;
        }
    }
}
