/*
 * Drives one channel of a CAN adapter: Connection opens, initialises and starts it, Disconnection
 * closes it, and SendData turns a BaseData command into frames according to its Code. Every native
 * call goes through a CanUtil bound to the device, and that CanUtil picks one of two driver
 * libraries. SendAndRead sends, waits the given milliseconds and then reads the reply, holding
 * LockerWR so that send-and-read pairs from different threads do not interleave. Subscribing to
 * ReciveData starts one background loop that polls the channel and hands each batch to every
 * handler, until the last handler is removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Comm
{
    /// <summary>
    /// Can帮助类
    /// </summary>
    public partial class CanHelper : IComm
    {
        public string m_sn { get; set; }                // 设备唯一标识码

        /// <summary>
        /// Copied from the device's DevType in the constructor and passed to every native call.
        /// </summary>
        public uint m_devtype;		            // Can设备类型

        public uint m_devind;		                // Can设备号码,此处前提该机器仅插了一个Can设备

        public uint m_canind;			            // Can通道索引
        public CanDevice m_device { get; set; }         // Can设备
        /// <summary>
        /// Must match an entry of CanUtil.BaudRateNames, since Connection looks up the timing bytes
        /// by this exact string; the constructor overwrites this default.
        /// </summary>
        public string m_baudRate = "125Kbps";

        /// <summary>
        /// Read on every pass of the polling loop, so a change takes effect on the next pass, which
        /// then also uses the 200 ms pause instead of 100 ms.
        /// </summary>
        public bool FLAG_BMS_DATA { get; set; }           // True：采集BMS的值

        /// <summary>
        /// SendAndRead takes LockerWR and then LockerW inside SendData, always in that order.
        /// </summary>
        private readonly object LockerW = new object();     // 线程锁：写入主从机数据
        private readonly object LockerWR = new object();    // 线程锁：读写主从机数据
        private readonly object LockerR = new object();     // 线程锁：读取主从机数据

        /// <summary>
        /// Set from the command's lmAddr on each SendData call, under LockerW.
        /// </summary>
        private uint m_lmAddr;                              // 本机设备主或从地址

        /// <summary>
        /// 构造函数：传入Can设备，打开Can设备
        /// </summary>
        /// <param name="device"></param>
        /// <param name="m_devind"></param>
        /// <param name="m_canind"></param>
        public CanHelper(CanDevice device, uint m_devind, uint m_canind, string m_baudRate)
        {
            // The CanUtil built here is bound to the same device, so its IsCANalyst_II flag
            // decides which driver library every later call reaches; nothing is opened until
            // Connection.
            this.m_device = device;
            this.m_devtype = device.DevType;
            this.m_devind = m_devind;
            this.m_canind = m_canind;
            this.m_baudRate = m_baudRate;
            m_can = new CanUtil(device);
        }

        /// <summary>
        /// Cleared when the last ReciveData handler is removed; the polling loop checks it at the
        /// start of each pass and exits once it is false.
        /// </summary>
        public bool AllowAutoReadData { get; set; }

        /// <summary>
        /// 是否连接上设备控制
        /// </summary>
        public bool IsConnected { get; set; }
        /// <summary>
        /// Holds the message of the most recent failure; successful calls do not clear it.
        /// </summary>
        public string Err { get; set; }

        /// <summary>
        /// 连接设备
        /// </summary>
        public bool Connection()
        {
            // A result of -1 means the device is off-line and 0 means the call failed; the same
            // pair is checked after each native step.
            try
            {
                // 1.打开设备
                int reSult = m_can.VCI_OpenDevice(m_devtype, m_devind, 0);
                if (reSult == -1)
                {
                    Err = "CAN device off-lien!";
                    return IsConnected = false;
                }
                if (reSult == 0)
                {
                    Err = "CAN Open failed!";

                    return IsConnected = false;
                }
                // 2.初始化CAN
                VCI_INIT_CONFIG vci_config;
                vci_config = new VCI_INIT_CONFIG();
                //  After setting the acceptance code register, Only the received messages with this ID will be received
                vci_config.AccCode = Convert.ToUInt32("0x00000000", 16);

                //  When the value of the navigation code register is 0xffffffff, all messages can be received 
                vci_config.AccMask = Convert.ToUInt32("0xFFFFFFFF", 16);

                // An unknown m_baudRate makes SetTiming index before the start of its table, and
                // that IndexOutOfRangeException is not caught here, because only
                // UnauthorizedAccessException is.
                this.m_can.SetTiming(m_baudRate, out byte Timing0, out byte Timing1);
                vci_config.Timing0 = Timing0;
                vci_config.Timing1 = Timing1;

                // 单滤波
                vci_config.Filter = 1;

                // 正常模式：0（正常模式），1（只听模式）2（自发自收模式）
                vci_config.Mode = 0;

                // Open, init and start must run in this order; a failed init or start closes the
                // opened device before it returns.
                reSult = m_can.VCI_InitCAN(m_devtype, m_devind, m_canind, ref vci_config);
                if (reSult == -1)
                {
                    Err = "CAN device off-lien!";

                    return IsConnected = false;
                }
                if (reSult == 0)
                {
                    Err = "CAN initialization failed!";
                    m_can.VCI_CloseDevice(m_devtype, m_devind);
                    return IsConnected = false;
                }

                // 3.启动
                reSult = m_can.VCI_StartCAN(m_devtype, m_devind, m_canind);
                if (reSult == -1)
                {
                    Err = "CAN device off-lien!";

                    return IsConnected = false;
                }
                if (reSult == 0)
                {
                    Err = "CAN start failed!";
                    m_can.VCI_CloseDevice(m_devtype, m_devind);
                    return IsConnected = false;
                }

                // 成功
                return IsConnected = true;
            }
            catch (UnauthorizedAccessException)
            {
                return IsConnected = false;
            }
        }

        /// <summary>
        /// 断开设备
        /// </summary>
        public bool Disconnection()
        {
            // IsConnected is cleared only when the close succeeds.
            int reSult = m_can.VCI_CloseDevice(m_devtype, m_devind);

            if (reSult == -1)
            {
                Err = "CAN device off-lien!";
                return false;
            }
            if (reSult == 0)
            {
                Err = "CAN close failed!";
                return false;
            }

            IsConnected = false;
            return true;
        }

        private CanUtil m_can;

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="sendobj"></param>
        /// <returns></returns>
        private bool SendData(VCI_CAN_OBJ sendobj)
        {
            // Exactly one frame is sent, so success is a return of 1; any other unexpected value
            // also returns false but leaves Err unchanged.
            int reSult = m_can.VCI_Transmit(m_devtype, m_devind, m_canind, ref sendobj, 1);

            if (reSult == 1)
            {
                return true;
            }
            if (reSult == -1)
            {
                Err = "CAN device off-lien!";
                return false;
            }
            if (reSult == 0)
            {
                Err = "CAN send failed!";
                return false;
            }
            return false;
        }

        /// <summary>
        /// 发送数据->普通而已
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SendData(BaseData data)
        {
            try
            {
                // LockerW keeps two threads that send at once from mixing m_lmAddr and their
                // transmitted frames.
                lock (LockerW)
                {
                    this.m_lmAddr = data.lmAddr;

                    // READ, WRITE and TEST become one register frame, READ_MORE and DOWN_LOAD one
                    // encoded frame each, and WRITE_MORE and SET_LEVEL send through their own
                    // methods; any other code falls through to false.
                    if (data.Code == CommCode.READ || data.Code == CommCode.WRITE || data.Code == CommCode.TEST)
                    {
                        return SendData(EncodeData(data));
                    }
                    else if (data.Code == CommCode.READ_MORE)
                    {
                        return SendData(读多个寄存器(data));
                    }
                    else if (data.Code == CommCode.WRITE_MORE)
                    {
                        return 写多个寄存器(data);
                    }
                    else if (data.Code == CommCode.SET_LEVEL)
                    {
                        return WriteLevelData(data);
                    }
                    else if (data.Code == CommCode.DOWN_LOAD)
                    {
                        return SendData(EncodeDownLoadCmd(data));
                    }

                }
                return false;
            }
            catch (Exception ex)
            {
                // Encoding or driver exceptions become a false result with the message in Err.
                Err = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 判断读出来的数据是否是想要的从机数据
        /// </summary>
        /// <param name="data">CAN ID的最低位</param>
        /// <param name="index">从机ID</param>
        /// <returns></returns>
        private bool IsOK(byte data, int index)
        {
            // The top two bits of the ID's low byte form a group: groups 0 and 3 are accepted for
            // any slave, and groups 1 and 2 only when the low six bits equal index. For example
            // 0x45 is group 1 with address 5 and matches only index 5, while 0xC2 is group 3 and
            // matches any index.
            byte frameGroup = (byte)(data >> 6);
            if (frameGroup == 0 || frameGroup == 3)
            {
                return true;
            }
            if ((data & 0x3F) == index)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 读多个CAN包
        /// </summary>
        /// <param name="Count"></param>
        /// <returns></returns>
        private List<VCI_CAN_OBJ> ReadDataList(int Count)
        {
            // Makes Count receive passes, each after a 30 ms pause, and appends every frame
            // returned; a pass with no frames adds nothing, and on an exception the frames
            // gathered so far are returned.
            List<VCI_CAN_OBJ> lisObj = new List<VCI_CAN_OBJ>();

            try
            {
                lock (LockerR)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        System.Threading.Thread.Sleep(30);
                        uint DataCount = 2500;//最大的数据个数

                        // Each pass allocates room for 2500 frames and frees it after copying them
                        // out.
                        IntPtr pt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VCI_CAN_OBJ)) * (Int32)DataCount);
                        int reSult = m_can.VCI_Receive(m_devtype, m_devind, m_canind, pt, DataCount, 100);
                        if (reSult != 0)
                        {
                            // A result of -1 passes the nonzero test, but j is never below it, so
                            // it adds no frames.
                            for (uint j = 0; j < reSult; j++)
                            {
                                // Frames lie back to back in the unmanaged buffer, so frame j
                                // starts j structure sizes past pt.
                                VCI_CAN_OBJ obj = (VCI_CAN_OBJ)Marshal.PtrToStructure((IntPtr)(((Int32)pt) + j * Marshal.SizeOf(typeof(VCI_CAN_OBJ))), typeof(VCI_CAN_OBJ));

                                lisObj.Add(obj);
                            }
                        }

                        Marshal.FreeHGlobal(pt);
                    }

                    return lisObj;
                }

            }
            catch (Exception ex)
            {
                Err = ex.Message;
                return lisObj;
            }
        }

        /// <summary>
        /// 发送和读写数据
        /// </summary>
        /// <param name="cmd">命令</param>
        /// <param name="WaitTime">等待时间</param>
        /// <returns></returns>
        public BaseData SendAndRead(BaseData cmd, int WaitTime)
        {
            lock (LockerWR)
            {
                if (cmd.Code == CommCode.DOWN_LOAD)
                {
                    return DownLoad(cmd, WaitTime);
                }
                else
                {
                    // The send result is not checked; the reply is read after WaitTime
                    // milliseconds whether or not the frame went out.
                    SendData(cmd);
                    Thread.Sleep(WaitTime);
                  
                    return ReadData();
                }
            }
        }

        /// <summary>
        /// 设置主机的报警等级
        /// </summary>
        /// <param name="baseData"></param>
        /// <returns></returns>
        private bool WriteLevelData(BaseData baseData)
        {
            VCI_CAN_OBJ obj = SetLevelEncodeData(baseData);
            return SendData(obj);
        }

        private BaseData DownLoad(BaseData data, int WaitTime)
        {
            // Follows the same send, wait and read sequence as SendAndRead, but the reply is
            // scanned by ReadDownLoad.
            VCI_CAN_OBJ objData = EncodeDownLoadCmd(data);
            SendData(objData);
            System.Threading.Thread.Sleep(WaitTime);
            return ReadDownLoad();
        }

        private unsafe BaseData ReadDownLoad()
        {
            BaseData data = new BaseData();
            try
            {

                // One receive of up to 2000 frames, waiting 100 for data.
                uint DataCount = 2000;//最大的数据个数

                IntPtr pt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VCI_CAN_OBJ)) * (Int32)DataCount);
                long reSult = m_can.VCI_Receive(m_devtype, m_devind, m_canind, pt, DataCount, 100);
                // The driver buffer is emptied right after reading, so leftover frames do not
                // appear in the next read.
                m_can.VCI_ClearBuffer(m_devtype, m_devind, m_canind);

                VCI_CAN_OBJ obj = new VCI_CAN_OBJ();
                for (uint j = 0; j < reSult; j++)
                {
                    obj = (VCI_CAN_OBJ)Marshal.PtrToStructure((IntPtr)(((Int32)pt) + j * Marshal.SizeOf(typeof(VCI_CAN_OBJ))), typeof(VCI_CAN_OBJ));

                    // Only frames with ID 0x87e count: the scan stops at the first one whose first
                    // data byte is 0x01, otherwise the last such frame's byte is kept, and if
                    // there are none the returned BaseData keeps its defaults.
                    if (obj.ID == 0x87e)
                    {
                        data.lmAddr = obj.ID;
                        data.data = obj.Data[0];

                        if (data.data == 0x01)
                            break;
                    }
                }

                Marshal.FreeHGlobal(pt);
            }
            catch (Exception ex)
            {
                // Failure is reported inside the result rather than thrown.
                data.IsErr = true;
                data.Data = ex.Message;
            }

            return data;
        }

        /// <summary>
        /// 编码
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private VCI_CAN_OBJ EncodeData(BaseData data)
        {
            // frameType stays 0 for any other code, though SendData routes only READ, WRITE and
            // TEST here; for example a READ becomes frame type 0x02 with the command's lmAddr,
            // rAddr and data.
            int frameType = 0;
            int lmAddr = (int)data.lmAddr;
            int rAddr = data.rAddr;
            int sendData = data.data;

            if (data.Code == CommCode.READ) //UI发送读数据的命令(读设定值和读目前值都是采用读寄存器的命令)
            {
                frameType = 0x02;
            }
            else if (data.Code == CommCode.WRITE) //UI发送写数据的命令
            {
                frameType = 0x01;
            }
            else if (data.Code == CommCode.TEST)
            {
                frameType = 0x09;
            }

            return EncodeData(lmAddr, frameType, rAddr, sendData);
        }
        /// <summary>
        /// One polling loop serves every handler; it stops when the last handler is removed.
        /// </summary>
        public event ReadDataDelegate ReciveData
        {
            add
            {
                // Every add calls RunTask, which re-arms AllowAutoReadData and starts a loop only
                // if none is running.
                reciveData += value;
                RunTask();
            }
            remove
            {
                // The emptiness test and the clearing of AllowAutoReadData share LockerTask with
                // the loop's exit check, so a handler added meanwhile is never left without a
                // running loop.
                lock (LockerTask)
                {
                    reciveData -= value;
                    if (reciveData == null)
                    {
                        AllowAutoReadData = false;
                    }
                }
            }
        }


        /// <summary>
        /// Backing handler list; the polling loop invokes it with each batch.
        /// </summary>
        private event ReadDataDelegate reciveData;

        private readonly object LockerTask = new object();  // 线程锁：启动与停止读取循环
        /// <summary>
        /// Set and cleared only under LockerTask: by RunTask when it starts the loop and by the
        /// loop when it exits.
        /// </summary>
        private bool m_AutoReading;                         // 读取循环正在运行

        private void RunTask()
        {
            lock (LockerTask)
            {
                AllowAutoReadData = true;
                // A loop that is still running goes on, so only one is started.
                if (m_AutoReading)
                {
                    return;
                }
                m_AutoReading = true;
            }
            // The loop runs on a thread-pool thread through the delegate's BeginInvoke, and
            // nothing waits for it.
            new Action(AutoReadData).BeginInvoke(null, null);
        }

        private void AutoReadData()
        {
            while (true)
            {
                // Because the flag check and the clearing of m_AutoReading happen under one lock,
                // RunTask either sees the loop still running, and that loop then sees the flag set
                // again, or it starts a new loop.
                lock (LockerTask)
                {
                    if (AllowAutoReadData == false)
                    {
                        m_AutoReading = false;
                        return;
                    }
                }
                List<BaseData> allCANData;
                if (FLAG_BMS_DATA)
                {
                    allCANData = ReadBMSData();
                }
                else
                {
                    allCANData = ReadData2();
                }


                // A handler that throws does not end the one loop the other handlers share.
                try
                {
                    // Handlers run on the loop's thread and all receive the same list object.
                    reciveData?.Invoke(allCANData);
                }
                catch
                {
                }

                if (FLAG_BMS_DATA)
                {
                    // The pause ends each pass, so a cleared flag is noticed only at the start of
                    // the next pass, after this pause.
                    Thread.Sleep(200);
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
