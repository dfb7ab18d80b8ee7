/*
 * Checks Crc16, Crc16Ccitt and Crc32 against fixed frames and the standard check string 123456789.
 */
using System.Text;
using Comm.Utils;
using Xunit;

namespace Comm.Tests
{
    public class CrcTests
    {
        [Fact]
        public void RsCrcGivesTheModbusCrcLowByteFirst()
        {
            // Only the first six bytes are summed, so the FF FF placeholder is ignored; the Modbus
            // CRC 0xCDC5 comes out as C5 then CD.
            Crc16.RsCrc(DataConvertUtils.hexStrToByte("01 03 00 00 00 0A FF FF"), 6, out byte first, out byte second);

            Assert.Equal(0xC5, first);
            Assert.Equal(0xCD, second);
        }

        [Fact]
        public void CrcAcceptsOnlyAFrameEndingInItsCrc()
        {
            Assert.True(Crc16.Crc(DataConvertUtils.hexStrToByte("01 03 00 00 00 0A C5 CD")));
            Assert.False(Crc16.Crc(DataConvertUtils.hexStrToByte("01 03 00 00 00 0B C5 CD")));
            // Swapping the two CRC bytes also fails, so the test checks the low-byte-first order
            // and not just the byte values.
            Assert.False(Crc16.Crc(DataConvertUtils.hexStrToByte("01 03 00 00 00 0A CD C5")));
            // FF FF is the CRC of nothing: a missed reply must not pass.
            Assert.False(Crc16.Crc(DataConvertUtils.hexStrToByte("FF FF")));
            Assert.False(Crc16.Crc(new byte[0]));
        }

        [Fact]
        public void Crc16CcittWithZerosIsTheXModemCrc()
        {
            var crc = new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(Encoding.ASCII.GetBytes("123456789"));

            Assert.Equal(0x31C3, crc);
        }

        [Fact]
        public void Crc32IsTheStandardCrcOverTheFirstLenBytes()
        {
            // The length 9 limits the sum to 123456789, so the xyz tail is ignored.
            Assert.Equal(0xCBF43926u, Crc32.crc32(Encoding.ASCII.GetBytes("123456789xyz"), 9));
        }
    }
}
