using System;
using System.Collections.Generic;

namespace Comm
{
    /// <summary>
    /// Sends each driver call to one of two native libraries, chosen per call by the device's
    /// IsCANalyst_II flag.
    /// </summary>
    public class CanUtil
    {
        CanDevice m_devce;
        public CanUtil(CanDevice devce)
        {
            this.m_devce = devce;
        }

        /// <summary>
        /// 波特率名称, in the order of SetTiming's timing bytes; the link dialog offers these.
        /// </summary>
        public static readonly string[] BaudRateNames = {
        "10Kbps","20Kbps","40Kbps","50Kbps","80Kbps","100Kbps","125Kbps","200Kbps",
        "250Kbps","400Kbps","500Kbps","666Kbps","800Kbps","1000Kbps"
        };

        /// <summary>
        /// 设置波特率
        /// </summary>
        /// <param name="baudRate"></param>
        /// <param name="Timing0"></param>
        /// <param name="Timing1"></param>
        public void SetTiming(string baudRate, out byte Timing0, out byte Timing1)
        {
            // Two timing bytes per rate, in the same order as BaudRateNames; the two lists
            // must stay in step.
            byte[] arrBaud = new byte[]
            {
                0x31,0x1c,   //10 KBPS
		        0x18,0x1c,   //20	KBPS
		        0x87,0xff,   //40	KBPS
		        0x09,0x1c,   //50	KBPS
		        0x83,0xff,   //80	KBPS
		        0x04,0x1c,   //100	KBPS
		        0x03,0x1c,   //125  KBPS
		        0x81,0xfa,   //200	KBPS
		        0x01,0x1c,   //250	KBPS
		        0x80,0xfa,   //400	KBPS
		        0x00,0x1c,   //500	KBPS
		        0x80,0xb6,   //666	KBPS
		        0x00,0x16,   //800	KBPS
		        0x00,0x14    //1000 KBPS
            };
            // Names must match exactly, case included. Example: "125Kbps" is index 6, so it uses
            // bytes 12 and 13, which are 0x03 and 0x1c.
            int n = new List<string>(BaudRateNames).IndexOf(baudRate);

            // An unlisted name gives n = -1, so this index is -2 and throws
            // IndexOutOfRangeException.
            Timing0 = arrBaud[2 * n];
            Timing1 = arrBaud[2 * n + 1];
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="Reserved"></param>
        /// <returns></returns>
        public int VCI_OpenDevice(uint DeviceType, uint DeviceInd, uint Reserved)
        {
            // Every wrapper below repeats this choice: controlcan.dll when the flag is set,
            // otherwise controlcan2.dll.
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_OpenDevice(DeviceType, DeviceInd, Reserved);
            }
            return LoadCan2Dll.VCI_OpenDevice(DeviceType, DeviceInd, Reserved);
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <returns></returns>
        public int VCI_CloseDevice(uint DeviceType, uint DeviceInd)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_CloseDevice(DeviceType, DeviceInd);
            }
            return LoadCan2Dll.VCI_CloseDevice(DeviceType, DeviceInd);
        }

