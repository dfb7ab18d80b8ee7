/*
 * Runs a firmware update for a list of device serial numbers and sends each step as a framed
 * message through an event aggregator. A chosen binary file is read into memory and split into
 * 1024-byte blocks. Each SerialNumberItem then moves through the steps A0, A1, A2 (one frame per
 * block, numbered by Id) and A3. Every outgoing frame is built from the ASCII prefix
 * "SUPDATE:"+SN, a command block and a two-byte Crc16.RsCrc checksum, then hex-encoded, wrapped as
 * "SUPDATE:SN=…;Param=…;$" and published as SendData tagged with ControlID. The public 接收到A0–A3
 * handlers take the replies: they either advance the item's Step or Id and call ExecuteFun again,
 * or stop its timer and clear CanDo. An item's TimeOut event either resends the current frame
 * through ExecuteFun or, for a stopped item, calls IsCompleted, which turns the Can-prefixed
 * button flags back on once every item is done.
 */
using Comm;
using Ginkgo.Bean;
using DALTANO.Bean;
using Microsoft.Win32;
using Newtonsoft.Json;
using Stylet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DALTANO.Views
{
    public class RemoteUpdateViewModel : Screen
    {
        /// <summary>
        /// 主机控件的查询码
        /// 使用guid即可
        /// </summary>
        private string controlID;//

        /// <summary>
        /// 主机控件的查询码
        /// </summary>
        public string ControlID
        {
            get { return this.controlID; }
            set
            {
                // An unchanged value returns early so no PropertyChanged is raised; every property
                // setter in this class follows the same pattern.
                if (string.Equals(this.controlID, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.controlID = value;
                this.OnPropertyChanged(nameof(this.ControlID));
            }
        }

        /// <summary>
        /// 事件聚合
        /// </summary>
        private IEventAggregator eventAggregator;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="eventAggregator"></param>
        public RemoteUpdateViewModel(IEventAggregator eventAggregator)
        {
            // The "N" format gives 32 hex digits without hyphens. Each view model instance gets
            // its own id, and every SendData it publishes carries this id.
            ControlID =  Guid.NewGuid().ToString("N");
            this.eventAggregator = eventAggregator;
        }

        /// <summary>
        /// 文件数据
        /// </summary>
        private byte[] buffer;

        /// <summary>
        /// Length in bytes of the most recently loaded file, set by OpenFile.
        /// </summary>
        private long fileSize;

        /// <summary>
        /// Number of 1024-byte blocks in the loaded file, rounded up. It is also the Id of the last
        /// A2 frame.
        /// </summary>
        private long total;
        /// <summary>
        /// 文件大小
        /// </summary>
        public long FileSize
        {
            get
            {
                return fileSize;
            }
            set
            {
                if (fileSize == value)
                {
                    return;
                }
                fileSize = value;
                this.OnPropertyChanged(nameof(this.FileSize));
            }
        }

    


        /// <summary>
        /// 分块总和
        /// </summary>
        public long Total
        {
            get
            {
                return total;
            }
            set
            {
                if (total == value)
                {
                    return;
                }
                total = value;
                this.OnPropertyChanged(nameof(this.Total));
            }
        }

        /// <summary>
        /// 文件地址
        /// </summary>
        private string file_BMS;

        /// <summary>
        /// 文件地址
        /// </summary>
        public string File_BMS
        {
            get { return this.file_BMS; }
            set
            {
                if (string.Equals(this.file_BMS, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.file_BMS = value;
                this.OnPropertyChanged(nameof(this.File_BMS));
            }
        }

        /// <summary>
        /// 选择文件按钮启用
        /// </summary>
        private bool canSelectedFile = true;

        /// <summary>
        /// 选择文件启用
        /// </summary>
        public bool CanSelectedFile
        {
            get
            {
                return canSelectedFile;
            }
            set
            {
                if (canSelectedFile == value)
                {
                    return;
                }
                canSelectedFile = value;
                this.OnPropertyChanged(nameof(this.CanSelectedFile));
            }
        }

        public void SelectedFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "选择要更新的文件";
            openFileDialog.Filter = "bin文件|*.bin|所有文件|*.*";
            // The file is read on a worker thread so the dialog's caller returns at once. File_BMS
            // is assigned before the read begins.
            if (openFileDialog.ShowDialog().Value)
            {
                File_BMS = openFileDialog.FileName;
                Task.Run(() =>
                {
                    OpenFile(File_BMS);
                });
            }
        }

        /// <summary>
        /// Reads the whole file into buffer, then sets FileSize and Total as the ceiling of
        /// FileSize/1024. For example, a 2500-byte file gives 2500/1024 = 2 with a remainder of
        /// 452, so Total becomes 3.
        /// </summary>
        private void OpenFile(string path)
        {
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            // Replaces any previously loaded data. Every frame builder and the A2 slicing in
            // ExecuteFun read this field.
            buffer = new byte[fileStream.Length];
            fileStream.Read(buffer, 0, buffer.Length);
            this.FileSize = fileStream.Length;
            this.Total = FileSize / 1024;
            if (FileSize % 1024 > 0)
            {
                this.Total++;
            }

            // An empty file leaves Total at 0, so this method does not turn CanStarUpdate on for
            // it.
            if(Total>0)
            {
                CanStarUpdate = true;
            }
            fileStream.Close();
        }

        /// <summary>
        /// Builds the A0 frame. The 11 command bytes are 0xA0, 0x08, a zero byte, then Total as two
        /// bytes low first, then the CRC of the whole firmware, then the firmware length as four
        /// bytes low first. For Total 3 and 2500 bytes, the Total bytes are 03 00 and the length
        /// bytes are C4 09 00 00.
        /// </summary>
        private void 发送A0桢(string SN)
        {
            // The ASCII prefix with the serial is part of the CRC-covered bytes. It is hex-encoded
            // together with the rest of the frame.
            byte[] headBuffer = Encoding.ASCII.GetBytes("SUPDATE:" + SN);

            byte[] sendBuffer = new byte[] { 0xA0, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Only the low 16 bits of Total go into the frame.
            sendBuffer[3] = (byte)(Total & 0xFF);
            sendBuffer[4] = (byte)((Total >> 8) & 0xFF);

            //计算BMS固件数据CRC校验码
            byte crc1;
            byte crc2;
            // This checksum covers the firmware data alone, not the frame.
            Crc16.RsCrc(buffer, buffer.Length, out crc1, out crc2);
            sendBuffer[5] = crc1;
            sendBuffer[6] = crc2;


            sendBuffer[7] = (byte)(buffer.Length & 0xFF);
            sendBuffer[8] = (byte)((buffer.Length >> 8) & 0xFF);
            sendBuffer[9] = (byte)((buffer.Length >> 16) & 0xFF);
            sendBuffer[10] = (byte)((buffer.Length >> 24) & 0xFF);

            // The two extra bytes at the end hold the frame CRC.
            byte[] buff = new byte[headBuffer.Length + sendBuffer.Length+2];

            headBuffer.CopyTo(buff, 0);
            sendBuffer.CopyTo(buff, headBuffer.Length);

            // The frame CRC covers everything except its own two slots. crc1 is written to the
            // second-to-last byte and crc2 to the last.
            Crc16.RsCrc(buff, buff.Length - 2, out crc1, out crc2);
            buff[buff.Length - 1] = crc2;
            buff[buff.Length - 2] = crc1;

            string str = DataConvertUtils.byteToHexStr(buff);
            // The hex text is placed after an "SN=" field and ends with "$". This outer string is
            // the form the aggregator delivers.
            str = "SUPDATE:SN=" + SN + ";Param=" + str + ";$";

            SendData sendData = new SendData(ControlID, str);
            // Hands the frame to whatever subscribes to SendData on the aggregator. This method
            // does not wait for a reply; replies arrive through 接收到A0.
            eventAggregator.Publish(sendData);
        }

        /// <summary>
        /// Same layout as the A0 frame except for the first command byte 0xA1. The device receives
        /// the block count, firmware CRC and length a second time.
        /// </summary>
        private void 发送A1桢(string SN)
        {
            byte[] headBuffer = Encoding.ASCII.GetBytes("SUPDATE:" + SN);

            byte[] sendBuffer = new byte[] { 0xA1, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            sendBuffer[3] = (byte)(Total & 0xFF);
            sendBuffer[4] = (byte)((Total >> 8) & 0xFF);

            //计算BMS固件数据CRC校验码
            byte crc1;
            byte crc2;
            Crc16.RsCrc(buffer, buffer.Length, out crc1, out crc2);
            sendBuffer[5] = crc1;
            sendBuffer[6] = crc2;


            sendBuffer[7] = (byte)(buffer.Length & 0xFF);
            sendBuffer[8] = (byte)((buffer.Length >> 8) & 0xFF);
            sendBuffer[9] = (byte)((buffer.Length >> 16) & 0xFF);
            sendBuffer[10] = (byte)((buffer.Length >> 24) & 0xFF);

            byte[] buff = new byte[headBuffer.Length + sendBuffer.Length+2];

            headBuffer.CopyTo(buff, 0);
            sendBuffer.CopyTo(buff, headBuffer.Length);

            Crc16.RsCrc(buff, buff.Length - 2, out crc1, out crc2);
            buff[buff.Length - 1] = crc2;
            buff[buff.Length - 2] = crc1;

            string str = DataConvertUtils.byteToHexStr(buff);
            str = "SUPDATE:SN=" + SN + ";Param=" + str + ";$";

            SendData sendData = new SendData(ControlID, str);
            eventAggregator.Publish(sendData);
        }

      

        /// <summary>
        /// Builds one A2 data frame: the prefix, the five command bytes 0xA2, the length and the
        /// id, then len data bytes, then the two-byte frame CRC. For the last 452-byte block of a
        /// 2500-byte file, the length field is 454, written as C6 01.
        /// </summary>
        private void 发送文件桢(string SN, byte[] buffer,int len,int id)
        {
           byte[] headBuffer = Encoding.ASCII.GetBytes("SUPDATE:" + SN);
            //发送数据


            string lenHex = ((UInt16)(len+2)).ToString("X4");
            // The length field is len+2, split through a 4-digit hex string. For len=1024 the
            // string is "0402", so lenHigh=0x04 and lenLow=0x02.
            byte lenHigh = (byte)Int32.Parse(lenHex.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            byte lenLow = (byte)Int32.Parse(lenHex.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

            string idHex = ((UInt16)id).ToString("X4");
            byte idHigh = (byte)Int32.Parse(idHex.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            byte idLow = (byte)Int32.Parse(idHex.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            // Both fields are written low byte first: lenLow,lenHigh then idLow,idHigh. For id 3
            // that gives 03 00.
            byte[] sendBuffer = new byte[5] { 0xA2, lenLow,lenHigh, idLow,idHigh };
           

            // The size is the prefix plus five command bytes, plus the block data, plus two CRC
            // bytes.
            byte[] realSendBuffer = new byte[ headBuffer.Length + sendBuffer.Length + len + 2];

            headBuffer.CopyTo(realSendBuffer, 0);
            sendBuffer.CopyTo(realSendBuffer, headBuffer.Length);
            // This copies the buffer parameter, which is the block slice, not the whole-file field
            // of the same name.
            buffer.CopyTo(realSendBuffer, headBuffer.Length+ sendBuffer.Length);

            byte crc1;
            byte crc2;
            // The CRC is computed over the prefix, the command bytes and the block data, then
            // stored in the last two bytes.
            Crc16.RsCrc(realSendBuffer, realSendBuffer.Length - 2, out crc1, out crc2);
            realSendBuffer[realSendBuffer.Length - 1] = crc2;
            realSendBuffer[realSendBuffer.Length - 2] = crc1;

            string str = DataConvertUtils.byteToHexStr(realSendBuffer);
            str = "SUPDATE:SN=" + SN + ";Param=" + str + ";$";


            SendData sendData = new SendData(ControlID,str);
            eventAggregator.Publish(sendData);
        }

        /// <summary>
        /// Builds the A3 frame with the four command bytes 0xA3, 0x01, 0x00 and code. ExecuteFun
        /// always passes 1 as the code.
        /// </summary>
        private void 发送A3桢(string SN,byte code)
        {
            byte[] headBuffer = Encoding.ASCII.GetBytes("SUPDATE:" + SN);

            byte[] sendBuffer = new byte[] { 0xA3,0x01,0x00,code};

            //发送数据

            byte[] realSendBuffer = new byte[headBuffer.Length + sendBuffer.Length + 2];

            headBuffer.CopyTo(realSendBuffer, 0);
            sendBuffer.CopyTo(realSendBuffer, headBuffer.Length);

            byte crc1;
            byte crc2;
            Crc16.RsCrc(realSendBuffer, realSendBuffer.Length - 2, out crc1, out crc2);
            realSendBuffer[realSendBuffer.Length - 1] = crc2;
            realSendBuffer[realSendBuffer.Length - 2] = crc1;

            string str = DataConvertUtils.byteToHexStr(realSendBuffer);
            str = "SUPDATE:SN=" + SN + ";Param=" + str + ";$";

            SendData sendData = new SendData(ControlID, str);
            eventAggregator.Publish(sendData);
        }

        /// <summary>
        /// Sends the frame for the item's current Step on a worker thread and returns at once.
        /// Items with CanDo false are skipped entirely. The item's timer is started before each
        /// send, so a missing reply leads to TimeOut and another call to this method for the same
        /// frame.
        /// </summary>
        public void ExecuteFun(SerialNumberItem item)
        {
            if(!item.CanDo)
            {
                return;
            }

            Task.Run(() =>
            {
                item.StartTimer();
                if (item.Step == Step.A0)
                {
                    发送A0桢(item.SerialNumber);
                }
                else if (item.Step == Step.A1)
                {
                    发送A1桢(item.SerialNumber);
                }
                else if (item.Step == Step.A2)
                {
                    // When Id exceeds Total, nothing is sent, although the timer has already been
                    // started.
                    if (item.Id > this.Total)
                    {
                        return;
                    }
                    // Block Id n starts at byte (n-1)*1024. With 2500 bytes and Id 3, the index is
                    // 2048 and 452 bytes remain, so length becomes 452.
                    int index = (item.Id - 1) * 1024;
                    int length = 1024;

                    if (buffer.Length - index < 1024)
                    {
                        length = buffer.Length - index;
                    }

                    // Copies the block into its own array, which the frame builder then copies
                    // into the frame.
                    byte[] buf = buffer.Skip(index).Take(length).ToArray();

                    发送文件桢(item.SerialNumber, buf, length, item.Id);
                }
                else if (item.Step == Step.A3)
                {
                    发送A3桢(item.SerialNumber, 1);
                }
            });
        }

        /// <summary>
        /// 开始升级启用状态
        /// </summary>
        private bool canStarUpdate = false;

        /// <summary>
        /// 开始升级启用
        /// </summary>
        public bool CanStarUpdate
        {
            get
            {
                return canStarUpdate;
            }
            set
            {
                if (canStarUpdate == value)
                {
                    return;
                }
                canStarUpdate = value;
                this.OnPropertyChanged(nameof(this.CanStarUpdate));
            }
        }

        /// <summary>
        /// Starts an update for every listed serial. It does nothing on an empty list or a Cancel
        /// answer. Otherwise it resets all items to A0, disables the buttons, and dispatches each
        /// item.
        /// </summary>
        public void StarUpdate()
        {
            // 如果序列号列表数量小于等于0  则直接返回
            if (this.serialNumbers.Count <= 0)
            {
                return;
            }
            // 判断是否开始升级-》确定/取消
            if (ZdfFlatUI.ZMessageBox.Show("是否开始升级", "开始升级", System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.Cancel)
            {
                return;
            }

            //重置状态
            ReSetSns();

            //各控件置灰不可点击
            this.CanSelectedFile = false;
            this.CanStarUpdate=false;
            this.CanReset=false;
            this.CanDelCurRow = false;

            //按照顺序 执行每个item
            for (int i = 0; i < serialNumbers.Count; i++)
            {
                // ExecuteFun only queues a task, so every item's A0 frame goes out without waiting
                // for earlier items' replies.
                ExecuteFun(serialNumbers[i]);
            }
        }

        /// <summary>
        /// 重置启用状态
        /// </summary>
        private bool canReset = false;

        /// <summary>
        /// Starts false. In this class only IsCompleted turns it on, after every item has finished;
        /// StarUpdate turns it off.
        /// </summary>
        public bool CanReset
        {
            get
            {
                return canReset;
            }
            set
            {
                if (canReset == value)
                {
                    return;
                }
                canReset = value;
                this.OnPropertyChanged(nameof(this.CanReset));
            }
        }

        /// <summary>
        /// Resets the same item state that StarUpdate resets before sending, without sending
        /// anything.
        /// </summary>
        public void Reset()
        {
            ReSetSns();
        }

        /// <summary>
        /// Returns every item to Step A0 with block Id 1, clears its reply codes, counters and
        /// remark, marks it runnable, and stops its timer.
        /// </summary>
        public void ReSetSns()
        {
            //按照顺序 执行每个item
            for (int i = 0; i < serialNumbers.Count; i++)
            {
                serialNumbers[i].Step =  Step.A0;
                serialNumbers[i].A0 = "";
                serialNumbers[i].State = "";
                serialNumbers[i].A1 = "";
                serialNumbers[i].A2 = "";
                serialNumbers[i].A3 = "";
                // Blocks are numbered from 1, matching the (Id-1)*1024 offset in ExecuteFun.
                serialNumbers[i].Id = 1;

                serialNumbers[i].TimeOutCount = 0;
                serialNumbers[i].FailCount = 0;
                serialNumbers[i].CanDo = true;
                serialNumbers[i].Remark = "";
                // With the timer stopped, no TimeOut resend occurs until ExecuteFun starts the
                // timer again.
                serialNumbers[i].StopTimer();
            }
        }

        /// <summary>
        /// Counts an item as finished when it is stopped (CanDo false) or has reached Step A3. When
        /// every item is finished, the four button flags are enabled; otherwise they are disabled.
        /// An empty list counts as finished, because 0 equals Count.
        /// </summary>
        public void IsCompleted()
        {
            int finished = 0;
            for (int i = 0; i < serialNumbers.Count; i++)
            {
                //1 、停止(1)目标序列号不匹配/下载文件/文件CRC校验未通过/ 缓冲区错误/ BMS 序列号错误(FF)
                //2、升级完成  (03 目标序列号匹配 文件接收完成，CRC校验通过 07相同版本升级  )
                //已经停止
                //步骤3 已经完成
                if (!serialNumbers[i].CanDo)
                {
                    finished++;
                }
                else if (serialNumbers[i].CanDo && serialNumbers[i].Step == Step.A3)
                {
                    finished++;
                }
            }

            //说明全部完成了
            if(finished == serialNumbers.Count)
            {
                this.CanSelectedFile = true;
                this.CanStarUpdate = true;
                this.CanReset = true;
                this.CanDelCurRow = true;
            }
            else
            {
                this.CanSelectedFile = false;
                this.CanStarUpdate = false;
                this.CanReset = false;
                this.CanDelCurRow = false;

            }
        }

        /// <summary>
        /// 序列号列表
        /// </summary>
        private BindableCollection<SerialNumberItem> serialNumbers = new BindableCollection<SerialNumberItem>();

        /// <summary>
        /// 序列号列表数据源
        /// </summary>
        public BindableCollection<SerialNumberItem> SerialNumbers
        {
            get
            {
                return serialNumbers;
            }
            set
            {
                if (Equals(this.SerialNumbers, value))
                {
                    return;
                }
                serialNumbers = value;
                this.OnPropertyChanged(nameof(this.SerialNumbers));
            }
        }

        /// <summary>
        /// Ignores null or empty input, and ignores a serial that is already listed, compared with
        /// String.Equals, which is case-sensitive.
        /// </summary>
        public void AddSerialNumber( string sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            //确认不重复
            for (int i = 0; i < serialNumbers.Count; i++)
            {
                if(serialNumbers[i].SerialNumber.Equals(sn))
                {
                    return;
                }
            }

           SerialNumberItem  item = new SerialNumberItem(sn);
            // This subscription ties the item's timer to resending through Item_TimeOut.
            item.TimeOut += Item_TimeOut;
            serialNumbers.Add(item);
        }

        /// <summary>
        /// An active item has its current frame resent. A stopped item instead triggers a check of
        /// whether every item is done.
        /// </summary>
        private void Item_TimeOut(SerialNumberItem item)
        {
            if(item.CanDo)
            {
                ExecuteFun(item);
            }
            else
            {
                IsCompleted();
            }
        }

        /// <summary>
        /// 当前选中行的序列号
        /// </summary>
        private SerialNumberItem currSerialNumberItem;

        /// <summary>
        /// 当前选中的序列号
        /// </summary>
        public SerialNumberItem CurSerialNumber
        {
            get
            {
                return currSerialNumberItem;
            }
            set
            {
                if (Equals(this.CurSerialNumber, value))
                {
                    return;
                }
                currSerialNumberItem = value;
                this.OnPropertyChanged(nameof(this.CurSerialNumber));
            }
        }

        /// <summary>
        /// 删除当前行按钮启用
        /// </summary>
        private bool canDelCurRow = true;

        /// <summary>
        /// 删除当前行启用
        /// </summary>
        public bool CanDelCurRow
        {
            get
            {
                return canDelCurRow;
            }
            set
            {
                if (canDelCurRow == value)
                {
                    return;
                }
                canDelCurRow = value;
                this.OnPropertyChanged(nameof(this.CanDelCurRow));
            }
        }
        /// <summary>
        /// Does nothing when no row is selected.
        /// </summary>
        public void DelCurRow()
        {
            if(CurSerialNumber ==null )
            {
                return;
            }
            this.serialNumbers.Remove(CurSerialNumber);
        }


        /// <summary>
        /// Performs a linear search by serial with an exact, case-sensitive match. It returns the
        /// first match, or null if there is none.
        /// </summary>
        public SerialNumberItem GetItemBySN(string sn)
        {
            for (int i = 0; i < serialNumbers.Count; i++)
            {
                if (serialNumbers[i].SerialNumber.Equals(sn))
                {
                    return serialNumbers[i];
                }
            }
            return null;
        }

        //处理接收到的数据
        public void 接收到A0(string sn,string code,string state)
        {
            // Replies from unknown serials, or for an item that is no longer at step A0, are
            // dropped, so late or repeated replies cannot move an item backwards.
            SerialNumberItem item = GetItemBySN(sn);
            if(item == null)
            {
                return;
            }
            if (item.Step != Step.A0)
            {
                return;
            }
            item.A0 = code;
            item.State = state;
            // Only code "00" together with state "00" moves the item to A1 and sends the A1 frame
            // at once. Code "00" with any other state leaves the item at A0, and its timer resends
            // A0.
            if(code == "00")
            {
                if (state == "00")
                {
                    item.TimeOutCount = 0;
                    item.Step = Step.A1;
                    ExecuteFun(item);
                }
            }
            else
            {
                // Any code other than "00" stops the item for good: no more timer resends, and
                // ExecuteFun will skip it.
                item.StopTimer();
                item.CanDo = false;             
            }

            // The remark is set after the stop decision, so codes without a remark here still stop
            // the item.
            if (code == "01")
            {
                item.Remark = "无法升级";
            }
            else if (code == "02")
            {
                item.Remark = "升级固件与本地固件一致";
            }
            else if (code == "FF")
            {
                item.Remark = "序列号错误";
            }
        }

        //处理接收到的数据
        public void 接收到A1(string sn, string code)
        {
            // Follows the same rules as 接收到A0, but without a state field. Code "00" moves the item
            // to A2 with its Id left at 1, which the reset set, so ExecuteFun sends the first
            // block.
            SerialNumberItem item = GetItemBySN(sn);
            if (item == null)
            {
                return;
            }
            if (item.Step != Step.A1)
            {
                return;
            }
            item.A1 = code;
            if (code == "00")
            {
                item.TimeOutCount = 0;
                item.Step = Step.A2;
                ExecuteFun(item);
            }
            else
            {
                item.StopTimer();
                item.CanDo = false;
            }

            if (code == "01")
            {
                item.Remark = "无法升级";
            }
            else if (code == "02")
            {
                item.Remark = "升级固件与本地固件一致";
            }
            else if (code == "FF")
            {
                item.Remark = "序列号错误";
            }
        }
        //处理接收到的数据
        public void 接收到A2(string sn, string code,int id)
        { 
            SerialNumberItem item = GetItemBySN(sn);
            if (item == null)
            {
                return;
            }
            if (item.Step != Step.A2)
            {
                return;
            }
            // This acknowledgement is acted on only when code and id match the current block. With
            // Total 3, an acknowledgement of id 2 moves Id to 3, and an acknowledgement of id 3
            // switches the item to A3, so ExecuteFun sends the A3 frame.
            item.A2 = code;
      
            if (code == "00")
            {
                if(id == item.Id)
                {
                    item.TimeOutCount = 0;
                    item.FailCount = 0;
                    if (id == Total)
                    {
                        item.Remark = "文件发送完成";
                        item.Step = Step.A3;
                    }
                    else
                    {
                        item.Remark = "文件桢[" + id.ToString() + "] 发送成功";
                        item.Id++;                      
                    }
                    ExecuteFun(item);
                }
                else
                {
                    // An id mismatch, such as a late or repeated acknowledgement of the previous
                    // frame, is only noted; the running timer still resends the current frame.
                    item.Remark = "id不匹配";
                }

            }
            else if (code == "01")
            {
                // Id is unchanged, so the same block is sent again at once, and FailCount goes up
                // by one.
                item.Remark = "写入失败";
                item.FailCount++;
                ExecuteFun(item);
            }
            else if (code == "02")
            {
                // "Already written" is treated like success when the id matches. A mismatched id
                // only updates the remark.
                item.Remark = "文件桢[" + id.ToString() + "] 已经写过";
                if(id == item.Id)
                {
                    item.TimeOutCount = 0;
                    item.FailCount = 0;
                    if (id == Total)
                    {
                        item.Remark = "文件发送完成";
                        item.Step = Step.A3;
                    }
               
                     else {
                        item.Id++;
                     }
                     ExecuteFun(item);
                }
            }
            else
            {
                // Any other code, including "FF", stops the item.
                item.StopTimer();
                item.CanDo = false;
            }

            // This runs after the stop above, so only the remark is added.
            if (code == "FF")
            {
                item.Remark = "序列号错误";
            }
        }

        //处理接收到的数据
        public void 接收到A3(string sn, string code)
        {
            // Handles the final reply, dropping it for unknown serials or items not at A3.
            SerialNumberItem item = GetItemBySN(sn);
            if (item == null)
            {
                return;
            }
            if (item.Step != Step.A3)
            {
                return;
            }
            item.A3 = code;
            // The timer is stopped for every code, so A3 is not resent after any reply. CanDo and
            // Step are left unchanged, so IsCompleted counts the item as finished whatever the
            // code.
            item.StopTimer();

            if (code == "01")
            {
                item.Remark = "执行升级成功";
            }
            else if(code == "02")
            {
                item.Remark = "中止升级成功";
            }
            else if (code == "03")
            {
                item.Remark = "文件未接收完";
            }
            else if (code == "04")
            {
                item.Remark = "文件CRC校验未通过";
            }
            else if (code == "FF")
            {
                item.Remark = "序列号错误";
            }
        }
    }
}
