/*
 * Checks the CAN frames that CanHelper's encoders build, and the timing bytes that
 * CanUtil.SetTiming picks for a named bit rate, without any adapter.
 */
using Xunit;

namespace Comm.Tests
{
    /// <summary>
    /// The CAN frames as CanHelper builds them; sending needs the adapter's native driver, which
    /// is not here, so only the encoders and the bit-rate table run.
    /// </summary>
    public unsafe class CanHelperEncodeTests
    {
        private static CanHelper Helper()
        {
            return new CanHelper(new CanDevice(0), 0, 0, "250Kbps");
        }

        [Fact]
        public void ARegisterRequestCarriesItsKindUnitRegisterAndCount()
        {
            // Register 0x0102 goes into the first two data bytes high byte first, and the count 10
            // follows as 0x00 0x0A, so the frame is an extended one with four data bytes.
            VCI_CAN_OBJ obj = Helper().读多个寄存器(new BaseData { lmAddr = 5, rAddr = 0x0102, data = 10 });

            Assert.Equal(0x0245u, obj.ID);
            Assert.Equal(1, obj.ExternFlag);
            Assert.Equal(4, obj.DataLen);
            Assert.Equal(new byte[] { 0x01, 0x02, 0x00, 0x0A }, new[] { obj.Data[0], obj.Data[1], obj.Data[2], obj.Data[3] });
        }

        [Fact]
        public void ABootloaderCommandSendsBuffOnItsOwnIdAsAStandardFrame()
        {
            BaseData data = new BaseData { lmAddr = 0x78D };
            data.Buff.AddRange(new byte[] { 0x01, 0x02, 0x03 });

            // Here lmAddr itself becomes the ID, and DataLen follows the three bytes of Buff.
            VCI_CAN_OBJ obj = Helper().EncodeDownLoadCmd(data);

            Assert.Equal(0x78Du, obj.ID);
            Assert.Equal(0, obj.ExternFlag);
            Assert.Equal(3, obj.DataLen);
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, new[] { obj.Data[0], obj.Data[1], obj.Data[2] });
        }

        [Fact]
        public void SetTimingTakesTheBytesOfTheNamedRate()
        {
            // Only timing0 differs between the two rates: 0x01 at 250Kbps and 0x31 at 10Kbps, with
            // timing1 0x1C for both.
            new CanUtil(new CanDevice(0)).SetTiming("250Kbps", out byte timing0, out byte timing1);

            Assert.Equal(0x01, timing0);
            Assert.Equal(0x1C, timing1);

            new CanUtil(new CanDevice(0)).SetTiming("10Kbps", out timing0, out timing1);

            Assert.Equal(0x31, timing0);
            Assert.Equal(0x1C, timing1);
        }
    }
}
