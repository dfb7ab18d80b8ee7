using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Comm
{
    /// <summary>
    /// CanHelper 的编码与读取部分.
    /// 寄存器请求帧 (扩展帧): ID = (帧类型 &lt;&lt; 8) | 0x40 | 从机地址(低 6 位), 帧类型 0x02 读,
    /// 0x01 写, 0x09 测试, 0x10 写多个寄存器; 数据 = 寄存器高, 寄存器低, 数据高, 数据低 (写多个寄存器:
    /// 寄存器高, 寄存器低, 然后至多 6 个数据字节, 每帧 3 个寄存器).
    /// 从机应答: ID 低字节 = 0x80 | 从机地址 (IsOK 的类别 2), 数据 = 依次的寄存器值 (高字节在前).
    /// </summary>
    public unsafe partial class CanHelper
    {
        /// <summary>
        /// 编码一个请求帧
        /// </summary>
        public VCI_CAN_OBJ EncodeData(int lmAddr, int frameType, int rAddr, int data)
        {
            byte[] bytes = { (byte)(rAddr >> 8), (byte)rAddr, (byte)(data >> 8), (byte)data };
            return NewRequest(frameType, lmAddr, bytes);
        }

        /// <summary>
        /// 读 data.data 个寄存器, 从 data.rAddr 开始
        /// </summary>
        public VCI_CAN_OBJ 读多个寄存器(BaseData data)
        {
            return EncodeData((int)data.lmAddr, 0x02, data.rAddr, data.data);
        }

        /// <summary>
        /// 写 data.data 个寄存器: Buff, 或 Data 的 ASCII 补 0 到 2·n 字节
        /// </summary>
        public bool 写多个寄存器(BaseData data)
        {
            List<byte> payload = data.Buff.Count > 0 ? data.Buff : Encoding.ASCII.GetBytes(data.Data.PadRight(2 * data.data, '\0')).ToList();
            bool ok = true;
            for (int i = 0; i < payload.Count; i += 6)
            {
                int rAddr = data.rAddr + i / 2;
                List<byte> bytes = new List<byte> { (byte)(rAddr >> 8), (byte)rAddr };
                bytes.AddRange(payload.Skip(i).Take(6));
                ok &= SendData(NewRequest(0x10, (int)data.lmAddr, bytes));
            }
            return ok;
        }

        /// <summary>
        /// 写一个报警等级值
        /// </summary>
        public VCI_CAN_OBJ SetLevelEncodeData(BaseData data)
        {
            return EncodeData((int)data.lmAddr, 0x01, data.rAddr, data.data);
        }

        /// <summary>
        /// 下载命令: ID = lmAddr (扩展帧 when it does not fit 11 bits), 数据 = Buff (0..8 字节)
        /// </summary>
        public VCI_CAN_OBJ EncodeDownLoadCmd(BaseData data)
        {
            return NewFrame(data.lmAddr, data.Buff, data.lmAddr > 0x7FF);
        }

        /// <summary>
        /// 请求帧 (扩展帧): ID = (帧类型 &lt;&lt; 8) | 0x40 | 从机地址(低 6 位)
        /// </summary>
        private VCI_CAN_OBJ NewRequest(int frameType, int lmAddr, IList<byte> bytes)
        {
            return NewFrame((uint)((frameType << 8) | 0x40 | (lmAddr & 0x3F)), bytes, true);
        }

        private VCI_CAN_OBJ NewFrame(uint id, IList<byte> bytes, bool extended)
        {
            VCI_CAN_OBJ obj = new VCI_CAN_OBJ();
            obj.ID = id;
            obj.ExternFlag = (byte)(extended ? 1 : 0);
            obj.DataLen = (byte)Math.Min(bytes.Count, 8);
            for (int i = 0; i < obj.DataLen; i++)
            {
                obj.Data[i] = bytes[i];
            }
            return obj;
        }

        private static List<byte> FrameBytes(VCI_CAN_OBJ obj)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < obj.DataLen && i < 8; i++)
            {
                bytes.Add(obj.Data[i]);
            }
            return bytes;
        }

        private static BaseData ToBaseData(VCI_CAN_OBJ obj)
        {
            BaseData data = new BaseData();
            data.Type = DataType.R;
            data.lmAddr = obj.ID;
            data.Buff = FrameBytes(obj);
            data.Data = $"ID:0x{obj.ID:X8} Len:{obj.DataLen} Data:{data.DataHex}";
            return data;
        }

        /// <summary>
        /// 读取上一个请求的应答: 本从机各帧的数据字节, 按到达顺序
        /// </summary>
        public BaseData ReadData()
        {
            BaseData result = new BaseData();
            result.Type = DataType.R;
            try
            {
                foreach (VCI_CAN_OBJ obj in ReadDataList(1))
                {
                    if (IsOK((byte)obj.ID, (int)m_lmAddr))
                    {
                        result.Buff.AddRange(FrameBytes(obj));
                    }
                }
            }
            catch (Exception ex)
            {
                result.IsErr = true;
                result.Data = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 收到的每一帧
        /// </summary>
        public List<BaseData> ReadData2()
        {
            return ReadDataList(1).Select(ToBaseData).ToList();
        }

        /// <summary>
        /// 收到的 BMS 广播帧 (ID 第 24-28 位 = 26)
        /// </summary>
        public List<BaseData> ReadBMSData()
        {
            return ReadDataList(1).Where(obj => ((obj.ID >> 24) & 0x1F) == 26).Select(ToBaseData).ToList();
        }

        public string 读告警_保护数据(int lmAddr, int delay, int timeOut) => ReadRecords(lmAddr, 0xDD, delay, timeOut);
        public string 读充电数据(int lmAddr, int delay, int timeOut) => ReadRecords(lmAddr, 0xCC, delay, timeOut);
        public string 读充放电运行数据(int lmAddr, int delay, int timeOut) => ReadRecords(lmAddr, 0xEE, delay, timeOut);
        public string 读充放电运行数据2(int lmAddr, int delay, int timeOut) => ReadRecords(lmAddr, 0xAA, delay, timeOut);

        /// <summary>
        /// 读记录: 与串口相同的命令 (lmAddr, code, 01..06) 作一个请求帧发送, 然后每 100 ms 收集本从机应答的
        /// 十六进制, 直到 010203040506 跟在其它数据之后; timeOut * 10 次空读后返回 ""
        /// </summary>
        private string ReadRecords(int lmAddr, byte code, int delay, int timeOut)
        {
            try
            {
                lock (LockerW)
                {
                    this.m_lmAddr = (uint)lmAddr;
                    byte[] cmd = { (byte)lmAddr, code, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
                    if (!SendData(NewRequest(code, lmAddr, cmd)))
                    {
                        return "";
                    }
                }
                Thread.Sleep(delay);
                string dataStr = "";
                int timeOutCount = 0;
                while (true)
                {
                    string str = ReadData().DataHex;
                    timeOutCount = str == "" ? timeOutCount + 1 : 0;
                    if (timeOutCount == timeOut * 10)
                    {
                        return "";
                    }
                    dataStr += str;
                    if (dataStr.IndexOf("010203040506") > 0)
                    {
                        return dataStr;
                    }
                    Thread.Sleep(100);
                }
            }
            catch
            {
            }
            return "";
        }
    }
}
