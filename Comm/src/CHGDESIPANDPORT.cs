/*
 * Fixed-layout command structure holding a 10-byte password, a 20-byte destination IP and an int
 * port, sized for marshalling to unmanaged code.
 */
using System.Runtime.InteropServices;

namespace Comm
{
    /// <summary>
    /// //修改IP及端口命令的结构定义 
    /// </summary>
    public struct CHGDESIPANDPORT
    {
        /// <summary>
        /// 操作密码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] szpwd;

        /// <summary>
        /// 目的IP地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] szdesip;

        /// <summary>
        /// 目的端口
        /// </summary>
        public int desport;
        public void Init()
        {
            // Allocates arrays matching the SizeConst lengths; a default-constructed struct has
            // both arrays null.
            szpwd = new byte[10];
            szdesip = new byte[20];
        }
    }
}
