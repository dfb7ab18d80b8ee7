using System;
using System.Linq;

namespace Comm.Tests
{
    internal static class Hex
    {
        /// <summary>
        /// "01 03 0A" -> { 0x01, 0x03, 0x0A }
        /// </summary>
        public static byte[] Bytes(string hex)
        {
            return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => Convert.ToByte(b, 16))
                .ToArray();
        }
    }
}
