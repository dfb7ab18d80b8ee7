/*
 * Uploads a chosen .bin file to a board over a serial link with YModem framing, after steering the
 * board's bootloader with short ASCII commands. OnOpenFile sets FilePath, whose setter reads the
 * whole file into FileData. DownLoad then starts a worker task that sends "1", waits for 'C', and
 * sends the header block, the data blocks, EOT and an empty end block. Replies come in through
 * MyReciveData, which posts them to the UI dispatcher, where ProcessReply releases the worker.
 * Stopping sets IsStop and releases the same event so the worker returns false. Activation
 * subscribes to MainViewModel.Comm's receive event; deactivation unsubscribes and disconnects
 * Comm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Comm;
using Ginkgo.Views.ReciveView;
using Microsoft.Win32;
using Stylet;
using ZdfFlatUI;

namespace DALTANO.Pages
{
    /// <summary>
    /// Drives a YModem firmware upload over the serial link. A worker thread waits on
    /// autoResetEvent and the receive handler sets it when the byte held in awaitedByte arrives,
    /// so awaitedByte must be set before each wait.
    /// </summary>
    public class YModemViewModel : Screen
    {
        /// <summary>
        /// YModem control bytes: SOH heads a 128-byte block, STX a 1024-byte block, and C (ASCII
        /// 'C') is the receiver's request to start in CRC mode.
        /// </summary>
        private const byte SOH = 0x01;
        private const byte STX = 0x02;
        private const byte NAK = 0x15;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte C = 67;

        private bool m_showLoading;
        public bool ShowLoading
        {
            get { return m_showLoading; }
            set
            {
                if (m_showLoading == value) return;
                m_showLoading = value;
                OnPropertyChanged();
            }
        }



        private ReciveViewModel m_ReciveView;
        public ReciveViewModel _ReciveView
        {
            get { return m_ReciveView; }
            set
            {
                if (Equals(m_ReciveView, value)) return;
                m_ReciveView = value;
                OnPropertyChanged();
            }
        }



        private bool m_CommState;
        public bool CommState
        {
            get { return m_CommState; }
            set
            {
                if (m_CommState == value) return;
                m_CommState = value;
                OnPropertyChanged();
            }
        }

        public int curBaudRate = 0;
        /// <summary>
        /// Setting a new rate writes it to Comm's port and reconnects, and CommState records what
        /// Connection returns; before SetComm, Comm is null and only the number is stored.
        /// </summary>
        public int CurBaudRate
        {
            get { return curBaudRate; }
            set
            {
                if (curBaudRate == value) return;
                curBaudRate = value;
                OnPropertyChanged();//通知PropertyChanged 发生了变化
                if (Comm != null)
                {
                    Comm.m_port.BaudRate = curBaudRate;
                    CommState = Comm.Connection();
                }
            }
        }



        private Comm.SerialPortHelper m_Comm;
        private Comm.SerialPortHelper Comm
        {
            get { return m_Comm; }
            set
            {
                if (Equals(m_Comm, value)) return;
                m_Comm = value;
                OnPropertyChanged();
            }
        }





        private bool m_AutoRun = true;
        public bool AutoRun
        {
            get { return m_AutoRun; }
            set
            {
                if (m_AutoRun == value) return;
                m_AutoRun = value;
                OnPropertyChanged();

            }
        }

        

        private bool m_IsStop;
        public bool IsStop
        {
            get { return m_IsStop; }
            set
            {
                if (m_IsStop == value) return;
                m_IsStop = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 波特率
        /// </summary>
        public static int[] BaudRates { get; set; } = new int[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };


        /// <summary>
        /// Set to NAK by ProcessReply when the receiver rejects a block; the data loop clears it
        /// before each block and resends the block when it finds it set.
        /// </summary>
        private byte blockReply = ACK;

        /// <summary>
        /// ProcessReply compares every received byte with this value to decide whether to release
        /// the waiting worker.
        /// </summary>
        private byte awaitedByte = C;
        /// <summary>
        /// Each Set releases one WaitOne and then resets; a Set with no waiter stays signalled
        /// until the next wait consumes it.
        /// </summary>
        private AutoResetEvent autoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// ShowSend is turned on so the command frames sent below are echoed into the receive log.
        /// </summary>
        public YModemViewModel(ReciveViewModel reciveView)
        {
            _ReciveView = reciveView;
            _ReciveView.ShowSend = true;
        }



        /// <summary>
        /// Comm is assigned before CurBaudRate so the baud setter finds a port and reconnects at
        /// 115200; if the rate is already 115200 the setter returns early and no reconnect happens.
        /// </summary>
        public void SetComm(SerialPortHelper com)
        {
            Comm = com;
            CurBaudRate = 115200;
        }
        /// <summary>
        /// Asks for confirmation first; the frame is sent on the thread pool so the UI does not
        /// block.
        /// </summary>
        public void 复位()
        {
            if (ZMessageBox.Show("BMS板将复位,是否确认复位?", "复位", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                Task.Run(() =>
                 {
                     Reset();
                 });
            }
          


        }
        /// <summary>
        /// Removing the handler before adding it keeps it from being registered twice. The register
        /// address is 32 + CellCount + 16, so 16 cells give 64, and 0xCCDD is written there.
        /// </summary>
        void Reset()
        {
            MainViewModel.Comm.ReciveData -= MyReciveData;
            var startAddr = 32 + MainViewModel.CellCount + 16;
            BaseData frame = new BaseData
            {
                lmAddr = (uint)MainViewModel.BMSID,
                Code = CommCode.WRITE,
                rAddr = startAddr,
                data = 0xCCDD,
            };
            Comm.SendData(frame);
            MainViewModel.Comm.ReciveData += new Comm.ReadDataDelegate(MyReciveData);

        }


        /// <summary>
        /// The handler is removed on the calling thread and added back by EnterBoot after
        /// "BootLoad\r\n" is sent.
        /// </summary>
        public void 进入BOOT()
        {
            MainViewModel.Comm.ReciveData -= MyReciveData;
            Task.Run(() =>
            {
                EnterBoot();
            });

        }
        void EnterBoot()
        {
            BaseData frame = new BaseData
            {
                Code = CommCode.STRING,
                Data = "BootLoad\r\n"
            };
            Comm.SendData(frame);
         
            MainViewModel.Comm.ReciveData += new Comm.ReadDataDelegate(MyReciveData);
        }
        /// <summary>
        /// Sends the "3" command through OnRunApp on the thread pool.
        /// </summary>
        public void 运行APP()
        {
            _ReciveView.AddInfo("--运行APP--  ");
            Task.Run(() =>
              {
                  OnRunApp();
              });
        }


        private string m_FileName;
        public string FileName
        {
            get { return m_FileName; }
            set
            {
                if (string.Equals(m_FileName, value, StringComparison.Ordinal)) return;
                m_FileName = value;
                OnPropertyChanged();
            }
        }



        private string filePath = string.Empty;
        public string FilePath
        {
            get { return filePath; }
            set
            {
                if (string.Equals(filePath, value, StringComparison.Ordinal)) return;
                if (filePath != null && filePath.Equals(value)) return;
                filePath = value;
                OnPropertyChanged();
                // The size and name come from disk, and FileName must be known before the header
                // block is built; FileInfo.Length throws when the file does not exist.
                FileInfo info = new FileInfo(filePath);
                FileSize = info.Length;
                FileName = info.Name;
                GetFileData();
            }
        }



        private long m_FileSize;
        public long FileSize
        {
            get { return m_FileSize; }
            set
            {
                if (m_FileSize == value) return;
                m_FileSize = value;
                OnPropertyChanged();
            }
        }




        private long progressValue;
        public long ProgressValue
        {
            get { return progressValue; }
            set
            {
                if (progressValue == value) return;
                progressValue = value;
                OnPropertyChanged();
                // An exact match short-cuts to 100, which also covers an empty file without
                // dividing by zero; otherwise the ratio is truncated, e.g. 1024 of 3000 bytes
                // gives 34.
                if (value == FileSize)
                {
                    Percent = 100;
                }
                else
                {
                    Percent = (int)((double)value / (double)FileSize * 100);
                }
            }
        }


        private int m_Percent = 0;

        public int Percent
        {
            get { return m_Percent; }
            set
            {
                if (m_Percent == value) return;
                m_Percent = value;
                OnPropertyChanged();
            }
        }


        private bool m_CanDownLoad = false;
        public bool CanDownLoad
        {
            get { return m_CanDownLoad; }
            set
            {
                if (m_CanDownLoad == value) return;
                m_CanDownLoad = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The whole file is kept in memory; Index is the YModem block number, and being a byte it
        /// wraps from 255 to 0.
        /// </summary>
        byte[] FileData;
        private byte Index = 0x01;

        /// <summary>
        /// Reads FileSize bytes with a single Read call and then enables the download button.
        /// </summary>
        private void GetFileData()
        {
            FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            FileData = new byte[FileSize];
            fs.Read(FileData, 0, FileData.Length);
            fs.Close();
            fs.Dispose();
            CanDownLoad = true;
        }


        /// <summary>
        /// Refuses to start when no file has been loaded, then clears progress, the finished flag
        /// and the stop flag before starting the worker.
        /// </summary>
        public void DownLoad()
        {
            if (FileData == null || FileData.Length == 0)
            {
                ZMessageBox.Show("请选择文件?");
                return;
            }
            CanDownLoad = false;
            ProgressValue = 0;
            DownloadIsOk = false;
            IsStop = false;
            // A release left over from a stop or the bootloader menu must not pass the first wait.
            autoResetEvent.Reset();
            Task.Run(() =>
            {
                // The "1" command asks the bootloader menu to start receiving, after which it is
                // expected to send 'C'.
                发送准备下载();
                var ok=DoDownLoad();
                if (ok) _ReciveView.AddInfo("------下载完成---------");
                else _ReciveView.AddInfo("------下载中止---------");

            });


        }



        /// <summary>
        /// Runs on a worker thread and blocks at each WaitOne until ProcessReply or SetStop
        /// releases it; after every wait IsStop is checked and cleared so a stop ends the transfer
        /// with false.
        /// </summary>
        bool DoDownLoad()
        {

            awaitedByte = C;
            _ReciveView.AddInfo("--WaitOne  " + awaitedByte.ToString("X"));
            autoResetEvent.WaitOne();
            if (IsStop)
            {
                IsStop = false;
                return false;
            }
            _ReciveView.AddInfo("--开始下载--");
            // 发送起始帧
            发送起始桢();
            awaitedByte = ACK;
            _ReciveView.AddInfo("--WaitOne  " + awaitedByte.ToString("X"));
            Thread.Sleep(10);
            //等待初始化应答
            autoResetEvent.WaitOne();
            if (IsStop)
            {
                IsStop = false;
                return false;
            }
            Thread.Sleep(10);
            // After acknowledging the header block, the receiver sends another 'C' before it takes
            // the first data block.
            awaitedByte = C;
            _ReciveView.AddInfo("--WaitOne  " + awaitedByte.ToString("X"));
            Thread.Sleep(10);
            autoResetEvent.WaitOne();
            if (IsStop)
            {
                IsStop = false;
                return false;
            }
            // 发送数据
            Index = 0x01;
            awaitedByte = ACK;
            Thread.Sleep(1000);
            ProgressValue = 0;
            do
            {
                // Block sizes follow what remains: with a 2200-byte file, 2200 and 1176 give 1024
                // each, 152 gives 128, and the last 24 give a 24-byte block that 发送文件桢 pads to
                // 128.
                long FrameSize = 0x400;
                long remain = this.FileSize - this.ProgressValue;
                if (remain < 128)
                {
                    FrameSize = remain;
                }
                else if (remain > 1024)
                {
                    FrameSize = 1024;
                }
                else { FrameSize = 128; }

                _ReciveView.AddInfo("--WaitOne " + awaitedByte.ToString("X"));
                blockReply = ACK;
                发送文件桢(Index, FrameSize);
                // A NAK also releases this wait; the block is then sent again without counting it.
                autoResetEvent.WaitOne();
                if (IsStop)
                {
                    IsStop = false;
                    _ReciveView.AddInfo("烧录被中止");
                    return false;
                }
                if (blockReply == NAK)
                {
                    _ReciveView.AddInfo("第" + Index.ToString() + "桢,NAK");
                    // In a do-while, continue goes straight to the loop test; ProgressValue and
                    // Index are unchanged, so the same block is sent again.
                    continue;
                }
                _ReciveView.AddInfo("第" + Index.ToString() + "桢,OK");
                // Progress only advances after an ACK, so it is also the read offset of the next
                // block in FileData.
                this.ProgressValue += FrameSize;
                ++Index;
            } while (this.ProgressValue < this.FileSize);
            // 发送EOT
            发送EOT();
            Thread.Sleep(200);
            awaitedByte = NAK;
            _ReciveView.AddInfo("--WaitOne " + awaitedByte.ToString("X"));
            发送EOT();
            Thread.Sleep(200);
            awaitedByte = C;
            _ReciveView.AddInfo("--WaitOne " + awaitedByte.ToString("X"));
            发送结束桢();
            awaitedByte = C;
            _ReciveView.AddInfo("--WaitOne " + awaitedByte.ToString("X"));
            autoResetEvent.WaitOne();
            if (IsStop)
            {
                IsStop = false;
                return false;
            }
            _ReciveView.ReciveTextIsHex = false;
            DownloadIsOk = true;
            return true;
        }

        /// <summary>
        /// Sends the "1" menu command as an ASCII frame, with the same character in both Data and
        /// Buff.
        /// </summary>
        void 发送准备下载()
        {
            BaseData frame = new BaseData
            {
                Code = CommCode.STRING,
                Data = "1",
                Type = DataType.Ascll
            };
            frame.Buff.AddRange(System.Text.Encoding.ASCII.GetBytes("1"));
            Comm.SendData(frame);
            if (_ReciveView.ShowSend) _ReciveView.AddLog(frame);
        }
        /// <summary>
        /// Enables downloading and sends "1" without loading a file.
        /// </summary>
        public void OnTest()
        {
            Task.Run(() =>
           {
               CanDownLoad = true;
               发送准备下载();
           });

        }
        /// <summary>
        /// Sends the "3" menu command and clears CanDownLoad and DownloadIsOk, so closing
        /// afterwards prompts again.
        /// </summary>
        public void OnRunApp()
        {
            BaseData frame = new BaseData
            {
                Code = CommCode.STRING,
                Data = "3",
                Type = DataType.Ascll
            };
            frame.Buff.AddRange(System.Text.Encoding.ASCII.GetBytes("3"));
            Comm.SendData(frame);
            if (_ReciveView.ShowSend) _ReciveView.AddLog(frame);
            CanDownLoad = false;
            DownloadIsOk = false;
        }

        /// <summary>
        /// IsStop is set before the event is released so the woken worker sees it; AutoRun is
        /// turned off so a later "Main Menu" is not acted on automatically. With no worker waiting,
        /// the Set stays pending until DownLoad resets the event.
        /// </summary>
        void SetStop()
        {
            IsStop = true;
            AutoRun = false;
            CanDownLoad = true;
            Thread.Sleep(200);
            autoResetEvent.Set();
        }

        /// <summary>
        /// Stops the worker and then sends "a" to the board.
        /// </summary>
        public void OnStop()
        {

            Task.Run(() =>
            {
                SetStop();
                BaseData frame = new BaseData
                {
                    Code = CommCode.STRING,
                    Data = "a",
                    Type = DataType.Ascll
                };
                frame.Buff.AddRange(System.Text.Encoding.ASCII.GetBytes("a"));
                Comm.SendData(frame);
                if (_ReciveView.ShowSend) _ReciveView.AddLog(frame);
            });

        }

        /// <summary>
        /// The 128-byte header holds the file name, a zero byte, then the size as decimal ASCII:
        /// for "app.bin" of 2200 bytes, bytes 0-6 are the name, byte 7 is zero and bytes 8-11 are
        /// "2200". CopyTo throws if name and size do not fit.
        /// </summary>
        private bool 发送起始桢()
        {
            var buff = new byte[128];
            var nameBytes = System.Text.Encoding.ASCII.GetBytes(FileName);
            var sizeBytes = System.Text.Encoding.ASCII.GetBytes(FileSize.ToString());
            nameBytes.CopyTo(buff, 0);
            sizeBytes.CopyTo(buff, nameBytes.Length + 1);
            return SendData(SOH, 0x00, buff);
        }

        /// <summary>
        /// Copies size bytes from FileData at the current ProgressValue offset into a buffer of at
        /// least 128 bytes; padding bytes stay zero.
        /// </summary>
        private void 发送文件桢(byte index, long size)
        {
            long FrameSize = size;
            if (size < 128)
            {
                FrameSize = 128;
            }
            var data = new byte[FrameSize];

            for (int i = 0; i < size; i++)
            {
                data[i] = FileData[i + ProgressValue];
            }
            发送文件桢(index, data);
        }


        /// <summary>
        /// Only a buffer of exactly 1024 bytes is sent as an STX block; any other length goes out
        /// as SOH.
        /// </summary>
        private bool 发送文件桢(byte index, byte[] data)
        {
            if (data.Length == 1024) return SendData(STX, index, data);
            else return SendData(SOH, index, data);
        }


        private bool 发送EOT()
        {
            byte[] buff = new byte[1] { EOT };
            return WriteBytes(buff);
        }


        private bool 发送结束桢()
        {
            var buff = new byte[128];
            return SendData(SOH, 0x00, buff);
        }



        /// <summary>
        /// Builds start byte, block number, its ones' complement, the data, then two CRC bytes in
        /// the order ComputeChecksumBytes returns; 128 data bytes give 133 bytes and 1024 give
        /// 1029.
        /// </summary>
        private bool SendData(byte start, byte index, byte[] data)
        {
            var buff = new byte[data.Length + 5];
            buff[0] = start;
            buff[1] = index;
            buff[2] = (byte)~index;
            Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.Zeros);
            var checksum = crc.ComputeChecksumBytes(data);
            data.CopyTo(buff, 3);
            buff[buff.Length - 2] = checksum[0];
            buff[buff.Length - 1] = checksum[1];
            return WriteBytes(buff);
        }


        /// <summary>
        /// Wraps raw bytes in a DOWN_LOAD frame and returns what SendData reports; DoDownLoad
        /// ignores this result.
        /// </summary>
        private bool WriteBytes(byte[] data)
        {
            BaseData frame = new BaseData
            {
                Code = CommCode.DOWN_LOAD,
                Type = DataType.Ascll
            };
            frame.Buff.AddRange(data);
            return Comm.SendData(frame);
        }


        /// <summary>
        /// Removing before adding keeps a single handler across repeated activations; "1" is then
        /// sent on a new task so the bootloader is asked to receive.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();
            MainViewModel.Comm.ReciveData -= MyReciveData;
            MainViewModel.Comm.ReciveData += new Comm.ReadDataDelegate(MyReciveData);
            new Task(() =>
            {
                发送准备下载();
            }).Start();

        }


        /// <summary>
        /// Disconnects this view model's Comm and stops listening to MainViewModel.Comm.
        /// </summary>
        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            Comm.Disconnection();
            MainViewModel.Comm.ReciveData -= MyReciveData;
        }

        /// <summary>
        /// An unfinished transfer needs confirmation; on OK it sends "a", waits 300 ms, sends "3"
        /// and closes the event, and Cancel keeps the window open.
        /// </summary>
        public override Task<bool> CanCloseAsync()
        {
            if (!DownloadIsOk)
            {
                if (ZMessageBox.Show(View as Window, "未烧录完成,是否确认关闭窗口", "", MessageBoxButton.OKCancel, EnumPromptType.Warn) == MessageBoxResult.OK)
                {
                    //停止烧录
                    BaseData frame = new BaseData
                    {
                        Code = CommCode.STRING,
                        Data = "a",
                        Type = DataType.Ascll
                    };
                    frame.Buff.AddRange(System.Text.Encoding.ASCII.GetBytes("a"));
                    Comm.SendData(frame);
                    if (_ReciveView.ShowSend) _ReciveView.AddLog(frame);
                    Thread.Sleep(300);
                    OnRunApp();
                    autoResetEvent.Close();
                    return Task.FromResult(true);
                }
                else
                {
                    return Task.FromResult(false);
                }

            }
            return Task.FromResult(true);
        }

        private bool DownloadIsOk = false;

        /// <summary>
        /// Each received batch goes to the thread pool and is then posted to the dispatcher. Text
        /// containing "Main Menu" either runs the app after a finished transfer or stops the worker
        /// and sends "1" again; any other data goes to ProcessReply.
        /// </summary>
        private void MyReciveData(List<BaseData> datas)
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                // Received data is marshalled to the UI dispatcher, so ProcessReply and the logs run
                // on the UI thread.
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Application.Current.Dispatcher));
                // 异步方式将结果显示
                SynchronizationContext.Current.Post((p) =>
                {
                    for (int i = 0; i < datas.Count; i++)
                    {
                        var buff = datas[i].Buff.ToArray();
                        var str = System.Text.Encoding.ASCII.GetString(buff);
                        // The test is greater than zero, so the marker has to follow at least one
                        // other character to count.
                        if (str.IndexOf("Main Menu") > 0)
                        {
                            if (AutoRun)
                            {
                                if (DownloadIsOk)
                                {
                                    运行APP();
                                }
                                else
                                {
                                    SetStop();
                                    Task.Run(() =>
                                    {
                                        发送准备下载();
                                    });
                                }


                            }
                            _ReciveView.AddInfo(str);
                        }

                        else
                        {
                            ProcessReply(datas[i].Buff.ToArray());
                            _ReciveView.AddLog(datas[i]);
                        }
                    }

                    //相应的数据操作,这些操作就是在UI线程中执行的
                }, null);

            });
        }

        /// <summary>
        /// Scans every byte. Several matches in one buffer collapse into a single release because
        /// the event does not count Sets. When awaitedByte is NAK the first branch matches, so
        /// blockReply stays unchanged.
        /// </summary>
        private void ProcessReply(byte[] buff)
        {
            for (int i = 0; i < buff.Length; i++)
            {
                if (buff[i] == awaitedByte)
                {
                    autoResetEvent.Set();
                }
                else if (buff[i] == NAK)
                {
                    blockReply = NAK;
                    autoResetEvent.Set();
                }
            }
        }


        /// <summary>
        /// Only *.bin files are offered; cancelling changes nothing, and picking the same path
        /// again does not reload it because the setter returns on an equal path.
        /// </summary>
        public void OnOpenFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "app|*.bin";
            if (openFileDialog.ShowDialog() == true)
            {
                FilePath = openFileDialog.FileName;
            }
        }
    }
}
