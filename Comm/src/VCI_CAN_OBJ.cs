/*
 * One CAN frame exchanged with controlcan.dll; fixed buffers keep the data bytes inline, which is
 * why the struct needs unsafe code.
 */
using System.Runtime.InteropServices;

namespace Comm
{
    /// <summary>
    /// 一帧 CAN 报文 (controlcan.dll), 24 字节
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct VCI_CAN_OBJ
    {
        public uint ID;
        public uint TimeStamp;
        public byte TimeFlag;
        public byte SendType;
        public byte RemoteFlag;
        /// <summary>
        /// CanHelper sets 1 for frames with an extended identifier.
        /// </summary>
        public byte ExternFlag;
        /// <summary>
        /// Only the first DataLen bytes of Data are meaningful.
        /// </summary>
        public byte DataLen;
        public fixed byte Data[8];
        public fixed byte Reserved[3];
    }
}
