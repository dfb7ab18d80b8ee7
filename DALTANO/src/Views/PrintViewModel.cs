/*
 * Backs a print page that writes text into two configurable BMS address regions, reads it back as
 * hex-decoded text, and prints serial-number and SIM labels through TSCLIB_DLL. Each region has
 * its own address, length, value to write and value read back. A write sends WRITE_MORE over the
 * shared MainViewModel.Comm link and, on a reply without error, starts a background READ of the
 * same region. The two values to write persist in a JSON file beside the executable: the
 * constructor loads it and every accepted write saves it, and both paths then start a read of the
 * second region. Label printing runs on a worker thread, and SIM details come from AT text
 * commands sent over the same link.
 */
using System;
using Stylet;
using Comm;
using System.IO;
using System.Text;
using System.Windows;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DALTANO;
using ZdfFlatUI;

namespace DALTANO.Views
{
    /// <summary>
    /// Stylet Screen whose setters raise property-change notices only when the value differs,
    /// comparing strings ordinally, so assigning the same value again causes no extra notification.
    /// </summary>
    public class PrintViewModel : Screen
    {
        private int bMS_NUM_LENGTH;
        public int BMS_NUM_LENGTH
        {
            get { return bMS_NUM_LENGTH; }
            set
            {
                if (bMS_NUM_LENGTH == value)
                {
                    return;
                }
                bMS_NUM_LENGTH = value;
                base.OnPropertyChanged("BMS_NUM_LENGTH");
            }
        }

        private string sn;
        public string SerialNumber
        {
            get { return sn; }
            set
            {
                if (string.Equals(sn, value, StringComparison.Ordinal))
                {
                    return;
                }
                sn = value;
                base.OnPropertyChanged("SerialNumber");
            }
        }