        /// <summary>
        /// 初始化Ch_can
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="pInitConfig"></param>
        /// <returns></returns>
        public int VCI_InitCAN(uint DeviceType, uint DeviceInd, uint CANInd, ref VCI_INIT_CONFIG pInitConfig)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_InitCAN(DeviceType, DeviceInd, CANInd, ref pInitConfig);
            }
            return LoadCan2Dll.VCI_InitCAN(DeviceType, DeviceInd, CANInd, ref pInitConfig);
        }

        /// <summary>
        /// 获取Can设备硬件信息
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="pInfo"></param>
        /// <returns></returns>
        public int VCI_ReadBoardInfo(uint DeviceType, uint DeviceInd, ref VCI_BOARD_INFO pInfo)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_ReadBoardInfo(DeviceType, DeviceInd, ref pInfo);
            }
            return LoadCan2Dll.VCI_ReadBoardInfo(DeviceType, DeviceInd, ref pInfo);
        }

        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="pErrInfo"></param>
        /// <returns></returns>
        public int VCI_ReadErrInfo(uint DeviceType, uint DeviceInd, uint CANInd, ref VCI_ERR_INFO pErrInfo)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_ReadErrInfo(DeviceType, DeviceInd, CANInd, ref pErrInfo);
            }
            return LoadCan2Dll.VCI_ReadErrInfo(DeviceType, DeviceInd, CANInd, ref pErrInfo);
        }

        /// <summary>
        /// 获取Can状态
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="pCANStatus"></param>
        /// <returns></returns>
        public int VCI_ReadCANStatus(uint DeviceType, uint DeviceInd, uint CANInd, ref VCI_CAN_STATUS pCANStatus)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_ReadCANStatus(DeviceType, DeviceInd, CANInd, ref pCANStatus);
            }
            return LoadCan2Dll.VCI_ReadCANStatus(DeviceType, DeviceInd, CANInd, ref pCANStatus);
        }

        /// <summary>
        /// 已设置的CAN波特率
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="RefType"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        public int VCI_GetReference(uint DeviceType, uint DeviceInd, uint CANInd, uint RefType, ref byte pData)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_GetReference(DeviceType, DeviceInd, CANInd, RefType, ref pData);
            }
            return LoadCan2Dll.VCI_GetReference(DeviceType, DeviceInd, CANInd, RefType, ref pData);
        }

        /// <summary>
        /// 设置波特率
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="RefType"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        public int VCI_SetReference(uint DeviceType, uint DeviceInd, uint CANInd, uint RefType, ref byte pData)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_SetReference(DeviceType, DeviceInd, CANInd, RefType, ref pData);
            }
            return LoadCan2Dll.VCI_SetReference(DeviceType, DeviceInd, CANInd, RefType, ref pData);
        }

        /// <summary>
        /// 获取缓冲区中接收但是并没有被读取的帧数。
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <returns></returns>
        public int VCI_GetReceiveNum(uint DeviceType, uint DeviceInd, uint CANInd)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_GetReceiveNum(DeviceType, DeviceInd, CANInd);
            }
            return LoadCan2Dll.VCI_GetReceiveNum(DeviceType, DeviceInd, CANInd);
        }

        /// <summary>
        /// 清空-缓冲区
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <returns></returns>
        public int VCI_ClearBuffer(uint DeviceType, uint DeviceInd, uint CANInd)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_ClearBuffer(DeviceType, DeviceInd, CANInd);
            }
            return LoadCan2Dll.VCI_ClearBuffer(DeviceType, DeviceInd, CANInd);
        }

        /// <summary>
        /// 启动Can
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <returns></returns>
        public int VCI_StartCAN(uint DeviceType, uint DeviceInd, uint CANInd)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_StartCAN(DeviceType, DeviceInd, CANInd);
            }
            return LoadCan2Dll.VCI_StartCAN(DeviceType, DeviceInd, CANInd);
        }

        /// <summary>
        /// 复位Can
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <returns></returns>
        public int VCI_ResetCAN(uint DeviceType, uint DeviceInd, uint CANInd)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_ResetCAN(DeviceType, DeviceInd, CANInd);
            }
            return LoadCan2Dll.VCI_ResetCAN(DeviceType, DeviceInd, CANInd);
        }

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="pSend"></param>
        /// <param name="Len"></param>
        /// <returns></returns>
        public int VCI_Transmit(uint DeviceType, uint DeviceInd, uint CANInd, ref VCI_CAN_OBJ pSend, uint Len)
        {
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_Transmit(DeviceType, DeviceInd, CANInd, ref pSend, Len);
            }
            return LoadCan2Dll.VCI_Transmit(DeviceType, DeviceInd, CANInd, ref pSend, Len);
        }

        /// <summary>
        /// 接收
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="pReceive"></param>
        /// <param name="Len"></param>
        /// <param name="WaitTime"></param>
        /// <returns></returns>
        public int VCI_Receive(uint DeviceType, uint DeviceInd, uint CANInd, IntPtr pReceive, uint Len, Int32 WaitTime)
        {
            // WaitTime is handed to the driver as given; callers in CanHelper pass 100.
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_Receive(DeviceType, DeviceInd, CANInd, pReceive, Len, WaitTime);
            }
            return LoadCan2Dll.VCI_Receive(DeviceType, DeviceInd, CANInd, pReceive, Len, WaitTime);
        }

        /// <summary>
        /// 根据电脑枚举出来的USB口控制卡的数量
        /// </summary>
        /// <param name="pInfo1"></param>
        /// <returns></returns>
        public int VCI_FindUsbDevice(ref VCI_BOARD_INFO1 pInfo1)
        {
            // Both libraries use the same signature, so the structs must marshal the same way for
            // either one.
            if (m_devce.IsCANalyst_II)
            {
                return LoadCanDll.VCI_FindUsbDevice(ref pInfo1);
            }
            return LoadCan2Dll.VCI_FindUsbDevice(ref pInfo1);
        }



    }
}
