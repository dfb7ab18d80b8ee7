/*
 * Fixes two behaviours of the bean types. BMSDataItem.IsEquals is a nullable comparison of Value
 * and Value2. SystemConfigScd splits a 16-bit word into four nibble fields and joins them back.
 */
using DALTANO.Bean;
using Xunit;

namespace DALTANO.Tests
{
    /// <summary>
    /// The rules the parameter writes rest on.
    /// </summary>
    public class ParamRuleTests
    {
        [Fact]
        public void IsEqualsFollowsValueAndValue2()
        {
            BMSDataItem item = new BMSDataItem { Value = 5 };
            // Null while Value2 is unset, false on a mismatch, true on a match, and null again
            // once Value2 is cleared.
            Assert.Null(item.IsEquals);

            item.Value2 = 6;
            Assert.False(item.IsEquals);

            item.Value = 6;
            Assert.True(item.IsEquals);

            item.Value2 = null;
            Assert.Null(item.IsEquals);
        }

        [Fact]
        public void A16BitSettingSplitsIntoNibblesAndBack()
        {
            SystemConfigScd scd = new SystemConfigScd();

            // Worked through for 0x1234: Bit0_3=4, Bit4_7=3, Bit8_11=2, Bit12_15=1, and GetValue
            // reassembles 0x1234.
            scd.解析(0x1234);

            Assert.Equal(new[] { 4, 3, 2, 1 }, new[] { scd.Bit0_3, scd.Bit4_7, scd.Bit8_11, scd.Bit12_15 });
            Assert.Equal(0x1234, scd.GetValue());
        }
    }
}
