/*
 * Declares the native entry points of controlcan2.dll, which is loaded from the CanDll folder on
 * first call. CanUtil forwards to these when the device's IsCANalyst_II flag is false, and to the
 * same-named functions in LoadCanDll otherwise, so both classes must keep identical signatures.
 * CanHelper reads 0 as failure and -1 as device off-line.
 */
using System;
using System.Runtime.InteropServices;

namespace Comm
{
    public class LoadCan2Dll
    {

        /// <summary>
        /// DeviceType and DeviceInd select the adapter; CanHelper opens, initialises and starts it
        /// in that order, treating 0 or -1 at any step as failure.
        /// </summary>
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_OpenDevice")] //导入外部函数
        public static extern int VCI_OpenDevice(uint DeviceType, uint DeviceInd, uint Reserved);//打开 CAN 设备的函数
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_CloseDevice")]
        public static extern int VCI_CloseDevice(UInt32 DeviceType, UInt32 DeviceInd);
        /// <summary>
        /// The config struct is passed by reference, so its field layout must match what the
        /// library reads.
        /// </summary>
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_InitCAN")]
        public static extern int VCI_InitCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_INIT_CONFIG pInitConfig);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_ReadBoardInfo")]
        public static extern int VCI_ReadBoardInfo(UInt32 DeviceType, UInt32 DeviceInd, ref VCI_BOARD_INFO pInfo);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_ReadErrInfo")]
        public static extern int VCI_ReadErrInfo(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_ERR_INFO pErrInfo);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_ReadCANStatus")]
        public static extern int VCI_ReadCANStatus(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_CAN_STATUS pCANStatus);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_GetReference")]
        public static extern int VCI_GetReference(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, UInt32 RefType, ref byte pData);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_SetReference")]
        public static extern int VCI_SetReference(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, UInt32 RefType, ref byte pData);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_GetReceiveNum")]
        public static extern int VCI_GetReceiveNum(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_ClearBuffer")]
        public static extern int VCI_ClearBuffer(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_StartCAN")]
        public static extern int VCI_StartCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_ResetCAN")]
        public static extern int VCI_ResetCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
        /// <summary>
        /// Len is the number of frames at pSend; CanHelper passes one frame and accepts only a
        /// return of 1.
        /// </summary>
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_Transmit")]
        public static extern int VCI_Transmit(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_CAN_OBJ pSend, UInt32 Len);
        /// <summary>
        /// pReceive must point to caller-allocated room for Len VCI_CAN_OBJ frames; CanHelper
        /// copies out as many frames as the return value reports and frees the buffer itself.
        /// </summary>
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_Receive", CharSet = CharSet.Ansi)]
        public static extern int VCI_Receive(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, IntPtr pReceive, UInt32 Len, Int32 WaitTime);
        [DllImport("CanDll\\controlcan2.dll", EntryPoint = "VCI_FindUsbDevice", CharSet = CharSet.Ansi)]
        public static extern int VCI_FindUsbDevice(ref VCI_BOARD_INFO1 pInfo1);
    }
}