        private string type;
        public string Type
        {
            get { return type; }
            set
            {
                if (string.Equals(type, value, StringComparison.Ordinal))
                {
                    return;
                }
                type = value;
                base.OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Label layout values X, Y, H, QRX and QRY are passed unchanged to printFinanceCode2;
        /// their units are whatever that call expects, and no range is checked here.
        /// </summary>
        private int x = 20;
        public int X
        {
            get { return x; }
            set
            {
                if (x == value)
                {
                    return;
                }
                x = value;
                base.OnPropertyChanged("X");
            }
        }

        private int y = 20;
        public int Y
        {
            get { return y; }
            set
            {
                if (y == value)
                {
                    return;
                }
                y = value;
                base.OnPropertyChanged("Y");
            }
        }

        private int h = 64;
        public int H
        {
            get { return h; }
            set
            {
                if (h == value)
                {
                    return;
                }
                h = value;
                base.OnPropertyChanged("H");
            }
        }

        /// <summary>
        /// Copy count shared by both the serial label and the SIM label print paths.
        /// </summary>
        private int copy = 1;
        public int Copy
        {
            get { return copy; }
            set
            {
                if (copy == value)
                {
                    return;
                }
                copy = value;
                base.OnPropertyChanged("Copy");
            }
        }
        private int qrCodeX = 328;
        public int QRX
        {
            get { return qrCodeX; }
            set
            {
                if (qrCodeX == value)
                {
                    return;
                }
                qrCodeX = value;
                base.OnPropertyChanged("QRX");
            }
        }
        private int qrCodeY =46;
        public int QRY
        {
            get { return qrCodeY; }
            set
            {
                if (qrCodeY == value)
                {
                    return;
                }
                qrCodeY = value;
                base.OnPropertyChanged("QRY");
            }
        }

        /// <summary>
        /// Loads the saved write values and, through SaveOrLoadWriteData, starts a read of the
        /// second region when a connection is open; a missing file leaves DataMore and DataMore2
        /// null.
        /// </summary>
        public PrintViewModel()
        {
            SaveOrLoadWriteData(false);
        }

        #region SIM打印参数

        private string cgsn;
        public string CGSN
        {
            get
            {
                return cgsn;
            }
            set
            {
                if (string.Equals(cgsn, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                cgsn = value;
                base.OnPropertyChanged("CGSN");
            }
        }

        private string ccid;
        public string CCID
        {
            get
            {
                return ccid;
            }
            set
            {
                if (string.Equals(ccid, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                ccid = value;
                base.OnPropertyChanged("CCID");
            }
        }

        /// <summary>
        /// SIM label layout passed to PrintSIMInfo along with CGSN, CCID and Copy; the defaults are
        /// starting positions and size, with no range check.
        /// </summary>
        private int _qrX = 20;
        public int qrX
        {
            get { return _qrX; }
            set
            {
                if (_qrX == value)
                {
                    return;
                }
                _qrX = value;
                base.OnPropertyChanged("qrX");
            }
        }

        private int _qrY = 30;
        public int qrY
        {
            get { return _qrY; }
            set
            {
                if (_qrY == value)
                {
                    return;
                }
                _qrY = value;
                base.OnPropertyChanged("qrY");
            }
        }

        private int _qrW = 3;
        public int qrW
        {
            get { return _qrW; }
            set
            {
                if (_qrW == value)
                {
                    return;
                }
                _qrW = value;
                base.OnPropertyChanged("qrW");
            }
        }

        private int _tX = 112;
        public int tX
        {
            get { return _tX; }
            set
            {
                if (_tX == value)
                {
                    return;
                }
                _tX = value;
                base.OnPropertyChanged("tX");
            }
        }

        private int _tY = 70;
        public int tY
        {
            get { return _tY; }
            set
            {
                if (_tY == value)
                {
                    return;
                }
                _tY = value;
                base.OnPropertyChanged("tY");
            }
        }

        /// <summary>
        /// Print option flags passed to printFinanceCode2; printCode also requires PringBar or
        /// PringQR to be set before it logs or prints anything.
        /// </summary>
        private bool _isPrintJX = true;
        public bool PrintJX
        {
            get { return _isPrintJX; }
            set
            {
                if (_isPrintJX == value)
                {
                    return;
                }
                _isPrintJX = value;
                base.OnPropertyChanged("PrintJX");
            }
        }

        private bool _isPringBar = true;
        public bool PringBar
        {
            get { return _isPringBar; }
            set
            {
                if (_isPringBar == value)
                {
                    return;
                }
                _isPringBar = value;
                base.OnPropertyChanged("PringBar");
            }
        }

        private bool _isPringQR = true;
        public bool PringQR
        {
            get { return _isPringQR; }
            set
            {
                if (_isPringQR == value)
                {
                    return;
                }
                _isPringQR = value;
                base.OnPropertyChanged("PringQR");
            }
        }
        #endregion

        #region 写入、读取数据
        /// <summary>
        /// Overwritten with MainViewModel.BMSID before every write or read of the first region, so
        /// a value bound from the view is not used for addressing.
        /// </summary>
        private int _deviceAddr = 1;
        public int DeviceAddr
        {
            get { return _deviceAddr; }
            set
            {
                if (_deviceAddr == value)
                {
                    return;
                }
                _deviceAddr = value;
                base.OnPropertyChanged("DeviceAddr");
            }
        }

        private int _deviceAddr2 = 1;
        public int DeviceAddr2
        {
            get { return _deviceAddr2; }
            set
            {
                if (_deviceAddr2 == value)
                {
                    return;
                }
                _deviceAddr2 = value;
                base.OnPropertyChanged("DeviceAddr2");
            }
        }

        /// <summary>
        /// Start address of each region; the two regions differ only in these addresses, their
        /// lengths and their string fields.
        /// </summary>
        private int _TestSAddr = 0x03E8;
        public int TestSAddr
        {
            get { return _TestSAddr; }
            set
            {
                if (_TestSAddr == value)
                {
                    return;
                }
                _TestSAddr = value;
                base.OnPropertyChanged("TestSAddr");
            }
        }

        private int _TestSAddr2 = 0x041A;
        public int TestSAddr2
        {
            get { return _TestSAddr2; }
            set
            {
                if (_TestSAddr2 == value)
                {
                    return;
                }
                _TestSAddr2 = value;
                base.OnPropertyChanged("TestSAddr2");
            }
        }

        /// <summary>
        /// Length of each region; requests carry half of it in data, so 20 sends 10, and an odd
        /// value such as 21 also sends 10 by integer division.
        /// </summary>
        private int _TestLength = 20;
        public int TestLength
        {
            get { return _TestLength; }
            set
            {
                if (_TestLength == value)
                {
                    return;
                }
                _TestLength = value;
                base.OnPropertyChanged("TestLength");
            }
        }

        private int _TestLength2 = 20;
        public int TestLength2
        {
            get { return _TestLength2; }
            set
            {
                if (_TestLength2 == value)
                {
                    return;
                }
                _TestLength2 = value;
                base.OnPropertyChanged("TestLength2");
            }
        }

        /// <summary>
        /// Text to write into the first region; it is persisted under the JSON key dataWrite2,
        /// while DataMore2 goes under dataWrite1, and loading maps them back the same way.
        /// </summary>
        private string _testDataMore;
        public string DataMore
        {
            get
            {
                return _testDataMore;
            }
            set
            {
                if (string.Equals(_testDataMore, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _testDataMore = value;
                base.OnPropertyChanged("DataMore");
            }
        }

        private string _testDataMore2;
        public string DataMore2
        {
            get
            {
                return _testDataMore2;
            }
            set
            {
                if (string.Equals(_testDataMore2, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _testDataMore2 = value;
                base.OnPropertyChanged("DataMore2");
            }
        }

        /// <summary>
        /// Decoded text last read from the first region; it keeps its previous value when a read
        /// fails or returns no data.
        /// </summary>
        private string _DataRMore;
        public string DataRMore
        {
            get
            {
                return _DataRMore;
            }
            set
            {
                if (string.Equals(_DataRMore, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _DataRMore = value;
                base.OnPropertyChanged("DataRMore");
            }
        }

        private string _DataRMore2;
        public string DataRMore2
        {
            get
            {
                return _DataRMore2;
            }
            set
            {
                if (string.Equals(_DataRMore2, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _DataRMore2 = value;
                base.OnPropertyChanged("DataRMore2");
            }
        }

        /// <summary>
        /// Filled with the same decoded text as DataRMore2 on every successful read of the second
        /// region.
        /// </summary>
        private string chanpinxinghao;
        public string ChanPinModel
        {
            get { return chanpinxinghao; }
            set
            {
                if (chanpinxinghao == value)
                {
                    return;
                }
                chanpinxinghao = value;
                base.OnPropertyChanged("ChanPinModel");
            }
        }

        /**
         * 写入数据到bms
         * */
        public void OnPrintWrite()
        {
            // Empty or null input stops with a message, and nothing is sent or saved; a value
            // needs at least four characters, so "abc" is refused and "abcd" goes through.
            if (string.IsNullOrEmpty(DataMore))
            {
                MessageBox.Show("写入的值不能为空！");
                return;
            }
            else if (DataMore.Length <= 3)
            {
                MessageBox.Show("写入值长度需大于3！");
                return;
            }
            // Saving also starts a background read of the second region through
            // SaveOrLoadWriteData, before this write of the first region is sent.
            SaveOrLoadWriteData(true);
            DeviceAddr = MainViewModel.BMSID;
            // The request names the device, the start address, half of TestLength as the count,
            // and the text to write; Type SN is set after the initializer.
            BaseData bd = new BaseData()
            {
                lmAddr = (uint)DeviceAddr,
                Code = CommCode.WRITE_MORE,
                rAddr = TestSAddr,
                data = TestLength / 2,
                Data = DataMore
            };
            bd.Type = DataType.SN;

            // Blocks the calling thread until a reply arrives or AppConfig.WaitTime passes; a null
            // reply or one flagged as an error ends the method silently with no read-back.
            BaseData rBase = MainViewModel.Comm.SendAndRead(bd, AppConfig.WaitTime);
            if (rBase == null) return;
            if (rBase.IsErr) return;

            // 补充自动读取第一个内容
            OnPrintRead();
        }
        /**
         * 从BMS中读取内容
         * 
         * */
        public void OnPrintRead()
        {
            // Like the write, the read addresses the device by the current BMSID rather than a
            // stored value.
            DeviceAddr = MainViewModel.BMSID;

            // The read runs on a worker thread, so DataRMore changes only after this method has
            // returned.
            Task.Run(() =>
            {

                ReadDataTest();

                UpdateCellViewMsg2 msg = new UpdateCellViewMsg2();
                msg.PACK_SN = DataRMore;
            });
        }
        /// <summary>
        /// Same steps as OnPrintWrite for the second region, using DeviceAddr2, TestSAddr2,
        /// TestLength2 and DataMore2.
        /// </summary>
        public void OnPrintWrite2()
        {
            if (string.IsNullOrEmpty(DataMore2))
            {
                MessageBox.Show("写入的值不能为空！");
                return;
            }
            else if (DataMore2.Length <= 3)
            {
                MessageBox.Show("写入值长度需大于3！");
                return;
            }
            // This save already triggers OnPrintRead2 before the write is sent, so a successful
            // write reads the second region twice.
            SaveOrLoadWriteData(true);
            DeviceAddr2 = MainViewModel.BMSID;
            BaseData bd = new BaseData()
            {
                lmAddr = (uint)DeviceAddr2,
                Code = CommCode.WRITE_MORE,
                rAddr = TestSAddr2,
                data = TestLength2 / 2,
                Data = DataMore2
            };
            bd.Type = DataType.SN;

            BaseData rBase = MainViewModel.Comm.SendAndRead(bd, AppConfig.WaitTime);
            if (rBase == null) return;
            if (rBase.IsErr) return;

            // 补充自动读取第一个内容
            OnPrintRead2();
        }
        public void OnPrintRead2()
        {
            DeviceAddr2 = MainViewModel.BMSID;
            // This read also runs from the constructor through SaveOrLoadWriteData; there a
            // missing or closed link makes it return without doing anything.
            if (MainViewModel.Comm == null || !MainViewModel.Comm.IsConnected)
            {
                return;
            }

            Task.Run(() =>
            {

                ReadDataTest2();

                UpdateCellViewMsg2 msg = new UpdateCellViewMsg2();
                msg.PACK_SN = DataRMore2;
            });
        }

        /**
         * 保存或读取保存的值
         * */
        private void SaveOrLoadWriteData(bool isSaveData)
        {
            try
            {
                // The file name is fixed and sits in the application base directory; saving
                // overwrites the whole file.
                string writeDate_Path = AppDomain.CurrentDomain.BaseDirectory + "saveWriteDate.json";
                if (isSaveData)
                {
                    // Only the two write values are stored; addresses, lengths and label settings
                    // are not persisted.
                    JObject jsonObject = new JObject();
                    jsonObject["dataWrite1"] = DataMore2;
                    jsonObject["dataWrite2"] = DataMore;

                    StreamWriter writer = new StreamWriter(writeDate_Path, false);
                    writer.Write(jsonObject);
                    writer.Close();
                }
                else if (File.Exists(writeDate_Path))
                {
                    StreamReader reader = new StreamReader(writeDate_Path);
                    string json = reader.ReadToEnd();
                    if (reader != null)
                        reader.Close();

                    // Malformed JSON throws here. A file lacking either key makes the indexer
                    // return null and ToObject throw, which the catch logs; if only dataWrite2 is
                    // missing, DataMore2 is already set.
                    JObject obj = (JObject)JsonConvert.DeserializeObject(json);
                    DataMore2 = obj["dataWrite1"].ToObject<string>();
                    DataMore = obj["dataWrite2"].ToObject<string>();
                }
                // Runs after both a save and a load, and also when the file does not exist; an
                // exception above skips it.
                OnPrintRead2();


            }
            catch (Exception e)
            {
                // Errors go only to the console, so the page keeps its defaults and the user sees
                // no message.
                Console.WriteLine("'打印'页初始化异常：{0}", e.Message);
            }
        }
        /// <summary>
        /// Reads TestLength / 2 units from the first region, preprocesses the reply through
        /// MainViewModel.PreAnalysisBMSData, and decodes the resulting hex string into DataRMore.
        /// </summary>
        private void ReadDataTest()
        {
            BaseData bd = new BaseData()
            {
                lmAddr = (uint)DeviceAddr,
                Code = CommCode.READ,
                rAddr = TestSAddr,
                data = TestLength / 2,
                Type = DataType.SN,
            };

            BaseData rBase = MainViewModel.Comm.SendAndRead(bd, AppConfig.WaitTime);
            if (rBase == null) return;
            if (rBase.IsErr) return;
            //增加对Can通信的支持，在使用Can通信是不需要对数据进行预处理
            string data = MainViewModel.PreAnalysisBMSData(rBase);
            // The link type is chosen by its runtime class name, so a CAN class with any other
            // name is treated as non-CAN.
            if (!MainViewModel.Comm.GetType().Name.Equals("CanHelper"))
            {
                // Over non-CAN links the last four hex characters are dropped before decoding; CAN
                // data is used as returned. A preprocessed string shorter than four characters
                // gives no text.
                data = data.Length < 4 ? "" : data.Substring(0, data.Length - 4);
            }
            // An empty string leaves DataRMore unchanged.
            if (data.Length > 0)
            {
                // Each pair of hex characters becomes one byte, so eight characters give four
                // bytes; the string must have an even length, since an odd one makes the final
                // Substring throw.
                byte[] bytes = new byte[data.Length / 2];
                int n = 0;
                for (int i = 0; i < data.Length; i += 2)
                {
                    bytes[n] = Convert.ToByte(data.Substring(i, 2), 16);
                    n++;
                }
                // Bytes are decoded with the system default code page, and zero bytes at the end
                // decode to NUL characters that TrimEnd removes; for example, four bytes ending in
                // two zeros give a two-character string.
                string s = Encoding.Default.GetString(bytes);
                DataRMore = s.TrimEnd('\0');
            }
        }
        /// <summary>
        /// Mirror of ReadDataTest for the second region; on success it fills both DataRMore2 and
        /// ChanPinModel with the same text.
        /// </summary>
        private void ReadDataTest2()
        {
            BaseData bd = new BaseData()
            {
                lmAddr = (uint)DeviceAddr2,
                Code = CommCode.READ,
                rAddr = TestSAddr2,
                data = TestLength2 / 2,
                Type = DataType.SN,
            };

            BaseData rBase = MainViewModel.Comm.SendAndRead(bd, AppConfig.WaitTime);
            if (rBase == null) return;
            if (rBase.IsErr) return;
            string data = MainViewModel.PreAnalysisBMSData(rBase);
            if (!MainViewModel.Comm.GetType().Name.Equals("CanHelper"))
            {
                data = data.Length < 4 ? "" : data.Substring(0, data.Length - 4);
            }
            if (data.Length > 0)
            {
                byte[] bytes = new byte[data.Length / 2];
                int n = 0;
                for (int i = 0; i < data.Length; i += 2)
                {
                    bytes[n] = Convert.ToByte(data.Substring(i, 2), 16);
                    n++;
                }
                string s = Encoding.Default.GetString(bytes);
                DataRMore2 = s.TrimEnd('\0');
                ChanPinModel = s.TrimEnd('\0');
            }
        }
        #endregion

        #region 打印sim标签
        /// <summary>
        /// 打印机打印标签
        /// </summary>
        public void onClickPrintCode()
        {
            // The job runs on a worker thread; exceptions are handled inside printCode, which
            // shows them in a ZMessageBox.
            Task.Run(() => 
            {
                printCode();
            });
        }
        private void printCode()
        {
            try
            {
                // With both PringBar and PringQR off the method does nothing, not even logging,
                // whatever PrintJX is set to.
                if (PringBar || PringQR)
                {
                    // Appends the serial to a per-day file under DB\ named by local date, e.g.
                    // 20240131.txt, making the DB folder first. The serial is logged before
                    // printing, so a printer failure still leaves it in the log.
                    var path = AppDomain.CurrentDomain.BaseDirectory + "DB\\";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    StreamWriter fs = new StreamWriter(path + DateTime.Now.ToString("yyyyMMdd") + ".txt", true);
                    fs.WriteLine(SerialNumber);
                    fs.Close();

                    // Port open, print and close are paired per job; the port is closed even when
                    // the print call throws.
                    TSCLIB_DLL.openportExt();
                    try
                    {
                        // The properties are read when this line runs on the worker thread, not
                        // when the button was clicked.
                        TSCLIB_DLL.printFinanceCode2(X, Y, H, Copy, Type, SerialNumber, QRX, QRY, PrintJX, PringBar, PringQR);
                    }
                    finally
                    {
                        TSCLIB_DLL.closeportExt();
                    }
                }
            }
            catch (Exception e)
            {
                // Catches log-file and printer failures alike; a failed log write stops the job
                // before the port is opened.
                ZMessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Sends AT+CGSN twice and keeps only the second reply, then sends AT+CCID; each call
        /// passes a timeout of 500 instead of AppConfig.WaitTime and runs on the calling thread.
        /// </summary>
        public void On获取SIM卡信息()
        {
            BaseData bd = new BaseData()
            {
                Code = CommCode.STRING,
                Data = "AT+CGSN\n"
            };
            // This first reply is discarded, even when it is null.
            BaseData rBase = MainViewModel.Comm.SendAndRead(bd, 500);
            bd = new BaseData()
            {
                Code = CommCode.STRING,
                Data = "AT+CGSN\n"
            };
            rBase = MainViewModel.Comm.SendAndRead(bd, 500);
            if (rBase == null) return;
            // The whole reply buffer becomes the value as ASCII text, with no parsing; a null CGSN
            // reply returns before CCID is requested, and a null CCID reply leaves CCID as it was.
            CGSN = Encoding.ASCII.GetString(rBase.Buff.ToArray());

            bd = new BaseData()
            {
                Code = CommCode.STRING,
                Data = "AT+CCID\n"
            };

            rBase = MainViewModel.Comm.SendAndRead(bd, 500);
            if (rBase == null) return;
            CCID = Encoding.ASCII.GetString(rBase.Buff.ToArray());
        }

        public void On打印SIM卡信息()
        {
            // Like onClickPrintCode, printing runs on a worker thread, and CGSN, CCID and the
            // layout values are read when PrintSim runs.
            Task.Run(() => 
            {
                PrintSim();
            });
        }
        /// <summary>
        /// A printer error is shown in a message box, as in printCode, and the port is closed
        /// even when the print call throws.
        /// </summary>
        private void PrintSim()
        {
            try
            {
                TSCLIB_DLL.openportExt();
                try
                {
                    // Unlike printCode, nothing is logged and no option flag is checked; a label
                    // is printed whenever the port opens, even with empty CGSN or CCID.
                    TSCLIB_DLL.PrintSIMInfo(CGSN, CCID, qrX, qrY, qrW, tX, tY, Copy);
                }
                finally
                {
                    TSCLIB_DLL.closeportExt();
                }
            }
            catch (Exception e)
            {
                ZMessageBox.Show(e.Message);
            }
        }
        #endregion
    }
}
