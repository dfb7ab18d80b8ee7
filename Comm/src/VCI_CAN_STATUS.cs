/*
 * Controller status read from controlcan.dll as eight single-byte fields followed by a 32-bit
 * Reserved word; plain fields only, so it marshals without attributes.
 */
using System.Runtime.InteropServices;

namespace Comm
{
    /// <summary>
    /// CAN 控制器状态 (controlcan.dll)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VCI_CAN_STATUS
    {
        public byte ErrInterrupt;
        public byte regMode;
        public byte regStatus;
        public byte regALCapture;
        public byte regECCapture;
        public byte regEWLimit;
        public byte regRECounter;
        public byte regTECounter;
        public uint Reserved;
    }
}
