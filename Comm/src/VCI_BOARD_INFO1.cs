/*
 * Layout of the device record returned by VCI_FindUsbDevice; unlike VCI_BOARD_INFO it has a
 * Reserved byte after can_Num, shorter 8- and 16-byte arrays, and a 16-byte str_Usb_Serial.
 */
using System.Runtime.InteropServices;

namespace Comm
{
    /// <summary>
    /// VCI_FindUsbDevice 返回的设备信息 (controlcan.dll)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VCI_BOARD_INFO1
    {
        public ushort hw_Version;
        public ushort fw_Version;
        public ushort dr_Version;
        public ushort in_Version;
        public ushort irq_Num;
        public byte can_Num;
        /// <summary>
        /// This byte keeps the arrays after it at their native offsets; without it every later
        /// field would shift.
        /// </summary>
        public byte Reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] str_Serial_Num;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] str_hw_Type;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] str_Usb_Serial;
    }
}
