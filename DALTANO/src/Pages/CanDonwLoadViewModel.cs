/*
 * Downloads a .bin file to a board over CAN, and also sends reset, boot-entry and run-app
 * commands. Each command runs on a background task and goes through WriteBytes, which wraps a
 * payload in a DOWN_LOAD frame and, when a reply is wanted, counts only a reply with data 1 as
 * success. DoDownLoad reads the file in 2048-byte packets, Send retries each packet, and SendData
 * sends a header with index, length and CRC32 followed by the bytes in frames of up to eight.
 * During a command MyReciveData is detached from the shared MainViewModel.Comm and ShowLoading is
 * true; both are restored when it ends.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Comm;
using Comm.Utils;
using ExcelHelper;
using DALTANO.SQL;
using Ginkgo.Views.ReciveView;
using Microsoft.Win32;
using Stylet;
using ZdfFlatUI;
using Action = System.Action;
using Application = System.Windows.Application;
using MessageBox = ZdfFlatUI.ZMessageBox;

namespace DALTANO.Pages
{
    public class CanDonwLoadViewModel : Screen
    {
        public bool ShowLoading
        {
            get => _ShowLoading;
            set
            {
                if (_ShowLoading == value)
                    return;
                _ShowLoading = value;
                this.OnPropertyChanged(nameof(ShowLoading));
            }
        }

        /// <summary>
        /// Rate labels in the same text form that the CurBaudRate setter passes unchanged to the
        /// CanHelper constructor.
        /// </summary>
        public static string[] BaudRates { get; set; } =
            {"10Kbps", "20Kbps", "40Kbps", "50Kbps", "80Kbps", "100Kbps", "125Kbps", "200Kbps", "250Kbps", "400Kbps", "500Kbps", "666Kbps", "800Kbps", "1000Kbps" };

        private string filePath = string.Empty;
        private bool _ShowLoading;
        private ReciveViewModel _reciveView;
        /// <summary>
        /// Backing field of CurBaudRate; SetComm writes it directly so that taking over a
        /// connection does not run the reconnect in the setter.
        /// </summary>
        public string curBaudRate;

        public ReciveViewModel _ReciveView
        {
            get => _reciveView;
            set
            {
                if (Equals(_reciveView, value))
                    return;
                _reciveView = value;
                this.OnPropertyChanged(nameof(_ReciveView));
            }
        }

        public string CurBaudRate
        {
            get => curBaudRate;
            set
            {
                if (curBaudRate == value) return;
                curBaudRate = value;
                this.OnPropertyChanged(nameof(CurBaudRate));
                // Detaches the handler from the connection that is about to be replaced, so the
                // closed connection no longer calls into this page.
                MainViewModel.Comm.ReciveData -= MyReciveData;
                if (this.Comm != null)
                {
                    // A new CanHelper is built on the same device, device index and channel with
                    // the new rate, because the rate is fixed at construction; the old one is
                    // closed first so the device is free to open again. If no connection was set
                    // yet, none is opened here and the shared connection is left as it is.
                    this.Comm.Disconnection();
                    this.Comm = new CanHelper(this.Comm.m_device, this.Comm.m_devind, this.Comm.m_canind, curBaudRate);
                    this.Comm.Connection();
                    MainViewModel.Comm = this.Comm;
                    // Removing before adding leaves the handler attached once even if it was
                    // already on this connection.
                    MainViewModel.Comm.ReciveData -= MyReciveData;
                    MainViewModel.Comm.ReciveData += MyReciveData;
                }
            }
        }

        private CanHelper _comm;
     

        /// <summary>
        /// Connection this page sends on. It may be a different object from MainViewModel.Comm,
        /// whose event the page listens to, until a rate change assigns the same new object to
        /// both.
        /// </summary>
        private CanHelper Comm
        {
            get => _comm;
            set
            {
                if (Equals(_comm, value))
                    return;
                _comm = value;
                this.OnPropertyChanged(nameof(Comm));
            }
        }

        public CanDonwLoadViewModel(ReciveViewModel reciveView)
        {
            _ReciveView = reciveView;
        }

        /// <summary>
        /// can must not be null, because its rate is read at once; the rate goes into the backing
        /// field so no disconnect or reconnect happens.
        /// </summary>
        public void SetComm(CanHelper can)
        {
            Comm = can;
            curBaudRate = Comm.m_baudRate;
        }

        /// <summary>
        /// Only a Yes answer proceeds; the send then runs on a background task while the loading
        /// state shows.
        /// </summary>
        public void 复位()
        {
            if (MessageBox.Show("BMS板将复位,是否确认复位?", "复位",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ShowLoading = true;
                Task.Run(() =>
                {
                    Reset();
                });
            }
        }

        private void Reset()
        {
            MainViewModel.Comm.ReciveData -= MyReciveData;

            // Register address derived from the cell count: with 16 cells it is 32 + 16 + 16 = 64.
            var addr = 32 + MainViewModel.CellCount + 16;

            BaseData data = new BaseData
            {
                lmAddr = (uint)MainViewModel.BMSID,
                Code = CommCode.WRITE,
                rAddr = addr,
                data = 0xCCDD
            };

            // No reply is awaited, so the loading state ends as soon as the frame has been handed
            // to the connection.
            Comm.SendData(data);

            ShowLoading = false;
            MainViewModel.Comm.ReciveData += MyReciveData;
        }

        /// <summary>
        /// The handler is detached before the task starts; EnterBoot restores it and the loading
        /// flag after the reply check.
        /// </summary>
        public void 进入BOOT()
        {
            MainViewModel.Comm.ReciveData -= MyReciveData;
            ShowLoading = true;
            Task.Run(() =>
            {
                EnterBoot();
            });
        }

        private void EnterBoot()
        {
            byte[] data = new byte[] { 0xFF, 0x42, 0x6F, 0x6F, 0x74 };
            // On failure WriteBytes has already logged the reason, so only success adds a line
            // here.
            if (WriteBytes(1933, data, true))
            {
                _ReciveView.AddInfo($"boot state");
            }

            ShowLoading = false;
            MainViewModel.Comm.ReciveData += MyReciveData;
        }

        public void 运行APP()
        {
            MainViewModel.Comm.ReciveData -= MyReciveData;

            ShowLoading = true;
            Task.Run(() =>
            {
                byte[] data = new byte[] { 0x03, 0x42, 0x6F, 0x6F, 0x74 };
                if (WriteBytes(1934, data, true))
                {
                    _ReciveView.AddInfo($"app state");
                }

                ShowLoading = false;
                MainViewModel.Comm.ReciveData += MyReciveData;
            });
        }

        /// <summary>
        /// With needRead the frame goes through SendAndRead with a limit of 300; an exception is
        /// logged with the ID and gives false, and a reply succeeds only when its data field is
        /// 0x0001. Without needRead the result of SendData is returned and no reply is checked.
        /// </summary>
        private bool WriteBytes(uint lmAddr, byte[] data, bool needRead)
        {
            var cmd = new BaseData()
            {
                lmAddr = lmAddr,
                Code = CommCode.DOWN_LOAD
            };
            cmd.Buff.AddRange(data);

            if (needRead)
            {
                BaseData recive;
                try
                {
                    recive = Comm.SendAndRead(cmd, 300);
                }
                catch (Exception e)
                {
                    _ReciveView.AddErr($"ERR： {e.Message} | ID= {lmAddr}");
                    return false;
                }
                if (recive.data == 0x0001)
                {
                    _ReciveView.AddInfo($"SUCCESS： data={recive.data} | ID= {recive.lmAddr}");
                    return true;
                }

                _ReciveView.AddInfo($"ERR： data={recive.data} | ID= {recive.lmAddr}");
                return false;
            }
            else
            {
                return Comm.SendData(cmd);
            }
        }

        /// <summary>
        /// Setting a new path reads the file's length from disk into FileSize; reading Length of a
        /// file that does not exist throws.
        /// </summary>
        public string FilePath
        {
            get => filePath;
            set
            {
                if (string.Equals(filePath, value, StringComparison.Ordinal))
                    return;
                if (filePath != null && filePath.Equals(value))
                    return;
                filePath = value;
                this.OnPropertyChanged(nameof(FilePath));

                FileInfo fileInfo = new FileInfo(filePath);
                FileSize = fileInfo.Length;
            }
        }

        private long _fileSize;
        public long FileSize
        {
            get => _fileSize;
            set
            {
                if (_fileSize == value)
                    return;
                _fileSize = value;
                this.OnPropertyChanged(nameof(FileSize));
            }
        }

        /// <summary>
        /// Bytes sent so far: SendData adds to it per frame, and Send restores it when a packet
        /// attempt fails.
        /// </summary>
        private long _progressValue;
        public long ProgressValue
        {
            get => _progressValue;
            set
            {
                if (_progressValue == value)
                    return;
                _progressValue = value;
                this.OnPropertyChanged(nameof(ProgressValue));
            }
        }

        /// <summary>
        /// The catch ends the loading state and reattaches the handler only when DoDownLoad throws;
        /// on a normal return DoDownLoad does both itself.
        /// </summary>
        public void DownLoad()
        {
            MainViewModel.Comm.ReciveData -= MyReciveData;
            ShowLoading = true;
            Task.Run(() =>
            {
                try
                {
                    DoDownLoad();
                }
                catch (Exception e)
                {
                    // No file chosen, or the file cannot be opened or read.
                    _ReciveView.AddErr($"------Stop  下载失败: {e.Message}");
                    ShowLoading = false;
                    MainViewModel.Comm.ReciveData += MyReciveData;
                }
            });
        }

        /// <summary>
        /// Stops at the first packet that Send gives up on. Example: a 5000-byte file becomes
        /// packets 0, 1 and 2 of 2048, 2048 and 904 bytes.
        /// </summary>
        private void DoDownLoad()
        {
            var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read);

            ProgressValue = 0;

            // The index travels in one header byte, so it counts 0 to 255 and then starts again at
            // 0.
            byte pIndex = 0x00;
            const int pDataSize = 2048;

            bool result = true;
            while (true)
            {
                // A fresh buffer per packet; the last one may be only partly filled, and pLen, not
                // the buffer size, is what Send and the CRC use.
                byte[] data = new byte[pDataSize];
                int pLen = file.Read(data, 0, pDataSize);
                // An empty file sends no packets and still reports a completed download.
                if (pLen == 0)
                    break;
                if (!Send(data, pLen, pIndex))
                {
                    result = false;
                    break;
                }
                _ReciveView.AddInfo($"写入成功  p={pIndex}");
                pIndex++;
            }
            if (!result)
            {
                _ReciveView.AddErr($"写入成功失败  p={pIndex}");

            }

            file.Close();
            file.Dispose();

            if (result)
                _ReciveView.AddInfo($"------Stop  下载完成---------");
            else
                _ReciveView.AddInfo($"------Stop  下载失败---------");


            ShowLoading = false;
            MainViewModel.Comm.ReciveData += MyReciveData;
        }



 

        /// <summary>
        /// Each failed attempt restores ProgressValue to its value before that attempt, so frames
        /// counted during it are taken back out. After ten failed attempts an empty frame is sent
        /// to ID 1935 until one is acknowledged, at most ten times; every path through this second
        /// loop returns false.
        /// </summary>
        private bool Send(byte[] data, int rlen, byte p)
        {
            for (int i = 0; i < 10; i++)
            {
                _ReciveView.AddInfo($"第{i + 1}次尝试写入,p={p}  ,data len = {rlen}");
                var backup = ProgressValue;
                if (SendData(data, rlen, p))
                {
                    return true;
                }
                ProgressValue = backup;
            }

            for (int i = 0; i < 10; i++)
            {
                if (WriteBytes(1935, new byte[0], true))
                {
                    _ReciveView.AddInfo($"中止    OK");
                    break;
                }
                else
                {
                    if (i == 9)
                    {
                        _ReciveView.AddErr($"中止    失败");
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false if the header or the final frame is not acknowledged, or if building or
        /// sending a frame throws; only the final frame of the packet awaits a reply.
        /// </summary>
        private bool SendData(byte[] data, int rlen, byte p)
        {
            var crc = Crc32.crc32(data, rlen);
            // Header layout: 0x02, packet index, length as two bytes high first, then the CRC32 as
            // four bytes high first. For rlen 2048 the length bytes are 0x08 and 0x00.
            byte[] header = new byte[8] { 0x02,
                p,
                (byte) (rlen >> 8),
                (byte) (rlen),
                (byte) (crc >> 24),
                (byte) (crc >> 16),
                (byte) (crc >> 8),
                (byte) ((crc))};

            if (WriteBytes(1934, header, true))
            {
                _ReciveView.AddInfo($"CRC OK  p={p}");
            }
            else
            {
                _ReciveView.AddErr($"CRC Err p={p}");
                return false;
            }

            var index = 0;
            while (true)
            {
                try
                {

                    var pLeftSize = rlen - index;

                    // Only more than eight bytes left takes the unacknowledged path, so the last
                    // eight or fewer go as the acknowledged frame. Example: 2048 bytes go as 255
                    // frames of eight plus a final eight; 904 as 112 frames plus a final eight; 20
                    // as two frames plus a final four.
                    if (pLeftSize > 8)
                    {
                        var chunk = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
                        for (int j = 0; j < 8; j++)
                        {
                            chunk[j] = data[index + j];
                        }

                        WriteBytes(1934, chunk, false);
                        Thread.Sleep(1);
                        index += 8;
                        ProgressValue += 8;
                    }
                    else
                    {
                        var chunk = new byte[pLeftSize];
                        for (int j = 0; j < pLeftSize; j++)
                        {
                            chunk[j] = data[index + j];
                        }

                        if (WriteBytes(1934, chunk, true))
                        {
                            index += pLeftSize;
                            ProgressValue += pLeftSize;
                            return true;
                        }
                        return false;
                    }
                }
                catch (Exception e)
                {
                    _ReciveView.AddErr($"包写入异常:{e.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Removing before adding keeps a reloaded view from attaching the handler twice.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
          
            MainViewModel.Comm.ReciveData -= MyReciveData;
            MainViewModel.Comm.ReciveData += MyReciveData;
        }

        protected override void OnClose()
        {
            base.OnClose();
            MainViewModel.Comm.ReciveData -= MyReciveData;
        }

        /// <summary>
        /// A pool thread installs a dispatcher context and posts the logging through it, so
        /// PreAddLog runs on the UI thread whichever thread raised the event.
        /// </summary>
        private void MyReciveData(List<BaseData> datas)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(
                    Application.Current.Dispatcher));
                SynchronizationContext.Current?.Post(pl =>
                {
                    for (int i = 0; i < datas.Count; i++)
                    {
                        PreAddLog(datas[i]);
                    }
                }, null);
            });
        }

        private void PreAddLog(BaseData data)
        {
            // Logs only when the shared connection's runtime type is named exactly CanHelper; for
            // any other type the frame is not logged here.
            if (MainViewModel.Comm.GetType().Name.Equals(nameof(CanHelper)))
            {
                if (data.IsErr)
                {
                    _ReciveView.AddErr(data.Data);
                }
                else
                {
                    _ReciveView.AddInfo(data.Data);
                }

            }
        }

        /// <summary>
        /// Only .bin files are offered; cancelling leaves the path as it was.
        /// </summary>
        public void OnOpenFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = $"app|*.bin"
            };
            if (openFileDialog.ShowDialog().GetValueOrDefault() == true)
            {
                FilePath = openFileDialog.FileName;

            }
        }
    }
}
