/*
 * Initialisation settings passed to controlcan.dll, in native order: AccCode, AccMask, a reserved
 * word, then Filter, Timing0, Timing1 and Mode.
 */
using System.Runtime.InteropServices;

namespace Comm
{
    /// <summary>
    /// CAN 初始化配置 (controlcan.dll)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VCI_INIT_CONFIG
    {
        public uint AccCode;
        public uint AccMask;
        public uint Reserved;
        public byte Filter;
        public byte Timing0;
        public byte Timing1;
        public byte Mode;
    }
}
