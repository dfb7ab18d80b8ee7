/*
 * Declares the native entry points of controlcan.dll, which is loaded from the CanDll folder on
 * first call. CanUtil routes every call here when the device's IsCANalyst_II flag is true, so
 * these declarations must stay signature-for-signature in step with LoadCan2Dll. Callers in
 * CanHelper treat a result of 0 as failure and -1 as the device being off-line.
 */
using System;
using System.Runtime.InteropServices;

namespace Comm
{
    public class LoadCanDll
    {
        /// <summary>
        /// Must succeed before VCI_InitCAN and VCI_StartCAN for the same DeviceType and DeviceInd.
        /// </summary>
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_OpenDevice")] //导入外部函数
        public static extern int VCI_OpenDevice(uint DeviceType, uint DeviceInd, uint Reserved);//打开 CAN 设备的函数
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_CloseDevice")]
        public static extern int VCI_CloseDevice(UInt32 DeviceType, UInt32 DeviceInd);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_InitCAN")]
        public static extern int VCI_InitCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_INIT_CONFIG pInitConfig);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_ReadBoardInfo")]
        public static extern int VCI_ReadBoardInfo(UInt32 DeviceType, UInt32 DeviceInd, ref VCI_BOARD_INFO pInfo);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_ReadErrInfo")]
        public static extern int VCI_ReadErrInfo(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_ERR_INFO pErrInfo);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_ReadCANStatus")]
        public static extern int VCI_ReadCANStatus(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_CAN_STATUS pCANStatus);
        /// <summary>
        /// pData is passed by reference as a single byte.
        /// </summary>
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_GetReference")]
        public static extern int VCI_GetReference(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, UInt32 RefType, ref byte pData);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_SetReference")]
        public static extern int VCI_SetReference(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, UInt32 RefType, ref byte pData);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_GetReceiveNum")]
        public static extern int VCI_GetReceiveNum(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
        /// <summary>
        /// CanHelper calls this right after the download receive so that stale frames are dropped.
        /// </summary>
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_ClearBuffer")]
        public static extern int VCI_ClearBuffer(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_StartCAN")]
        public static extern int VCI_StartCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_ResetCAN")]
        public static extern int VCI_ResetCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
        /// <summary>
        /// Len counts frames at pSend; a one-frame send is expected to return 1.
        /// </summary>
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_Transmit")]
        public static extern int VCI_Transmit(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_CAN_OBJ pSend, UInt32 Len);
        /// <summary>
        /// The caller allocates pReceive for Len frames and frees it afterwards; the return value
        /// is how many frames CanHelper copies out.
        /// </summary>
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_Receive", CharSet = CharSet.Ansi)]
        public static extern int VCI_Receive(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, IntPtr pReceive, UInt32 Len, Int32 WaitTime);
        [DllImport("CanDll\\controlcan.dll", EntryPoint = "VCI_FindUsbDevice", CharSet = CharSet.Ansi)]
        public static extern int VCI_FindUsbDevice(ref VCI_BOARD_INFO1 pInfo1);
    }
}
