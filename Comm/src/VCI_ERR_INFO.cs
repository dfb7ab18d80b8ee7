/*
 * Error record from controlcan.dll: a 32-bit ErrCode, three inline Passive_ErrData bytes, then one
 * ArLost_ErrData byte.
 */
using System.Runtime.InteropServices;

namespace Comm
{
    /// <summary>
    /// 错误信息 (controlcan.dll)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VCI_ERR_INFO
    {
        public uint ErrCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Passive_ErrData;
        public byte ArLost_ErrData;
    }
}
