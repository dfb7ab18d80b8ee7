/*
 * Computes two CRC-16 variants. Crc16.RsCrc works bit by bit on the reflected form and fills the
 * two trailing bytes of the frames built by the serial and TCP encoders, and Crc checks a received
 * frame the same way. Crc16Ccitt builds a 256-entry table once in its constructor for the
 * non-reflected polynomial, then consumes one input byte per table lookup, starting from the
 * chosen InitialCrcValue.
 */
namespace Comm
{
    public enum InitialCrcValue
    {
        Zeros = 0x0000,
        NonZero1 = 0xffff,
        NonZero2 = 0x1D0F
    }

    /// <summary>
    /// Modbus RTU 的 CRC16 (反射多项式 0xA001, 初值 0xFFFF)
    /// </summary>
    public static class Crc16
    {
        /// <summary>
        /// CRC of buf[0..len). Frames put the first out byte at [n-2] and the second at [n-1];
        /// Modbus sends the low byte first.
        /// </summary>
        public static void RsCrc(byte[] buf, int len, out byte CRCLow, out byte CRCHigh)
        {
            // For len 0 the loop never runs, so the result stays 0xFFFF and both out bytes are
            // 0xFF.
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int j = 0; j < 8; j++)
                {
                    // Shifts right and XORs in the polynomial whenever a 1 bit drops out; for 01
                    // 03 00 00 00 01 this ends at 0x0A84, giving low 0x84 and high 0x0A.
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            CRCLow = (byte)(crc & 0xFF);
            CRCHigh = (byte)(crc >> 8);
        }

        /// <summary>
        /// 校验一帧: the last two bytes are the CRC of the rest.
        /// </summary>
        public static bool Crc(byte[] frame)
        {
            // Three bytes is the shortest input that leaves at least one byte in front of the two
            // CRC bytes.
            if (frame == null || frame.Length < 3)
            {
                return false;
            }
            RsCrc(frame, frame.Length - 2, out byte first, out byte second);
            return frame[frame.Length - 2] == first && frame[frame.Length - 1] == second;
        }
    }

    public class Crc16Ccitt
    {
        /// <summary>
        /// 4129 is 0x1021, applied most significant bit first.
        /// </summary>
        const ushort poly = 4129;
        ushort[] table = new ushort[256];
        ushort initialValue = 0;

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = this.initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The top byte of the running value, XORed with the next input byte, picks the
                // table entry.
                crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ (0xff & bytes[i])]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            // High byte first, the opposite order to the frames RsCrc fills.
            return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xff) };
        }

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            ushort temp, a;
            for (int i = 0; i < table.Length; ++i)
            {
                temp = 0;
                a = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if (((temp ^ a) & 0x8000) != 0)
                    {
                        temp = (ushort)((temp << 1) ^ poly);
                    }
                    else
                    {
                        temp <<= 1;
                    }
                    a <<= 1;
                }
                table[i] = temp;
            }
        }
    }
}
