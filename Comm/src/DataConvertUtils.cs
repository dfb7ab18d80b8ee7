/*
 * Converts between bytes and text forms. byteToHexStr and hexStrToByte round-trip compact
 * uppercase hex, HexStrToBinStr expands each hex digit to four binary digits, and
 * StringToHexString encodes text and lists its bytes in lowercase hex.
 */
using System;
using System.Text;

namespace Comm
{
    public class DataConvertUtils
    {

        /// <summary>
        /// 字节数组转字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string byteToHexStr(byte[] bytes)
        {

            // Null gives "", and {0x0A, 0xFF} gives "0AFF".
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    // 每个元素转为16进制字符串后为两位，不足两位补0
                    returnStr += bytes[i].ToString("X2");
                }
            }
            return returnStr;
        }

        /// <summary>
        /// 字符串转字节数组
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static byte[] hexStrToByte(string hexString)
        {
            // A null string throws here, and a non-hex pair throws FormatException in
            // Convert.ToByte.
            hexString = hexString.Replace(" ", "");
            // An odd length gets a leading zero, so "ABC" becomes "0ABC" and then {0x0A, 0xBC}.
            if ((hexString.Length % 2) != 0)
                hexString = "0" + hexString;
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return bytes;
        }


        /// <summary>
        /// 16进制字符串转2进制字符串
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static string HexStrToBinStr(string hexString)
        {
            string returnStr = string.Empty;
            foreach (char c in hexString)
            {
                int digit = Convert.ToInt32(c.ToString(), 16);
                // The binary text is read back as a decimal number so that d4 can zero-pad it: '3'
                // gives "11", then 11, then "0011 ". Every group, the last one included, ends in a
                // space.
                int bits = int.Parse(Convert.ToString(digit, 2));
                returnStr += string.Format("{0:d4} ", bits);
            }
            return returnStr;
        }

        /// <summary>
        /// 普通字符串转16进制字符串
        /// </summary>
        /// <param name="s"></param>
        /// <param name="encode"></param>
        /// <returns></returns>
        public static string StringToHexString(string s, Encoding encode)
        {
            byte[] b = encode.GetBytes(s);//按照指定编码将string编程字节数组
            string result = string.Empty;
            for (int i = 0; i < b.Length; i++)//逐字节变为16进制字符，以空格隔开
            {
                // No zero padding and a leading space, so bytes 0x41 and 0x0A give " 41 a".
                result += " " + Convert.ToString(b[i], 16);
            }
            return result;
        }
    }
}
