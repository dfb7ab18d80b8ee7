/*
 * Sends a chosen file to a device identified by SN as a series of hex-encoded frames, each
 * published on the event aggregator as SendData. The user picks a file, which is read whole into
 * buffer and split into 1024-byte blocks counted by Total. A0 sends a start frame, and A1A2 sends
 * the frame for the current Id on a BackgroundWorker, where Id 0 is a header and higher Ids are
 * blocks. A32 and 执行升级 send end frames with different codes. Each finished frame starts a
 * 30-second DispatcherTimer whose tick counts a timeout and resends the same Id, giving up once
 * TimeCount reaches 5. Progress and errors go out as SendDataMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Stylet;
using System.ComponentModel;
using System.Windows.Threading;
using System.IO;
using System.Windows;
using GinkgoControl.Bean;
using Ginkgo.Bean;
using Microsoft.Win32;
using System.Globalization;
using Comm;

namespace GinkgoControl.Views.SendView
{
    public class RemoteUpdateViewModel : Screen
    {
        private string controlId;
        public string ControlID
        {
            get { return controlId; }
            set
            {
                if (string.Equals(controlId, value, StringComparison.Ordinal))
                    return;
                controlId = value;
                NotifyOfPropertyChange(() => ControlID);
            }
        }
        /// <summary>
        /// Number of timeout ticks so far; 发送文件桢 refuses to send once it reaches 5.
        /// </summary>
        private long timeCount = 0;

        public long TimeCount
        {
            get { return timeCount; }
            set
            {
                if (timeCount == value)
                    return;
                timeCount = value;
                NotifyOfPropertyChange(() => TimeCount);
            }
        }

        /// <summary>
        /// Once this is 5 or more, 发送文件桢 reports an error and sends nothing.
        /// </summary>
        private long failCount = 0;

        public long FailCount
        {
            get { return failCount; }
            set
            {
                if (failCount == value)
                    return;
                failCount = value;
                NotifyOfPropertyChange(() => FailCount);
            }
        }

        private IEventAggregator eventAggregator;

        /// <summary>
        /// Builds and publishes one frame per run away from the UI thread; its completion handler
        /// reports the result and arms the resend timer.
        /// </summary>
        public BackgroundWorker _a2Worker = new BackgroundWorker();
        private DispatcherTimer _outTimer = new DispatcherTimer();

        public RemoteUpdateViewModel(IEventAggregator eventAggregator)
        {
            // A new GUID per instance, formatted without hyphens, tags every SendData and
            // SendDataMsg this view publishes.
            this.ControlID = Guid.NewGuid().ToString("N");
            this.eventAggregator = eventAggregator;


            _a2Worker.DoWork += new DoWorkEventHandler(_a2Worker_DoWork);
            _a2Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_a2Worker_RunWorkerCompleted);
            _a2Worker.WorkerSupportsCancellation = true;

            _outTimer.Tick += new EventHandler(_outTimer_Tick);
            // A sent frame waits 30 seconds for the timer to fire before it is resent.
            _outTimer.Interval = new TimeSpan(0,0,30);
        }

        private void _outTimer_Tick(object sender, EventArgs e)
        {
            // Counted before the resend so that the limit check in 发送文件桢 sees it: starting from
            // zero, ticks one to four resend the current Id, and the fifth stops the timer with a
            // timeout error.
            TimeCount++;

            string info = "--------------文件桢[" + this.Id.ToString() + "] 超时重发";
            eventAggregator.Publish(new SendDataMsg(ControlID, info,SendDataMsgType.INFO));

            发送文件桢();
        }

        public void StartTimer()
        {
            this._outTimer.Start();
        }

        public void StopTimer()
        {
            this._outTimer.Stop();
        }

        private long fileSize = 0;

        public long FileSize
        {
            get { return fileSize; }
            set
            {
                if (fileSize == value)
                    return;
                fileSize = value;
                NotifyOfPropertyChange(() => FileSize);
            }
        }

        /// <summary>
        /// Number of 1024-byte blocks in the loaded file, rounded up; it is zero when no file is
        /// loaded or the file is empty.
        /// </summary>
        private long total = 0;

        public long Total
        {
            get { return total; }
            set
            {
                if (total == value)
                    return;
                total = value;
                // CanA0 is computed from Total, so its guard must be refreshed here for the A0
                // button to enable.
                NotifyOfPropertyChange(() => CanA0);
                NotifyOfPropertyChange(() => Total);
            }
        }

        private string file_BMS;
        /// <summary>
        /// 更新文件BMS
        /// </summary>
        public string File_BMS
        {
            get { return file_BMS; }
            set
            {
                if (string.Equals(file_BMS, value, StringComparison.Ordinal))
                    return;
                file_BMS = value;
                NotifyOfPropertyChange(() => File_BMS);
            }
        }

        public void SelectedFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "选择要更新的文件";
            dialog.Filter = "bin文件|*.bin|所有文件|*.*";

            // ShowDialog returns a nullable bool, and only true (a confirmed choice) reads the
            // file.
            if ((bool)dialog.ShowDialog())
            {
                File_BMS = dialog.FileName;
                // Reads the file on a worker task so that a large file does not block the UI.
                Task.Run(()=>{ OpenFile(File_BMS); });
            }
        }

        byte[] buffer = null;

        void OpenFile(string path)
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                
                // The whole file is held in memory, and each block frame later slices buffer by
                // Id.
                buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                FileSize = stream.Length;
                // Rounds up to whole blocks: a 2500-byte file gives 2500 / 1024 = 2 with 452 bytes
                // left over, so Total becomes 3.
                Total = FileSize / 1024;
                if (FileSize % 1024 > 0)
                    Total += 1;
            }
            catch (Exception ex)
            {
                // A file that cannot be read leaves nothing to send, not the previous file.
                buffer = null;
                FileSize = 0;
                Total = 0;
                eventAggregator.Publish(new SendDataMsg(ControlID, ex.Message, SendDataMsgType.ERROR));
            }
            finally
            {
                stream?.Close();
            }
        }

        private string sn;
        /// <summary>
        /// SN
        /// </summary>
        public string SN
        {
            get { return sn; }
            set
            {
                if (string.Equals(sn, value, StringComparison.Ordinal))
                    return;
                sn = value;
                NotifyOfPropertyChange(() => SN);
            }
        }

        /// <summary>
        /// Start frame: ASCII "SUPDATE:" plus SN, then the 11-byte block below, then a 2-byte CRC
        /// over all preceding bytes. The result is hex-encoded and wrapped as
        /// SUPDATE:SN=&lt;SN&gt;;Param=&lt;hex&gt;;$ before publishing.
        /// </summary>
        void 发送起始桢(string SN)
        {           
            byte[] snBytes =  Encoding.ASCII.GetBytes("SUPDATE:"+SN);
                        
            // Bytes 3 and 4 hold Total low then high, bytes 5 and 6 are placeholders for the
            // whole-file CRC, and bytes 7 to 10 hold the file length low byte first; a 2500-byte
            // file gives C4 09 00 00.
            byte[] a0 = new byte[] { 0xa0, 0x08, (byte)((UInt16)0 & 0xff), (byte)((UInt16)Total & 0xff), (byte)((UInt16)Total >> 8), 0, 0, (byte)((UInt32)buffer.Length& 0xff), (byte)(((UInt32)buffer.Length>> 8)&0xff), (byte)(((UInt32)buffer.Length >> 16) & 0xff), (byte)(((UInt32)buffer.Length >> 24) & 0xff) };

            byte low, high;
            // This CRC covers the entire file rather than the frame, and it fills the
            // placeholders.
            Comm.Crc16.RsCrc(buffer, buffer.Length, out low, out high);

            a0[5] = low;
            a0[6] = high;

            byte[] cmd = new byte[snBytes.Length + a0.Length + 2];
            snBytes.CopyTo(cmd, 0);
            a0.CopyTo(cmd, snBytes.Length);

            // The frame CRC covers every byte except the two trailing slots it is written into.
            Crc16.RsCrc(cmd, cmd.Length-2, out low, out high);
            // The frame CRC is stored low byte first, high byte last.
            cmd[cmd.Length - 1] = high;
            cmd[cmd.Length - 2] = low;

            string msg = DataConvertUtils.byteToHexStr(cmd);
            msg = "SUPDATE:SN=" + SN + ";Param=" + msg + ";$";
            SendData data = new SendData(ControlID, msg);
            eventAggregator.Publish(data);
        }
        
        /// <summary>
        /// Stylet guard for the A0 action: the start frame can be sent only after a non-empty file
        /// has set Total above zero.
        /// </summary>
        public bool CanA0
        {
            get{return this.Total > 0;}
        }
                
        public void A0()
        {
            发送起始桢(this.SN);
        }


        /// <summary>
        /// Header frame, sent for Id 0: it has the same layout, file CRC and wrapping as the start
        /// frame, with 0xa1 as its first byte after the prefix.
        /// </summary>
        private void 发送文件桢头(string SN)
        {
            byte[] snBytes = Encoding.ASCII.GetBytes("SUPDATE:" + SN);

            byte[] a1 = new byte[] { 0xa1, 0x08, (byte)((UInt16)0 & 0xff), (byte)((UInt16)Total & 0xff), (byte)((UInt16)Total >> 8), 0, 0, (byte)((UInt32)buffer.Length & 0xff), (byte)(((UInt32)buffer.Length >> 8) & 0xff), (byte)(((UInt32)buffer.Length >> 16) & 0xff), (byte)(((UInt32)buffer.Length >> 24) & 0xff) };

            byte low, high;
            Comm.Crc16.RsCrc(buffer, buffer.Length, out low, out high);

            a1[5] = low;
            a1[6] = high;

            byte[] cmd = new byte[snBytes.Length + a1.Length + 2];
            snBytes.CopyTo(cmd, 0);
            a1.CopyTo(cmd, snBytes.Length);

            Crc16.RsCrc(cmd, cmd.Length - 2, out low, out high);
            cmd[cmd.Length - 1] = high;
            cmd[cmd.Length - 2] = low;

            string msg = DataConvertUtils.byteToHexStr(cmd);
            msg = "SUPDATE:SN=" + SN + ";Param=" + msg + ";$";
            SendData data = new SendData(ControlID, msg);
            eventAggregator.Publish(data);
        }

        private int id = 0;

        public int Id
        {
            get { return id; }
            set
            {
                if (id == value)
                    return;
                id = value;
                NotifyOfPropertyChange(() => Id);
            }
        }

        /// <summary>
        /// Block frame: the prefix, then 0xa2, the length field, the block id and len bytes of
        /// data, then the frame CRC. The buffer parameter is the block, not the whole-file field of
        /// the same name.
        /// </summary>
        private void 发送文件桢(string SN, byte[] buffer,int len,int id)
        {
            byte[] snBytes = Encoding.ASCII.GetBytes("SUPDATE:" + SN);
            // Each 16-bit value is split through its four-digit hex text: len 1024 gives 1026 =
            // "0402", so len_h is 0x04 and len_l is 0x02; id 3 gives "0003", so id_h is 0 and id_l
            // is 3.
            string hex = ((UInt16)(2 + len)).ToString("X4");
            byte len_h = (byte)Int32.Parse(hex.Substring(0,2), NumberStyles.AllowHexSpecifier);
            byte len_l = (byte)Int32.Parse(hex.Substring(2,2), NumberStyles.AllowHexSpecifier);

            hex = ((UInt16)id).ToString("X4");
            byte id_h = (byte)Int32.Parse(hex.Substring(0, 2), NumberStyles.AllowHexSpecifier);
            byte id_l = (byte)Int32.Parse(hex.Substring(2, 2), NumberStyles.AllowHexSpecifier);

            // Length and id are written low byte first, like the trailing CRC.
            byte[] body = new byte[] { 0xa2, len_l, len_h, id_l, id_h };

            // Makes room for the prefix, the five body bytes, the data and the two CRC bytes.
            byte[] cmd = new byte[snBytes.Length + body.Length + len + 2];
            snBytes.CopyTo(cmd, 0);
            body.CopyTo(cmd, snBytes.Length);
            buffer.CopyTo(cmd, snBytes.Length + body.Length);
            byte low, high;
            Crc16.RsCrc(cmd, cmd.Length - 2, out low, out high);
            cmd[cmd.Length - 1] = high;
            cmd[cmd.Length - 2] = low;
            string msg = DataConvertUtils.byteToHexStr(cmd);
            msg = "SUPDATE:SN=" + SN + ";Param=" + msg + ";$";
            SendData data = new SendData(ControlID, msg);
            eventAggregator.Publish(data);
        }

        private bool canA1A2 = false;

        public bool CanA1A2
        {
            get { return canA1A2; }
            set
            {
                if (canA1A2 == value)
                    return;
                canA1A2 = value;
                NotifyOfPropertyChange(() => CanA1A2);
            }
        }

        public void A1A2()
        {
            // Disables its own button first so that the button cannot start the sequence again;
            // any resends after that come from the timer.
            this.CanA1A2 = false;
            发送文件桢();
        }

        /// <summary>
        /// The checks run in order: the timeout limit stops the timer and reports an error, the
        /// failure limit reports an error, and an Id past Total means every block has gone out, so
        /// nothing is sent. Otherwise the frame for the current Id is built on the worker.
        /// </summary>
        public void 发送文件桢()
        {
            if (this.TimeCount >= 5)
            {
                this.StopTimer();
                eventAggregator.Publish(new SendDataMsg(this.ControlID, "文件发送超时", SendDataMsgType.ERROR));
                return;
            }

            if (FailCount >= 5)
            {
                eventAggregator.Publish(new SendDataMsg(this.ControlID, "发送失败次数超上限", SendDataMsgType.ERROR));
                return;
            }

            // With Total 3, Ids 0 (the header) to 3 are sent, and Id 4 returns here.
            if (this.Id > this.Total)
                return;

            // End frames become available once any frame has been attempted.
            this.CanA32 = true;
            
            // A run already in progress is left to finish and no second run is queued;
            // RunWorkerAsync would throw if it were called while busy.
            if (this._a2Worker.IsBusy)
                return;
            
            this._a2Worker.RunWorkerAsync();
        }

        /// <summary>
        /// The worker is started from the UI thread (by a button action or a DispatcherTimer tick),
        /// so this handler runs there too and can work with the timer.
        /// </summary>
        void _a2Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A frame that failed to build or send is reported, and neither logged as sent nor
            // resent by the timer.
            if (e.Error != null)
            {
                this.StopTimer();
                eventAggregator.Publish(new SendDataMsg(ControlID, e.Error.Message, SendDataMsgType.ERROR));
                return;
            }
            string info;
            if (this.Id == 0)
            {
                info = "--------------文件桢头 发送完成";
            }
            else
            {
                info = "--------------文件桢[" + this.Id.ToString() + "] 发送完成";
            }
            eventAggregator.Publish(new SendDataMsg(ControlID, info, SendDataMsgType.INFO));

            // Arms the timer only after the frame has gone out, so the 30-second wait counts from
            // the send.
            this.StartTimer();
        }

        void _a2Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string info;
            if (this.Id == 0)
            {
                info = "--------------文件桢头 开始发送";
            }
            else
            {
                info = "--------------文件桢[" + this.Id.ToString() + "] 开始发送";
            }

            eventAggregator.Publish(new SendDataMsg(ControlID, info, SendDataMsgType.INFO));

            // Id is read at run time: 0 sends the header frame, and any higher Id sends its block.
            if (this.Id == 0)
            {
                发送文件桢头(this.SN);
            }
            else
            {
                // Block Id n starts at (n - 1) * 1024; with a 2500-byte file, Id 3 starts at 2048
                // and only 452 bytes remain, so len becomes 452.
                int offset = (this.Id - 1) * 1024;
                int len = 1024;
                if (this.buffer.Length - offset < 1024)
                    len = this.buffer.Length - offset;

                byte[] block = buffer.Skip(offset).Take(len).ToArray();

                发送文件桢(this.SN, block, len, this.Id);
            }
        }

        /// <summary>
        /// End frame: the prefix, then 0xa3, 0x01, 0 and the code byte, then the frame CRC, wrapped
        /// like the other frames.
        /// </summary>
        private void 发送结束桢(string SN, byte code)
        {
            byte[] snBytes = Encoding.ASCII.GetBytes("SUPDATE:" + SN);

            byte[] body = new byte[] { 0xa3, 0x01, 0, code };
            byte[] cmd = new byte[snBytes.Length + body.Length + 2];
            snBytes.CopyTo(cmd, 0);
            body.CopyTo(cmd, snBytes.Length);

            byte low, high;
            Crc16.RsCrc(cmd, cmd.Length - 2, out low, out high);
            cmd[cmd.Length - 1] = high;
            cmd[cmd.Length - 2] = low;

            string msg = DataConvertUtils.byteToHexStr(cmd);
            msg = "SUPDATE:SN=" + SN + ";Param=" + msg + ";$";
            SendData data = new SendData(ControlID, msg);
            eventAggregator.Publish(data);
        }

        private bool canA32 = false;

        public bool CanA32
        {
            get { return canA32; }
            set
            {
                if (canA32 == value)
                    return;
                canA32 = value;
                NotifyOfPropertyChange(() => CanA32);
            }
        }

        public void A32()
        {
            // Resets Id before sending code 0x02, so the next A1A2 starts over from the header
            // frame.
            this.Id = 0;
            发送结束桢(this.SN, 0x02);
        }

        public void 执行升级()
        {
            // Sends code 0x01 and, unlike A32, leaves Id unchanged.
            发送结束桢(this.SN, 0x01);
        }
    }
}
