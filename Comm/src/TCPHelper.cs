/*
 * Drives a device through a TCP gateway using the IComm surface. Requests are encoded as the same
 * CRC-closed Modbus frames as on the serial line. Each frame is then sent as an ASCII text line
 * carrying it in hex along with the device serial number from m_sn; without m_sn the encoders
 * return null and SendData fails. Replies are read from the stream one byte at a time, either by
 * SendAndRead or by the single background loop that subscribing to ReciveData starts. SendAndRead
 * and that loop share LockerWR, and LockerTask guards the loop's start and stop flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Comm
{
    public class TCPHelper : IComm
    {
        public bool FLAG_BMS_DATA { get; set; }

        private TcpClient m_TcpClient;
        /// <summary>
        /// Starts true. RunTask sets it, and removing the last subscriber clears it, which stops
        /// the loop at its next check.
        /// </summary>
        public bool AllowAutoReadData { get; set; } = true;

        public bool IsConnected { get; set; }
        public string Err { get; set; }
        public string m_sn { get; set; }
        private string m_ip { get; set; }

        private int m_port { get; set; }

        public TCPHelper(string ip, int port)
        {
            this.m_ip = ip;
            this.m_port = port;
        }

        private readonly object LockerW = new object();
        private readonly object LockerWR = new object();
        private readonly object LockerTask = new object();

        /// <summary>
        /// 建立连接
        /// </summary>
        /// <returns></returns>
        public bool Connection()
        {
            try
            {
                // A fresh client is made on every connect; the previous one is closed first.
                this.m_TcpClient?.Close();
                this.m_TcpClient = new TcpClient();
                // Both values are in milliseconds: a write blocked for 10 s, or a read with
                // nothing for 30 s, throws and is reported as an error.
                this.m_TcpClient.SendTimeout = 10000;
                this.m_TcpClient.ReceiveTimeout = 30000;
                this.m_TcpClient.Connect(this.m_ip, this.m_port); //连接目标计算机
                this.IsConnected = true;
                // A reader loop that stopped with the last connection starts again.
                if (this.reciveData != null)
                {
                    RunTask();
                }
            }
            catch (System.Exception er)
            {
                this.Err = er.Message;
                this.IsConnected = false;
            }

            return this.IsConnected;

        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public bool Disconnection()
        {
            try
            {
                // With no client yet, ?. skips Close and the result is still true.
                this.m_TcpClient?.Close();
                this.IsConnected = false;
            }
            catch (Exception er)
            {
                this.Err = er.Message;
                // A failing Close keeps the flag set, so false is returned.
                this.IsConnected = true;
            }

            return !IsConnected;
        }

        /// <summary>
        /// 同步读取数据
        /// </summary>
        public BaseData ReadData()
        {

            BaseData resulit = new BaseData();
            resulit.Type = DataType.R;
            try
            {
                // Without a connected client this throws, and the error comes back in the result
                // instead of escaping.
                NetworkStream networkStream = this.m_TcpClient.GetStream();
                
                // The first Read blocks until a byte arrives or the receive timeout fires. The
                // loop then continues only while bytes are already buffered, so a reply still in
                // transit can be split across two reads.
                do
                {
                    byte[] bytes = new byte[1];
                    // A return of 0 means the peer closed the connection.
                    if (networkStream.Read(bytes, 0, bytes.Length) == 0)
                    {
                        this.IsConnected = false;
                        throw new Exception("连接已断开");
                    }
                    resulit.Buff.AddRange(bytes);
                } while (networkStream.DataAvailable);

            }
            catch (Exception er)
            {
                resulit.Data = er.Message;
                this.Err = er.Message;
                resulit.IsErr = true;
            }
            return resulit;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        public bool SendData(BaseData data)
        {

            try
            {
                BaseData cmd = new BaseData();
                // The mapping is the same as in the serial helper, except that WRITE_MORE always
                // encodes the text in Data and any unlisted code sends the request's Buff as is.
                if (data.Code == CommCode.READ)
                {
                    cmd = EncodeCommand((int)data.lmAddr, 3, data.rAddr, data.data); ;
                }
                else if (data.Code == CommCode.WRITE || data.Code == CommCode.SET_LEVEL)
                {
                    cmd = EncodeCommand((int)data.lmAddr, 6, data.rAddr, data.data);
                }
                else if (data.Code == CommCode.TEST)
                {
                    cmd = EncodeCommand((int)data.lmAddr, 9, data.rAddr, data.data);
                }
                else if (data.Code == CommCode.WRITE_MORE)
                {
                    cmd = EncodeWriteMore((int)data.lmAddr, 16, data.rAddr, data.data, data.Data);
                }
                else if (data.Code == CommCode.READ_MORE)
                {
                    cmd = EncodeCommand((int)data.lmAddr, 3, data.rAddr, data.data);
                }
                else if (data.Code == CommCode.STRING)
                {
                    cmd = this.StrToBaseData(data.Data);
                }
                else if (data.Code == CommCode.DOWN_LOAD)
                {
                    cmd = data;
                }
                else
                {
                    cmd = data;
                }

                // Only EncodeCommand and EncodeWriteMore return null, and only when m_sn is unset.
                // STRING, DOWN_LOAD and other codes send without it.
                if (cmd == null)
                {
                    this.Err = "未设置序列号";
                    return false;
                }

                lock (LockerW)
                {
                    // GetStream throws if the client is closed or not connected; that lands in the
                    // catch and gives false.
                    this.m_TcpClient.GetStream().Write(cmd.Buff.ToArray(), 0, cmd.Buff.Count);
                }


            }
            catch (Exception er)
            {
                this.Err = er.Message;
                return false;
            }

            return true;
        }

        public BaseData SendAndRead(BaseData cmd, int WaitTime)
        {
            lock (this.LockerWR)
            {
                // Unlike the serial helper, the input is not discarded first, so bytes left from
                // earlier can lead the reply. A failed send returns a new BaseData without
                // waiting.
                if (this.SendData(cmd) == false)
                {
                    return new BaseData();
                }
                Thread.Sleep(WaitTime);
                return this.ReadData();
            }

        }

        /// <summary>
        /// 编码读取与写入命令的指令
        /// </summary>        
        /// <param name="lmAddr">地址</param>
        /// <param name="code">功能码</param>
        /// <param name="rAddr">寄存器地址</param>
        /// <param name="data">数据</param>
        private BaseData EncodeCommand(int lmAddr, int code, int rAddr, int data)
        {
            // The null tells SendData to fail with its serial-number message.
            if (this.m_sn == null)
            {
                return null;
            }
            var rAddrStr = ((ushort)rAddr).ToString("X4");
            var rAddr_H = (byte)int.Parse(rAddrStr.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var rAddr_L = (byte)int.Parse(rAddrStr.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var dataStr = ((ushort)data).ToString("X4");
            var data_H = (byte)int.Parse(dataStr.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var data_L = (byte)int.Parse(dataStr.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);


            // Uses the same eight-byte layout as the serial frame, with the CRC over the first six
            // bytes.
            var cmd = new byte[] { Convert.ToByte(lmAddr), Convert.ToByte(code), rAddr_H, rAddr_L, data_H, data_L, 0, 0 };
            byte CRCLow, CRCHigh;
            Crc16.RsCrc(cmd, 6, out CRCLow, out CRCHigh);
            cmd[6] = CRCLow;
            cmd[7] = CRCHigh;

            var hexStr = DataConvertUtils.byteToHexStr(cmd);

            // The serial number is upper-cased and the frame inserted as uppercase hex: SN "ab12"
            // with frame 01 03 00 00 00 01 84 0A gives
            // "to_device:SN=AB12;Param=010300000001840A;$".
            var sendBuff = $"to_device:SN={m_sn.ToUpper()};Param={hexStr};$";
            BaseData baseData = new BaseData();
            baseData.Type = DataType.W;
            baseData.Buff.AddRange(Encoding.ASCII.GetBytes(sendBuff));
            return baseData;
        }

        private BaseData EncodeWriteMore(int lmAddr, int code, int rAddr, int n, string data)
        {
            if (this.m_sn == null)
            {
                return null;
            }

            //数据加0
            var padCount = 2 * n - data.Length;
            // Padding and the 255-byte limit on cmd[6] work as in the serial helper.
            for (int i = 0; i < padCount; i++)
            {
                data += "\0";
            }

            var rAddrStr = ((ushort)rAddr).ToString("X4");
            var rAddr_H = (byte)int.Parse(rAddrStr.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var rAddr_L = (byte)int.Parse(rAddrStr.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var nStr = ((ushort)n).ToString("X4");
            var n_H = (byte)int.Parse(nStr.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var n_L = (byte)int.Parse(nStr.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var cmd = new byte[7 + data.Length + 2];
            cmd[0] = Convert.ToByte(lmAddr);
            cmd[1] = Convert.ToByte(code);
            cmd[2] = rAddr_H;
            cmd[3] = rAddr_L;
            cmd[4] = n_H;
            cmd[5] = n_L;
            cmd[6] = Convert.ToByte(data.Length);
            var dataBytes = Encoding.ASCII.GetBytes(data);
            var j = 7;
            foreach (var a in  dataBytes)
            {
                cmd[j] = a;
                j++;
            }
            byte CRCLow, CRCHigh;
            Crc16.RsCrc(cmd, cmd.Length - 2, out CRCLow, out CRCHigh);
            cmd[cmd.Length - 2] = CRCLow;
            cmd[cmd.Length - 1] = CRCHigh;

            var hexStr = DataConvertUtils.byteToHexStr(cmd);

            var sendBuff = $"to_device:SN={m_sn.ToUpper()};Param={hexStr};$";

            BaseData baseData = new BaseData();
            baseData.Type = DataType.W;
            baseData.Buff.AddRange(Encoding.ASCII.GetBytes(sendBuff));
            return baseData;
        }

        /// <summary>
        /// Sent as is with no envelope, so it needs no serial number.
        /// </summary>
        private BaseData StrToBaseData(string str)
        {
            BaseData baseData = new BaseData();
            baseData.Type = DataType.W;
            baseData.Buff.AddRange(Encoding.ASCII.GetBytes(str));
            return baseData;
        }

        // The record reads are a serial-line command; the gateway has none of them.
        public string 读告警_保护数据(int lmAddr, int delay, int timeOut) => "";
        public string 读充电数据(int lmAddr, int delay, int timeOut) => "";
        public string 读充放电运行数据(int lmAddr, int delay, int timeOut) => "";
        public string 读充放电运行数据2(int lmAddr, int delay, int timeOut) => "";

        private event ReadDataDelegate reciveData;

        public event ReadDataDelegate ReciveData
        {
            add
            {
                this.reciveData += value;
                // One background reader loop serves every subscriber.
                RunTask();
            }
            remove
            {
                // The flag is cleared under LockerTask, so the loop's exit check and a concurrent
                // RunTask see the same state.
                lock (this.LockerTask)
                {
                    this.reciveData -= value;
                    if (this.reciveData == null)
                    {
                        // Removing one of several subscribers leaves the loop running.
                        this.AllowAutoReadData = false;
                    }
                }
            }
        }

        /// <summary>
        /// True from RunTask's start until the loop exits. Both sides change it only under
        /// LockerTask.
        /// </summary>
        private bool m_AutoReading;

        private void RunTask()
        {
            lock (this.LockerTask)
            {
                // This is set even while a loop is running, so a loop that was about to stop after
                // the last unsubscribe keeps going for the new subscriber.
                this.AllowAutoReadData = true;
                // A loop that is still running goes on, so only one is started.
                if (this.m_AutoReading)
                {
                    return;
                }
                this.m_AutoReading = true;
            }
            // Runs the loop asynchronously through the delegate's BeginInvoke, without waiting for
            // it.
            new Action(AutoReadData).BeginInvoke(null, null);
        }

        private void AutoReadData()
        {
            // The loop stops when the last subscriber leaves or the connection is lost;
            // Connection starts it again.
            while (true)
            {
                lock (this.LockerTask)
                {
                    // ReadData clears IsConnected when the peer closes, and Disconnection clears
                    // it too, so either one ends the loop here.
                    if (this.AllowAutoReadData == false || this.IsConnected == false)
                    {
                        this.m_AutoReading = false;
                        return;
                    }
                }

                // The 100000 poll timeout is in microseconds, so each idle pass lasts 100 ms
                // before the flags are checked again. Exceptions from polling, reading or a
                // subscriber are swallowed, and the loop moves on to its next check.
                try
                {
                    // Waits for data, or a close, outside the lock, then reads under SendAndRead's
                    // lock only if SendAndRead has not taken the bytes meanwhile.
                    if (this.m_TcpClient.Client.Poll(100000, SelectMode.SelectRead) == false)
                    {
                        continue;
                    }
                    List<BaseData> list = new List<BaseData>();
                    BaseData resulit;
                    lock (this.LockerWR)
                    {
                        if (this.m_TcpClient.Client.Poll(0, SelectMode.SelectRead) == false)
                        {
                            continue;
                        }
                        // On a closed connection this read gets 0 bytes, which clears IsConnected
                        // and ends the loop on the next pass.
                        resulit = ReadData();
                    }
                    // The event is raised after LockerWR is released, so SendAndRead on other
                    // threads is not held up while subscribers run.
                    list.Add(resulit);  //返回数据
                    if (this.reciveData != null)
                    {
                        this.reciveData(list);
                    }
                }
                catch
                {

                }


            }
        }
    }
}
