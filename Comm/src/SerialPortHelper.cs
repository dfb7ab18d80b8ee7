/*
 * Drives a device over a serial port through the IComm surface. SendData turns a BaseData request
 * into a Modbus RTU frame with EncodeCommand, EncodeWriteMore or EncodeWriteMore2, each closed
 * with Crc16.RsCrc, or into raw ASCII, and then writes it. Replies come back from ReadData, which
 * takes whatever bytes are already buffered; from SendAndRead, which discards, sends, waits and
 * reads; or from the DataReceived handler that raises ReciveData. Three lock objects keep a
 * writer, a synchronous exchange and the event handler from reading each other's bytes. The four
 * record-read methods send a fixed eight-byte request and poll until a marker appears or the line
 * stays silent.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Comm
{
    public class SerialPortHelper : IComm
    {
        public bool FLAG_BMS_DATA { get; set; }

        /// <summary>
        /// The caller supplies the port in the first constructor, and the other two create it.
        /// SendAndRead, ReciveData and the record reads use it without a null check, so it must be
        /// set.
        /// </summary>
        public SerialPort m_port;
        public bool AllowAutoReadData { get; set; }
        public bool IsConnected { get; set; }
        public string Err { get; set; }
        public string m_sn { get; set; }

        public SerialPortHelper(SerialPort port)
        {
            this.m_port = port;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="portName">端口</param>
        /// <param name="baudRate">波特率</param>
        public SerialPortHelper(string portName, int baudRate)
        {

            // In a constructor the field is still null here, so a new port is always created.
            if (m_port == null)
            {
                m_port = new SerialPort();
            }

            this.m_port.PortName = portName;
            this.m_port.BaudRate = baudRate;
            // Eight data bits and one stop bit are fixed. Only the name, the baud rate and, in the
            // next constructor, the parity vary.
            this.m_port.DataBits = 8;
            this.m_port.StopBits = StopBits.One;
            this.m_port.Parity = Parity.None;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="portName">端口</param>
        /// <param name="baudRate">波特率</param>
        public SerialPortHelper(string portName, int baudRate, int parity)
        {

            if (m_port == null)
            {
                m_port = new SerialPort();
            }

            this.m_port.PortName = portName;
            this.m_port.BaudRate = baudRate;
            this.m_port.DataBits = 8;
            this.m_port.StopBits = StopBits.One;
            // The int is cast straight to System.IO.Ports.Parity: 0 None, 1 Odd, 2 Even, 3 Mark, 4
            // Space.
            this.m_port.Parity = (Parity)parity;
        }

        /// <summary>
        /// LockerW serializes writes. LockerWR spans a whole send-wait-read, so the DataReceived
        /// handler cannot take that reply. LockerR guards the Read calls themselves.
        /// </summary>
        private readonly object LockerW = new object();
        private readonly object LockerWR = new object();
        private readonly object LockerR = new object();

        /// <summary>
        /// 连接串口
        /// </summary>
        /// <returns></returns>
        public bool Connection()
        {
            try
            {
                // An already open port, such as one passed in open, counts as connected without
                // being reopened.
                if (m_port.IsOpen == false)
                {
                    m_port.Open();
                }

                this.IsConnected = true;
            }
            catch (System.Exception er)
            {
                // Any open failure, such as a busy or missing port, gives false with its message in
                // Err.
                this.IsConnected = false;
                this.Err = er.Message;

            }

            return this.IsConnected;

        }

        /// <summary>
        /// 断开串口连接
        /// </summary>
        public bool Disconnection()
        {
            try
            {
                // Any exception from Close is swallowed and leaves IsConnected unchanged, so the
                // return tells whether the flag was cleared.
                this.m_port.Close();
                this.IsConnected = false;
            }
            catch
            {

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
            // Only the IsConnected flag is checked, not m_port.IsOpen, so Connection must have
            // succeeded first.
            if (m_port==null || IsConnected == false)
            {
                resulit.Data = "串口未设置 或未连接";
                resulit.IsErr = true;
                return resulit;
            }
            try
            {
                // The buffer is sized to the bytes already waiting. With none waiting, the read
                // has length zero, the result has an empty Buff, and this method sets no error.
                var buff = new byte[this.m_port.BytesToRead];

                lock (this.LockerR)
                {
                    this.m_port.Read(buff, 0, buff.Length);

                }

                resulit.Buff.AddRange(buff);
                

            }
            catch (Exception er)
            {
                // Failures such as a port closed underneath it come back both in the result and in
                // Err.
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

            if (this.m_port == null || this.IsConnected == false)
            {
                this.Err = "串口未设置 或未连接";
                return false;
            }

            try
            {
                BaseData cmd = new BaseData();
                // Each code maps to a function byte: 3 for READ and READ_MORE, 6 for WRITE and
                // SET_LEVEL, 9 for TEST and 16 for WRITE_MORE. An unlisted code leaves cmd empty,
                // so nothing is written and true is still returned.
                if (data.Code == CommCode.READ)
                {
                    // EncodeCommand's frame is the address, the function byte, the register high
                    // and low bytes, the value high and low bytes, then CRC low and high.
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
                    if (data.Buff.Count > 0)
                    {
                        // A non-empty Buff is sent as raw register bytes. Otherwise the text in
                        // Data is padded to fill data.data registers.
                        cmd = this.EncodeWriteMore2(16, data);
                    }
                    else
                    {
                        cmd = EncodeWriteMore((int)data.lmAddr, 16, data.rAddr, data.data, data.Data);
                    }
                }
                else if (data.Code == CommCode.READ_MORE)
                {
                    cmd = EncodeCommand((int)data.lmAddr, 3, data.rAddr, data.data);
                }
                else if (data.Code == CommCode.STRING)
                {
                    // STRING sends the ASCII bytes of Data with no address or CRC.
                    cmd = this.StrToBaseData(data.Data);
                }
                else if (data.Code == CommCode.DOWN_LOAD)
                {
                    // DOWN_LOAD writes the request's own Buff unchanged.
                    cmd = data;
                }

                lock (LockerW)
                {

                    this.m_port.Write(cmd.Buff.ToArray(), 0, cmd.Buff.Count);
                }

            }
            catch (Exception er)
            {
                // Encoder failures also end here as false with the message in Err, for example
                // when Convert.ToByte meets an address or byte count over 255.
                this.Err = er.Message;
                return false;
            }



            return true;
        }

        public BaseData SendAndRead(BaseData data, int WaitTime)
        {
            lock (LockerWR)
            {
                // Stale bytes are dropped first, so the later read holds only what arrived after
                // the send.
                m_port.DiscardInBuffer();
                // The send result is not checked here. A failed send still leads to the wait and
                // the read, and its reason is left in Err.
                SendData(data);
                // WaitTime is in milliseconds. Bytes arriving after it stay buffered for the next
                // read or for the handler.
                Thread.Sleep(WaitTime);
                return ReadData();
                
            }
            
        }

        private event ReadDataDelegate reciveData;

        /// <summary>
        /// The port's DataReceived handler is attached once for all subscribers and detached
        /// when the last one leaves. Any unsubscribe turns auto read off.
        /// </summary>
        public event ReadDataDelegate ReciveData
        {
            add
            {
                reciveData += value;
                this.m_port.DataReceived -= M_port_DataReceived;
                this.m_port.DataReceived += M_port_DataReceived;
            }
            remove
            {
                this.AllowAutoReadData = false;
                reciveData -= value;
                if (reciveData == null)
                {
                    this.m_port.DataReceived -= M_port_DataReceived;
                }
            }
        }

        private void M_port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The 50 ms pause lets the rest of a frame arrive, so one event more often carries a
            // whole reply rather than just its first bytes.
            Thread.Sleep(50);
            List<BaseData> list = new List<BaseData>();
            BaseData resulit = new BaseData();
            resulit.Type = DataType.R;
            try
            {
                byte[] buff;

                // Takes SendAndRead's lock and ReadData's, so a reply is not read here while a
                // synchronous read or send-and-read runs; the count is taken inside them.
                lock (this.LockerWR)
                lock (this.LockerR)
                {
                    buff = new byte[this.m_port.BytesToRead];
                    this.m_port.Read(buff, 0, buff.Length);
                }

                resulit.Buff.AddRange(buff);

            }
            catch (Exception er)
            {
                resulit.Data = er.Message;
                this.Err = er.Message;
                resulit.IsErr = true;
            }

            // A failed read still raises the event, with a one-item list whose entry has IsErr
            // set.
            list.Add(resulit);  //返回数据
            if (this.reciveData != null)
            {
                // Subscribers run on the port's event thread, after both locks have been released.
                this.reciveData(list);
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
            // The ushort cast keeps the low 16 bits, and X4 gives four hex digits that split into
            // a high and a low byte: 0x1234 gives 0x12 and 0x34, and -1 gives 0xFF and 0xFF.
            var rAddrStr = ((ushort)rAddr).ToString("X4");
            var rAddr_H = (byte)int.Parse(rAddrStr.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var rAddr_L = (byte)int.Parse(rAddrStr.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var dataStr = ((ushort)data).ToString("X4");
            var data_H = (byte)int.Parse(dataStr.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var data_L = (byte)int.Parse(dataStr.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

            byte CRCLow, CRCHigh;
            var cmd = new byte[8];
            // Convert.ToByte throws OverflowException for an address outside 0 to 255 rather than
            // truncating it.
            cmd[0] = Convert.ToByte(lmAddr);
            cmd[1] = Convert.ToByte(code);
            cmd[2] = rAddr_H;
            cmd[3] = rAddr_L;
            cmd[4] = data_H;
            cmd[5] = data_L;
            // The CRC covers the first six bytes. With address 1, code 3, register 0 and value 1,
            // the frame is 01 03 00 00 00 01 84 0A.
            Crc16.RsCrc(cmd, 6, out CRCLow, out CRCHigh);
            cmd[6] = CRCLow;
            cmd[7] = CRCHigh;
            BaseData baseData = new BaseData();
            baseData.Type = DataType.W;
            baseData.Buff.AddRange(cmd);
            return baseData;
        }

        /// <summary>
        /// n is the register count, and data is the text written into those registers at two ASCII
        /// characters per register.
        /// </summary>
        private BaseData EncodeWriteMore(int lmAddr, int code, int rAddr, int n, string data)
        {

            //数据加0
            var padCount = 2 * n - data.Length;
            // The text is padded with NUL characters to 2n, so n 3 and "AB" give "AB" plus four
            // NULs. Longer text is kept whole, so the byte count in cmd[6] can exceed 2n.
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

            byte CRCLow, CRCHigh;

            // The frame is seven header bytes, the payload and two CRC bytes.
            var cmd = new byte[7 + data.Length + 2];
            cmd[0] = Convert.ToByte(lmAddr);
            cmd[1] = Convert.ToByte(code);
            cmd[2] = rAddr_H;
            cmd[3] = rAddr_L;
            cmd[4] = n_H;
            cmd[5] = n_L;
            // A payload over 255 characters makes Convert.ToByte throw.
            cmd[6] = Convert.ToByte(data.Length);
            // ASCII gives one byte per character and replaces non-ASCII characters with '?', so
            // the payload length matches data.Length.
            var dataBytes = Encoding.ASCII.GetBytes(data);
            var j = 7;
            foreach (var a in dataBytes)
            {
                cmd[j] = a;
                j++;
            }
            Crc16.RsCrc(cmd, cmd.Length - 2, out CRCLow, out CRCHigh);
            cmd[cmd.Length - 2] = CRCLow;
            cmd[cmd.Length - 1] = CRCHigh;
            BaseData baseData = new BaseData();
            baseData.Type = DataType.W;
            baseData.Buff.AddRange(cmd);
            return baseData;
        }

        private BaseData EncodeWriteMore2(int code, BaseData cmd)
        {

            // The request's own lmAddr and rAddr are used; only the function code comes from the
            // caller.
            var rAddrStr = ((ushort)cmd.rAddr).ToString("X4");
            var rAddr_H = (byte)int.Parse(rAddrStr.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var rAddr_L = (byte)int.Parse(rAddrStr.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            // The register count is half the byte count rounded down, so five bytes give a
            // register count of 2 but a byte count of 5.
            var nStr = ((ushort)cmd.Buff.Count / 2).ToString("X4");
            var n_H = (byte)int.Parse(nStr.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            var n_L = (byte)int.Parse(nStr.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

            byte CRCLow, CRCHigh;
            var dataCmd = new byte[7 + cmd.Buff.Count + 2];
            dataCmd[0] = Convert.ToByte(cmd.lmAddr);
            dataCmd[1] = Convert.ToByte(code);
            dataCmd[2] = rAddr_H;
            dataCmd[3] = rAddr_L;
            dataCmd[4] = n_H;
            dataCmd[5] = n_L;
            dataCmd[6] = Convert.ToByte(cmd.Buff.Count);
            var j = 7;
            foreach (var a in cmd.Buff)
            {
                dataCmd[j] = a;
                j++;
            }
            Crc16.RsCrc(dataCmd, dataCmd.Length - 2, out CRCLow, out CRCHigh);
            dataCmd[dataCmd.Length - 2] = CRCLow;
            dataCmd[dataCmd.Length - 1] = CRCHigh;
            BaseData baseData = new BaseData();
            baseData.Type = DataType.W;
            baseData.Buff.AddRange(dataCmd);
            return baseData;
        }

        /// <summary>
        /// No framing or CRC is added.
        /// </summary>
        private BaseData StrToBaseData(string str)
        {
            BaseData baseData = new BaseData();
            baseData.Type = DataType.W;
            baseData.Buff.AddRange(Encoding.ASCII.GetBytes(str));
            return baseData;
        }

        public string 读告警_保护数据(int lmAddr, int delay, int timeOut)
        {
            var isOver = false;
            var dataStr = "";
            var code = (byte)0XDD;
            try
            {

                // The request is the address, the function byte, then bytes 01 to 06, the same six
                // bytes the loop below waits to see in the reply.
                var cmd = new byte[8] { (byte)lmAddr, code, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
                this.m_port.Write(cmd, 0, cmd.Length);
                // delay is in milliseconds before the first read.
                Thread.Sleep(delay);
                var timeOutCount = 0;
                while (!isOver)
                {
                    // Each pass takes only the bytes already buffered, so an empty pass adds "".
                    var data = new byte[this.m_port.BytesToRead];
                    this.m_port.Read(data, 0, data.Length);
                    var str = DataConvertUtils.byteToHexStr(data);
                    if (str == "")
                    {
                        // Empty passes are counted in a row, and any data resets the count. At 100
                        // ms per pass, timeOut * 10 empty passes is about timeOut seconds of
                        // silence, after which "" is returned and the collected data is dropped.
                        timeOutCount++;
                    }
                    else
                    {
                        timeOutCount = 0;
                    }
                    if (timeOutCount == timeOut * 10)
                    {
                        isOver = false;
                        return "";
                    }
                    dataStr += str;
                    // The loop ends once the collected hex contains 010203040506 somewhere after
                    // its first character.
                    if (dataStr.IndexOf("010203040506") > 0)
                    {
                        isOver = true;
                    }
                    Thread.Sleep(100);
                }
                return dataStr;
            }
            catch
            {

            }
            // Any exception, such as one from a closed port, also ends in "".
            return "";

        }

        public string 读充电数据(int lmAddr, int delay, int timeOut)
        {
            var isOver = false;
            var dataStr = "";
            // Same exchange as 读告警_保护数据, with function byte 0xCC.
            var code = (byte)0XCC;
            try
            {

                var cmd = new byte[8] { (byte)lmAddr, code, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
                this.m_port.Write(cmd, 0, cmd.Length);
                Thread.Sleep(delay);
                var timeOutCount = 0;
                while (!isOver)
                {
                    var data = new byte[this.m_port.BytesToRead];
                    this.m_port.Read(data, 0, data.Length);
                    var str = DataConvertUtils.byteToHexStr(data);
                    if (str == "")
                    {
                        timeOutCount++;
                    }
                    else
                    {
                        timeOutCount = 0;
                    }
                    if (timeOutCount == timeOut * 10)
                    {
                        isOver = false;
                        return "";
                    }
                    dataStr += str;
                    if (dataStr.IndexOf("010203040506") > 0)
                    {
                        isOver = true;
                    }
                    Thread.Sleep(100);
                }
                return dataStr;
            }
            catch
            {

            }
            return "";

        }


        /// <summary>
        /// 读充放电运行数据
        /// </summary>
        /// <param name="lmAddr"></param>
        /// <param name="delay"></param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        public string 读充放电运行数据(int lmAddr, int delay, int timeOut)
        {
            var isOver = false;
            var dataStr = "";
            // Same exchange as 读告警_保护数据, with function byte 0xEE.
            var code = (byte)0XEE;
            try
            {

                var cmd = new byte[8] { (byte)lmAddr, code, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
                this.m_port.Write(cmd, 0, cmd.Length);
                Thread.Sleep(delay);
                var timeOutCount = 0;
                while (!isOver)
                {
                    var data = new byte[this.m_port.BytesToRead];
                    this.m_port.Read(data, 0, data.Length);
                    var str = DataConvertUtils.byteToHexStr(data);
                    if (str == "")
                    {
                        timeOutCount++;
                    }
                    else
                    {
                        timeOutCount = 0;
                    }
                    if (timeOutCount == timeOut * 10)
                    {
                        isOver = false;
                        return "";
                    }
                    dataStr += str;
                    if (dataStr.IndexOf("010203040506") > 0)
                    {
                        isOver = true;
                    }
                    Thread.Sleep(100);
                }
                return dataStr;
            }
            catch
            {

            }
            return "";

        }


        /// <summary>
        /// 读充放电运行数据2
        /// </summary>
        /// <param name="lmAddr"></param>
        /// <param name="delay"></param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        public string 读充放电运行数据2(int lmAddr, int delay, int timeOut)
        {
            var isOver = false;
            var dataStr = "";
            // Same exchange as 读告警_保护数据, with function byte 0xAA.
            var code = (byte)0XAA;
            try
            {

                var cmd = new byte[8] { (byte)lmAddr, code, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
                this.m_port.Write(cmd, 0, cmd.Length);
                Thread.Sleep(delay);
                var timeOutCount = 0;
                while (!isOver)
                {
                    var data = new byte[this.m_port.BytesToRead];
                    this.m_port.Read(data, 0, data.Length);
                    var str = DataConvertUtils.byteToHexStr(data);
                    if (str == "")
                    {
                        timeOutCount++;
                    }
                    else
                    {
                        timeOutCount = 0;
                    }
                    if (timeOutCount == timeOut * 10)
                    {
                        isOver = false;
                        return "";
                    }
                    dataStr += str;
                    if (dataStr.IndexOf("010203040506") > 0)
                    {
                        isOver = true;
                    }
                    Thread.Sleep(100);
                }
                return dataStr;
            }
            catch
            {

            }
            return "";

        }
    }
}
