/*
 * Sequential layout of the device information record filled by controlcan.dll; field order and the
 * inline array sizes of 20, 40 and 4 must match the native struct.
 */
using System.Runtime.InteropServices;

namespace Comm
{
    /// <summary>
    /// 设备信息 (controlcan.dll)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VCI_BOARD_INFO
    {
        public ushort hw_Version;
        public ushort fw_Version;
        public ushort dr_Version;
        public ushort in_Version;
        public ushort irq_Num;
        public byte can_Num;
        /// <summary>
        /// The serial number and hardware type come as byte arrays, not strings, so any text must
        /// be decoded from them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] str_Serial_Num;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
        public byte[] str_hw_Type;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] Reserved;
    }
}
