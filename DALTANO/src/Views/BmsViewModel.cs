/*
 * Polls a battery management system (BMS) over the communication object on MainViewModel, turns
 * the hex register replies into values on BMSDataItems, and publishes the results through the
 * Stylet event aggregator. Two BackgroundWorker loops share the IsBusy flag, the counters and
 * PreDoWork. The first worker reads one BMS through GetBMSData and AnalysisBMSData. The second
 * worker either reads up to 15 serial devices through GetBMSData2 and AnalysisBMSData2, or decodes
 * CAN frames that Comm_ReciveData caches in CanDatas, using AnalysisBMSData3. Writes go through
 * SetBMSData, which sends an item's Value2 to its register. Decoded frames can be stored through
 * SQL.SQLCommand and, once the serial number is known, sent as a text line over a TCP socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Comm;
using DALTANO.Bean;
using DALTANO.Pages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stylet;
using ZdfFlatUI;
using Microsoft.Win32;

namespace DALTANO.Views
{
    public partial class BmsViewModel : Screen, IHandle<BMSDataItem>
    {
        #region variable

        private BMSDataItem _curItem;
        private int _cellCount;
        /// <summary>
        /// Used both to receive BMSDataItem write requests through Handle and to publish update
        /// messages and the whole item collection.
        /// </summary>
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// The full item list, in the order of the JSON file. The code reads it by position: [2]
        /// holds the cell-count word, [4] the value integrated as current, [50..52] the clock
        /// registers and [68..77] the location and serial words. The file order must therefore
        /// match these indexes.
        /// </summary>
        public BindableCollection<BMSDataItem> BMSDataItems
        {
            get { return _BMSDataItems; }
            set
            {
                if (Equals(BMSDataItems, value))
                    return;
                _BMSDataItems = value;
                NotifyOfPropertyChange(() => BMSDataItems);
            }
        }

        /// <summary>
        /// BMSDataItems1 to BMSDataItems3 are filled by LoadConfig2 from groups 0 to 2, sorted by
        /// Sort. BMSDataItems4 and BMSDataItems6 take groups 3 and 4 in file order.
        /// </summary>
        public BindableCollection<BMSDataItem> BMSDataItems1
        {
            get { return _bmsDataItems1; }
            set
            {
                if (Equals(BMSDataItems1, value))
                    return;
                _bmsDataItems1 = value;
                NotifyOfPropertyChange(() => BMSDataItems1);
            }
        }
        public BindableCollection<BMSDataItem> BMSDataItems2
        {
            get { return _bmsDataItems2; }
            set
            {
                if (Equals(BMSDataItems2, value))
                    return;
                _bmsDataItems2 = value;
                NotifyOfPropertyChange(() => BMSDataItems2);
            }
        }
        public BindableCollection<BMSDataItem> BMSDataItems3
        {
            get { return _bmsDataItems3; }
            set
            {
                if (Equals(BMSDataItems3, value))
                    return;
                _bmsDataItems3 = value;
                NotifyOfPropertyChange(() => BMSDataItems3);
            }
        }
        public BindableCollection<BMSDataItem> BMSDataItems4
        {
            get { return _bmsDataItems4; }
            set
            {
                if (Equals(BMSDataItems4, value))
                    return;
                _bmsDataItems4 = value;
                NotifyOfPropertyChange(() => BMSDataItems4);
            }
        }
        public BindableCollection<BMSDataItem> BMSDataItems5
        {
            get { return _bmsDataItems5; }
            set
            {
                if (Equals(BMSDataItems5, value))
                    return;
                _bmsDataItems5 = value;
                NotifyOfPropertyChange(() => BMSDataItems5);
            }
        }
        public BindableCollection<BMSDataItem> BMSDataItems6
        {
            get { return _bmsDataItems6; }
            set
            {
                if (Equals(BMSDataItems6, value))
                    return;
                _bmsDataItems6 = value;
                NotifyOfPropertyChange(() => BMSDataItems6);
            }
        }

        /// <summary>
        /// LoadConfig2 replaces the _BMSDataItems instance with the deserialized one. The group
        /// collections are cleared and refilled in place, so views bound to them keep the same
        /// instance.
        /// </summary>
        private BindableCollection<BMSDataItem> _BMSDataItems = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems1 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems2 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems3 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems4 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems5 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems6 = new BindableCollection<BMSDataItem>();
        public BMSDataItem CurItem
        {
            get { return _curItem; }
            set
            {
                if (Equals(_curItem, value))
                    return;
                _curItem = value;
                NotifyOfPropertyChange(() => CurItem);
            }
        }

        /// <summary>
        /// Defaults to a relative name, so param.json is looked up in the process working directory
        /// when InitView loads it.
        /// </summary>
        public string FilePath
        {
            get { return filePath; }
            set
            {
                if (string.Equals(filePath, value, StringComparison.Ordinal))
                {
                    return;
                }
                filePath = value;
                NotifyOfPropertyChange(() => FilePath);
            }
        }

        private string filePath = "param.json";

        /// <summary>
        /// An empty value means the serial has not been read yet. GetBMSData then retries
        /// GetSeramlBMSNum on every poll, and AnalysisBMSData uploads nothing until the value is
        /// non-empty.
        /// </summary>
        private string _str_bms_serial_num = "";
        private string STR_BMS_SERAML_NUM
        {
            get { return _str_bms_serial_num; }
            set
            {
                if (string.Equals(_str_bms_serial_num, value, StringComparison.Ordinal))
                    return;
                _str_bms_serial_num = value;
                NotifyOfPropertyChange(() => STR_BMS_SERAML_NUM);
            }
        }

        /// <summary>
        /// Gates both the socket connect in the constructor and the per-frame upload in
        /// AnalysisBMSData.
        /// </summary>
        private bool _submitData = true;
        private bool submitData
        {
            get { return _submitData; }
            set
            {
                if (_submitData == value)
                    return;
                _submitData = value;
                NotifyOfPropertyChange(() => submitData);
            }
        }

        /// <summary>
        /// Cell count shown in the cell view. AnalysisBMSData takes the high byte of item 2 when it
        /// is non-zero, else the low byte.
        /// </summary>
        private int _sjDataCells = 0;
        private int sjDataCells
        {
            get { return _sjDataCells; }
            set
            {
                if (_sjDataCells == value)
                    return;
                _sjDataCells = value;
                NotifyOfPropertyChange(() => sjDataCells);
            }
        }

        /// <summary>
        /// Latest cell voltages. AnalysisBMSData and AnalysisBMSData2 resize it to the decoded cell
        /// count, and AnalysisBMSData3 replaces it with a 16-slot array. The same array is passed
        /// to the cell-view message, the database insert and the upload text.
        /// </summary>
        private short[] cells;
        /// <summary>
        /// Charge-integration timer. PreDoWork creates it and both completion handlers dispose it.
        /// </summary>
        private System.Threading.Timer timer;

        #endregion variable

        #region socket数据

        /// <summary>
        /// StrIp and StrPort give the endpoint InitSocketData connects to. ip, outPut and CRC are
        /// written into every upload line unchanged.
        /// </summary>
        private string StrIp = "203.0.113.10";
        private int StrPort = 5002;
        private string defaultSerialNumber = "A238C25294774B79";
        private string ip = "\"upload.example\",\"5002\"";
        private string outPut = "ON";
        private string CRC = "12345";

        #endregion socket数据

        #region 方法

        #region 网路状态

        // 声明外部方法
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        //  定义4种网络状态
        private const int INTERNET_CONNECTION_MODEM = 1;

        /// <summary>
        /// Bit flags tested against the connection description that InternetGetConnectedState
        /// returns.
        /// </summary>
        private const int INTERNET_CONNECTION_LAN = 2;
        private const int INTERNET_CONNECTION_PROXY = 4;
        private const int INTERNET_CONNECTION_MODEM_BUSY = 8;

        /// <summary>
        /// Returns true whenever InternetGetConnectedState reports a connection, whatever the type
        /// bits say, since the flag tests only build a local text. Any exception from the native
        /// call also gives false.
        /// </summary>
        private bool IsOnLine()
        {
            try
            {
                string strResult = string.Empty;
                int iDescription;
                if (InternetGetConnectedState(out iDescription, 0) == false) { return false; }
                if ((iDescription & INTERNET_CONNECTION_PROXY) != 0) { strResult += " 采用代理上网  "; }
                if ((iDescription & INTERNET_CONNECTION_MODEM) != 0) { strResult += " 采用调治解调器上网 "; }
                if ((iDescription & INTERNET_CONNECTION_LAN) != 0) { strResult += " 采用网卡上网  "; }
                if ((iDescription & INTERNET_CONNECTION_MODEM_BUSY) != 0) { strResult += " MODEM被其他非INTERNET连接占用  "; }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Set once in the constructor. SendSocketData does nothing while it is false, so a
        /// connection that comes up later is not used until a new view model is built.
        /// </summary>
        private bool _isOnlineNetwork = false;

        private bool IsOnlineNetwork
        {
            get { return _isOnlineNetwork; }
            set
            {
                if (_isOnlineNetwork == value)
                    return;
                _isOnlineNetwork = value;
                NotifyOfPropertyChange(() => IsOnlineNetwork);
            }
        }

        #endregion 网路状态

        /// <summary>
        /// Created and connected only in InitSocketData. It stays null when the constructor found
        /// no connection or submitData was false, and it is never reconnected.
        /// </summary>
        private Socket socketSend;

        /// <summary>
        /// Order matters: subscribe to the aggregator, read the failure allowance from the sys
        /// file, then fill datas with 15 empty slots so GetBMSData2 and ShowDeviceData can index
        /// 0..14. The socket connect runs synchronously, so the constructor waits until Connect
        /// succeeds or throws.
        /// </summary>
        public BmsViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);
            加载配置文件();

            // Slots 0..14 match device keys 1..15 in the map that GetBMSData2 receives.
            for (var i = 0; i < 15; i++)
            {
                datas.Add("");
            }
            if (IsOnLine())
            {
                IsOnlineNetwork = true;
                Console.WriteLine("有网络哦");
                if (submitData)  //是否开启数据上传
                {
                    InitSocketData();
                }
            }
            else
            {
                IsOnlineNetwork = false;
                Console.WriteLine("断网啦");
            }
        }

        //初始化socket数据
        private void InitSocketData()
        {
            // A connect failure is only logged. socketSend then holds an unconnected socket, and
            // later sends throw into SendSocketData's catch.
            try
            {
                socketSend = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint iPEndParse = new IPEndPoint(IPAddress.Parse(StrIp), Convert.ToInt32(StrPort));
                socketSend.Connect(iPEndParse);
                Console.WriteLine("socket初始化成功");
            }
            catch(Exception ex)
            {
                Console.WriteLine("socket初始化异常=={0}",ex.Message);
            }
        }

        /// <summary>
        /// Once a send throws, this stays false. AnalysisBMSData checks it before calling
        /// SendSocketData, which is the only place that sets it back to true, so uploads stop for
        /// the life of this view model.
        /// </summary>
        private bool isSendExc = true; //发送是否异常
        //发送socket数据
        private void SendSocketData(string SNumer, string tb, string cap, string mos, string yc, string num, string vol, string curr, string soc, string soh, string cycle, string prot1, string prot2, string cellVol)
        {
            // Builds one semicolon-separated key=value line ending in "$", such as
            // "BMS:ID=<serial>;Tb=...;CRC=...;$". It encodes the line as UTF-8 and sends the bytes
            // with no length prefix, and it reads no reply.
            if (IsOnlineNetwork)
            {
                try
                {
                    isSendExc = true;
                    string strSend = "BMS:ID=" + SNumer + ";Tb=" + tb + ";Cap=" + cap + ";Tm=" + mos + ";Diff=" + yc + ";Num=" + num + ";Vol=" + vol + ";Curr=" + curr + ";SOC=" + soc + ";SOH=" + soh + ";Cycle=" + cycle + ";OutPut=" + outPut + ";Prot1=" + prot1 + ";Prot2=" + prot2 + ";Lon=0.0;Lat=0.0;IP=" + ip + ";CellVol=" + cellVol + ";CRC=" + CRC + ";$";
                    byte[] sendDatas = Encoding.UTF8.GetBytes(strSend);
                    socketSend.Send(sendDatas);
                }
                catch (Exception ex)
                {
                    isSendExc = false;
                    Console.WriteLine("socket发送异常=={0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// LoadConfig runs on a pool thread and ResetValue2 then clears the Value2 values that
        /// LoadConfig2 copied, so no write is pending after start-up. The worker handlers are
        /// attached synchronously, so this must run once: a second call would attach every handler
        /// twice.
        /// </summary>
        public void InitView()
        {
            Task.Run(() =>
            {
                LoadConfig(FilePath);
                ResetValue2();
            });
            InitWorker();
            InitWorker2();
        }

        /// <summary>
        /// Reads the whole file, rebuilds the item lists, applies the language labels and hides the
        /// loading overlay. A missing or invalid file throws out of this method, and when called
        /// inside Task.Run that exception stays in the task.
        /// </summary>
        public void LoadConfig(string file)
        {
            var sr = new StreamReader(file);
            var json = sr.ReadToEnd();
            sr.Close();
            LoadConfig2(json);
            SetLanguage();
            ShowLoading = false;
        }

        /// <summary>
        /// The Clear calls act on the old collections. BMSDataItems is then replaced by the
        /// deserialized one, which raises its change notification. Writable items get Value copied
        /// into Value2 so the file's values become pending writes. Items whose Group matches none
        /// of ParamViewModel.Groups[0..4] stay in BMSDataItems but in no group collection.
        /// </summary>
        public void LoadConfig2(string josn)
        {
            BMSDataItems.Clear();
            BMSDataItems1.Clear();
            BMSDataItems2.Clear();
            BMSDataItems3.Clear();
            BMSDataItems4.Clear();
            BMSDataItems6.Clear();

            BMSDataItems = JsonConvert.DeserializeObject<BindableCollection<BMSDataItem>>(josn);
            List<BMSDataItem> g1 = new List<BMSDataItem>();
            List<BMSDataItem> g2 = new List<BMSDataItem>();
            List<BMSDataItem> g3 = new List<BMSDataItem>();
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                if (BMSDataItems[i].CanWrite)
                {
                    BMSDataItems[i].Value2 =  BMSDataItems[i].Value;
                }
            }
            // Publishes the collection object itself, so every subscriber to
            // BindableCollection<BMSDataItem> gets the newly loaded list.
            eventAggregator.Publish(BMSDataItems);
            for (var i = 0; i < BMSDataItems.Count; i++)
            {
                if (BMSDataItems[i].Group.Equals(ParamViewModel.Groups[0]))
                {
                    g1.Add(BMSDataItems[i]);
                }
                else if (BMSDataItems[i].Group.Equals(ParamViewModel.Groups[1]))
                {
                    g2.Add(BMSDataItems[i]);
                }
                else if (BMSDataItems[i].Group.Equals(ParamViewModel.Groups[2]))
                {
                    g3.Add(BMSDataItems[i]);
                }
                else if (BMSDataItems[i].Group.Equals(ParamViewModel.Groups[3]))
                {
                    BMSDataItems4.Add(BMSDataItems[i]);
                }
                else if (BMSDataItems[i].Group.Equals(ParamViewModel.Groups[4]))
                {
                    BMSDataItems6.Add(BMSDataItems[i]);
                }
            }

            // Only groups 0 to 2 are ordered by Sort, ascending. For example, items with Sort 3,
            // 1, 2 are added as 1, 2, 3.
            g1 = g1.OrderBy(o => o.Sort).ToList();
            BMSDataItems1.AddRange(g1);
            g2 = g2.OrderBy(o => o.Sort).ToList();
            BMSDataItems2.AddRange(g2);
            g3 = g3.OrderBy(o => o.Sort).ToList();
            BMSDataItems3.AddRange(g3);
        }

        /// <summary>
        /// Clears every pending write value. SetBMSDataTask skips any item whose Value2 is null.
        /// </summary>
        private void ResetValue2()
        {
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                BMSDataItems[i].Value2 = null;
            }
        }

        /// <summary>
        /// Zeros every reading. The device-switching methods use it when the chosen device has no
        /// data.
        /// </summary>
        private void ResetValue()
        {
            for (var i = 0; i < BMSDataItems.Count; i++)
            {
                BMSDataItems[i].Value = 0;
            }
        }

        /// <summary>
        /// Nulls every comparison flag. SetAllItem writes only items whose IsEquals is false, so
        /// after this call it writes nothing until the flags are set again.
        /// </summary>
        private void ResetIsEquals()
        {
            for (var i = 0; i < BMSDataItems.Count; i++)
            {
                BMSDataItems[i].IsEquals = null;
            }
        }

        //设置顶部语言
        public void SetLanguage()
        {
            // Copies KeyCh into Key for every item when MainViewModel.LangIsDef is true, otherwise
            // KeyEn.
            if (MainViewModel.LangIsDef)
            {
                for (var i = 0; i < BMSDataItems.Count; i++)
                {
                    BMSDataItems[i].Key = BMSDataItems[i].KeyCh;
                }
            }
            else
            {
                for (var i = 0; i < BMSDataItems.Count; i++)
                {
                    BMSDataItems[i].Key = BMSDataItems[i].KeyEn;
                }
            }
        }

        #region 加载配置文件

        /// <summary>
        /// Reads the "sys" JSON file from the application base directory and takes its
        /// AnalysisExceptionCount as the failure allowance. A missing file gives 20. A file without
        /// that key makes the indexer return null, and the ToObject call then throws out of the
        /// constructor.
        /// </summary>
        private void 加载配置文件()
        {
            String fileName = AppDomain.CurrentDomain.BaseDirectory + "sys";
            if (File.Exists(fileName))
            {
                var sr = new StreamReader(fileName);
                var json = sr.ReadToEnd();
                sr.Close();
                JObject jo = (JObject)JsonConvert.DeserializeObject(json);
                this.analysisExceptionCount = jo["AnalysisExceptionCount"].ToObject<int>();
            }
            else
            {
                this.analysisExceptionCount = 20;
            }
        }

        #endregion 加载配置文件

        #region 对电池操作

        //触发界面更新

        public int CellCount
        {
            // Notifies only on change, so the cell view re-renders only when the decoded count
            // differs from the last one.
            get { return _cellCount; }
            set
            {
                if (_cellCount == value)
                    return;
                _cellCount = value;
                NotifyOfPropertyChange(() => CellCount);
            }
        }

        #region 轮询线程

        /// <summary>
        /// Shared run flag for both loops. PreDoWork (and 开始采集2 earlier) sets it; the stop methods,
        /// the completion handlers and an exhausted allowance clear it. The loops test it once per
        /// iteration, so a stop takes effect after the current poll and sleep.
        /// </summary>
        private bool _isBusy = false;

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        /// <summary>
        /// Runs the single-device poll loop DoWork. InitWorker attaches its handlers.
        /// </summary>
        public BackgroundWorker worker = new BackgroundWorker();

        /// <summary>
        /// Counts poll attempts, successful or not. GetBMSData, GetBMSData2 and ShowDeviceData3
        /// increment it.
        /// </summary>
        private int _collectedCount = 0;

        public int CollectedCount
        {
            get { return _collectedCount; }
            set
            {
                if (_collectedCount == value)
                    return;
                _collectedCount = value;
                NotifyOfPropertyChange(() => CollectedCount);
            }
        }

        private int _analysisSucceedCount = 0;

        public int AnalysisSucceedCount
        {
            get { return _analysisSucceedCount; }
            set
            {
                if (_analysisSucceedCount == value)
                    return;
                _analysisSucceedCount = value;
                NotifyOfPropertyChange(() => AnalysisSucceedCount);
            }
        }

        /// <summary>
        /// Remaining consecutive failures before the run ends. Each success resets it to
        /// analysisExceptionCount. For example, with an allowance of 20, twenty failures in a row
        /// end the run, while a success after nineteen failures resets the count to 20.
        /// </summary>
        private int _analysisExceptionCount = 10;

        public int AnalysisExceptionCount
        {
            get { return _analysisExceptionCount; }
            set
            {
                if (_analysisExceptionCount == value)
                    return;
                _analysisExceptionCount = value;
                NotifyOfPropertyChange(() => AnalysisExceptionCount);
            }
        }
        private int _exceptionAllowance = 10;

        /// <summary>
        /// Configured allowance loaded by 加载配置文件. It is separate from the AnalysisExceptionCount
        /// countdown above and is the value that countdown resets to.
        /// </summary>
        public int analysisExceptionCount
        {
            get { return _exceptionAllowance; }
            set
            {
                if (_exceptionAllowance == value)
                    return;
                _exceptionAllowance = value;
                NotifyOfPropertyChange(() => analysisExceptionCount);
            }
        }

        private void InitWorker()
        {
            worker.DoWork += DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Runs after DoWork returns and reads the bool that DoWork left in e.Result.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result false means the run ended on errors, and no statistics row is written. On a
            // normal stop the charge totals for STime..ETime are saved. The timer is disposed in
            // both branches.
            if ((bool)e.Result == false)
            {
                timer?.Dispose();
                ZMessageBox.Show("The communication is abnormal and the collection is over!", EnumPromptType.Error);
                eventAggregator.Publish(new StopMsg());
            }
            else
            {
                // Stamped here so the statistics row spans STime, set in PreDoWork, to the moment
                // the loop ended.
                ETime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (timer != null)
                {
                    timer.Dispose();
                }
                if (DataNeedSave)
                {
                    SQL.SQLCommand.InsertStatisticsData(STime, ETime, Charge, Discharge);
                }
            }

            // Resetting DBName to "Auto" makes the next run's InitDB generate a new time-stamped
            // database name.
            IsBusy = false;
            DBName = "Auto";
        }

        /// <summary>
        /// Each iteration sets Result to true, polls once, updates the countdown and sleeps at
        /// least 100 ms. When the countdown reaches 0 the iteration sets Result to false and clears
        /// IsBusy, so the loop ends. An exception anywhere, PreDoWork included, also ends the run
        /// with Result false.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                PreDoWork("");
                while (IsBusy)
                {
                    e.Result = true;
                    if (GetBMSData())
                    {
                        AnalysisExceptionCount = analysisExceptionCount;
                        AnalysisSucceedCount++;
                    }
                    else
                    {
                        AnalysisExceptionCount--;
                    }
                    if (AnalysisExceptionCount == 0)
                    {
                        IsBusy = false;
                        e.Result = false;
                    }
                    // Example: an Interval of 50 sleeps 100 ms, and an Interval of 500 sleeps 500
                    // ms.
                    Thread.Sleep(AppConfig.Interval < 100 ? 100 : AppConfig.Interval);  //2016年06月20日22:37:54 20=>100
                }
            }
            catch (Exception ex)
            {
                e.Result = false;
            }
        }

        /// <summary>
        /// fileName is a prefix for the generated database name: "" for the single-device loop and
        /// "More_" for the multi-device loop. The database is created before IsBusy is set, and a
        /// failure there throws into the caller's catch.
        /// </summary>
        private void PreDoWork(string fileName)
        {
            // Database
            if (DataNeedSave)
            {
                InitDB(fileName);
            }

            IsBusy = true;
            CollectedCount = 0;
            AnalysisExceptionCount = analysisExceptionCount;
            AnalysisSucceedCount = 0;
            SaveSucceedCount = 0;

            // Uses the same format as ETime, and the two strings are passed as-is to
            // InsertStatisticsData.
            STime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Discharge = 0;
            Charge = 0;

            // The first callback fires immediately (due time 0), then every 2000 ms.
            // TimerCallbackFun assumes this period. A timer left by the previous run is disposed
            // first.
            timer?.Dispose();
            timer = new System.Threading.Timer(TimerCallbackFun, null, 0, 2000);
        }

        public void 开始采集()
        {
            // A second start while a run is active, or before the last run has ended, is ignored.
            // RunWorkerAsync would throw if the worker were still busy.
            if (IsBusy || worker.IsBusy)
                return;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Only clears the flag. The loop finishes its current iteration and the completion handler
        /// then runs with Result true, which saves the statistics row.
        /// </summary>
        public void 停止采集()
        {
            IsBusy = false;
        }

        /// <summary>
        /// One synchronous read on the caller's thread. It leaves the failure countdown untouched
        /// and counts only successes.
        /// </summary>
        public void 手动采集()
        {
            if (GetBMSData())
            {
                AnalysisSucceedCount++;
            }
        }

        /// <summary>
        /// Asks for DataItemCount + CellCount registers; CellCount is the value left by the
        /// previous decode. For example, 80 items and 16 cells give a length of 96. DataItemCount
        /// falls back to the item count when it is not positive. A null reply, an error reply, an
        /// empty hex string or any exception gives false.
        /// </summary>
        public bool GetBMSData()
        {
            if (MainViewModel.DataItemCount <= 0)
            {
                MainViewModel.DataItemCount = BMSDataItems.Count;
            }
            int len = MainViewModel.DataItemCount + MainViewModel.CellCount;
            try
            {
                //获取序列号
                if (String.IsNullOrEmpty(STR_BMS_SERAML_NUM))
                {
                    // Runs before every poll until it yields a non-empty serial. Exceptions it
                    // throws are caught below and make this poll count as a failure.
                    GetSeramlBMSNum();
                }

                CollectedCount++;
                BaseData site = new BaseData();
                site.lmAddr = (uint)MainViewModel.BMSID;   //BMS地址
                site.Code = CommCode.READ;   //读取
                site.rAddr = 0;    //寄存器地址   tcp协议=>0,485协议=>1
                site.data = len;    //数据长度
                // Blocks this thread for up to AppConfig.WaitTime while waiting for the reply.
                BaseData receive = MainViewModel.Comm.SendAndRead(site, AppConfig.WaitTime);
                if (receive == null)
                {
                    return false;
                }
                if (receive.IsErr)  //当 RespondCode=243,直接退出
                {
                    return false;
                }
                string str = MainViewModel.PreAnalysisBMSData(receive);
                if (str == "")
                {
                    return false;
                }
                return AnalysisBMSData(str);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the write on a pool thread with the loading overlay shown. SetNull clears Value2
        /// after the attempt whether or not it succeeded, which one-shot commands such as
        /// SetBmsReset rely on. The success result of SetBMSDataTask is discarded.
        /// </summary>
        public void SetBMSData(BMSDataItem item, bool SetNull = false)
        {
            Task.Run(() =>
            {
                ShowLoading = true;
                SetBMSDataTask(item);
                if (SetNull)
                {
                    item.Value2 = null;
                }
                ShowLoading = false;
            });
        }

        /// <summary>
        /// Returns false without sending when there is no Comm, BMSID is 0 or Value2 is null.
        /// Otherwise it writes Value2 to the item's register and returns true on a non-error reply.
        /// </summary>
        private bool SetBMSDataTask(BMSDataItem item)
        {
            if (MainViewModel.Comm == null || MainViewModel.BMSID == 0)
            {
                return false;
            }
            if (item.Value2 == null)
                return false;

            try
            {
                int addr = item.Addr;   //点表地址
                // Items with a positive AddrOffset sit after the cell block, so their address
                // moves with the current cell count. For example, Addr 40, CellCount 16 and
                // AddrOffset 2 give register 58.
                if (item.AddrOffset > 0)
                {
                    addr = addr + MainViewModel.CellCount + item.AddrOffset;
                }
                BaseData site = new BaseData();
                site.lmAddr = (uint)MainViewModel.BMSID;   //BMS地址
                site.Code = CommCode.WRITE;   //写寄存器
                site.rAddr = addr;    //寄存器地址
                site.data = (int)item.Value2;
                BaseData receive = MainViewModel.Comm.SendAndRead(site, AppConfig.WaitTime);
                if (receive == null)
                {
                    return false;
                }
                if (receive.IsErr)  //当 RespondCode=243,直接退出
                {
                    return false;
                }
                // With the TCPHelper link the write reply is decoded like a poll frame, so the
                // readings refresh immediately. With other links the values update on the next
                // poll.
                if (MainViewModel.Comm.GetType().Name.Equals("TCPHelper"))
                {
                    string str = MainViewModel.PreAnalysisBMSData(receive);
                    AnalysisBMSData(str);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// The reply is 4 hex digits per 16-bit register, each parsed as a signed short: "FFFE"
        /// becomes -2. Registers 0..32 go to items 0..32, then come the cell registers, then items
        /// 33 and up. A short string throws in the first two parts, and the exception propagates to
        /// the caller, but only stops the last part quietly.
        /// </summary>
        private bool AnalysisBMSData(string str)
        {
            int start = 0;
            for (int i = 0; i < 33; i++)
            {
                BMSDataItems[i].Value = short.Parse(str.Substring(start, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                start += 4;
            }

            // Item 2 packs two cell counts into one word. For example, 0x0810 gives high 8 and low
            // 16. sjDataCells becomes 8 because a non-zero high byte wins, while the cell array
            // and MainViewModel.CellCount use the low byte, 16.
            int tb = Convert.ToInt32(BMSDataItems[2].Value);
            int 动力锂电池单体数 = (tb >> 8) & 0x00FF;
            int 动力锂电池单体数1 = tb & 0x00FF;
            sjDataCells = 动力锂电池单体数1;
            if (动力锂电池单体数 != 0)
                sjDataCells = 动力锂电池单体数;

            //如果CellCount发生变化，则立即窗体通知渲染
            CellCount = sjDataCells;
            MainViewModel.CellCount = 动力锂电池单体数1;
            // The array is reallocated only when the low-byte count changes, so the same array is
            // reused across polls.
            if (cells == null || cells.Length != MainViewModel.CellCount)
            {
                cells = new short[动力锂电池单体数1];
            }
            for (int i = 0; i < 动力锂电池单体数1; i++)
            {
                cells[i] = short.Parse(str.Substring(start, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                start += 4;
            }

            //after the first 33 datas(29+4), the next datas is cell datas
            int otherDataLen = MainViewModel.DataItemCount;
            // Item 33 + i comes from register 33 + cell count + i. The loop runs to DataItemCount,
            // which comes from MainViewModel and not from this list's length.
            for (int i = 0; i < otherDataLen - 33; i++)
            {
                try
                {
                    if (i == 19)
                    {
                        string str2 = str.Substring(start, 4);
                    }
                    BMSDataItems[i + 33].Value = short.Parse(str.Substring(start, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    start += 4;
                }
                catch (Exception ex)
                {
                    break;
                }
            }

            //触发界面更新
            var msg = new UpdatePackeViewMsg();
            // Publishes in a fixed order: the pack view first, then the cell and location message,
            // the time decode and the whole collection. Saving and uploading come after all of
            // these.
            msg.data = BMSDataItems;

            eventAggregator.Publish(msg);
            解析经纬度与序列号();
            解析时间();
            eventAggregator.Publish(this.BMSDataItems);

            //Database
            if (DataNeedSave)
            {
                // The raw hex string is stored together with the decoded values.
                SaveDataToDB(str);
            }

            // Uploads only when uploading is enabled, the serial is known and no earlier send has
            // thrown.
            if (submitData && !String.IsNullOrEmpty(STR_BMS_SERAML_NUM))
            {
                //发送socket数据
                StringBuilder cellVoltages = new StringBuilder("");
                // Joins the cell values with commas, for example "3300,3301,3299". An empty text
                // is sent when there are no cells.
                if (MainViewModel.CellCount > 0)
                {
                    for (var i = 0; i < MainViewModel.CellCount; i++)
                    {
                        cellVoltages.Append(cells[i]);
                        if (MainViewModel.CellCount - 1 != i)
                        {
                            cellVoltages.Append(",");
                        }
                    }
                }
                string cap = ((short)BMSDataItems[1].Value).ToString();
                string tbStr = ((short)BMSDataItems[2].Value).ToString();
                string mos = ((short)BMSDataItems[3].Value).ToString();
                string yc = ((short)BMSDataItems[4].Value).ToString();
                string num = ((short)BMSDataItems[5].Value).ToString();
                string vol = ((short)BMSDataItems[6].Value).ToString();
                string curr = ((short)BMSDataItems[7].Value).ToString();
                string soc = ((short)BMSDataItems[8].Value).ToString();
                string soh = ((short)BMSDataItems[9].Value).ToString();
                string prot1 = cellVoltages.ToString(); //电池电压              
                string cycle = ((short)BMSDataItems[22].Value).ToString();
                string prot2 = ((short)BMSDataItems[24].Value).ToString();
                // Difference between the highest and lowest non-zero cell, from getVoltageStr.
                string cellVol = getVoltageStr(cells);  //压差
                if(isSendExc)
                {
                    SendSocketData(STR_BMS_SERAML_NUM, prot2, cap, cycle, cellVol, tbStr, mos, yc, num, vol, curr, soc, soh, prot1);                
                }
            }
            return true;

        }

        /// <summary>
        /// Reads 10 registers from address 1000 as characters. The reply hex has its last 4 digits
        /// dropped unless the link is CanHelper. It is then turned into bytes two digits at a time,
        /// decoded with Encoding.Default and trimmed of trailing NULs. For example, "41420000"
        /// becomes the bytes 41 42 00 00, and the 00 00 are removed after decoding.
        /// </summary>
        private void GetSeramlBMSNum()
        {
            BaseData bms = new BaseData();
            bms.lmAddr = (uint)MainViewModel.BMSID;   //BMS地址
            bms.Code = CommCode.READ_MORE;   //读取
            bms.rAddr = 1000;    //寄存器地址
            bms.data = 10;    //四个寄存器中间为两个byte，所以一个寄存器表示两个字符
            bms.Type = DataType.Char;    //两个字符
            BaseData bms_receive = MainViewModel.Comm.SendAndRead(bms, AppConfig.WaitTime);
            if (bms_receive == null)
            {
                // A null or error reply leaves the serial empty, so the next poll tries again.
                return;
            }
            if (bms_receive.IsErr)  //当 RespondCode=243,直接退出
            {
                return;
            }
            string strSendSNum = MainViewModel.PreAnalysisBMSData(bms_receive);//下位机发上来的序列号字符串

            //CAN解析发送端不需要去0，RS485解析发送端需要主动去0
            if (!MainViewModel.Comm.GetType().Name.Equals("CanHelper"))
            {
                strSendSNum = strSendSNum.Substring(0, strSendSNum.Length - 4);   //去除原来上位机下发的4个0
            }

            // An odd digit count or a reply shorter than 4 digits throws here. Inside GetBMSData
            // that turns the poll into a failure.
            if (strSendSNum.Length > 0)
            {
                byte[] snBytes = new byte[strSendSNum.Length / 2];
                int byteIndex = 0;
                for (int i = 0; i < strSendSNum.Length; i += 2)
                {
                    snBytes[byteIndex] = System.Convert.ToByte(strSendSNum.Substring(i, 2), 16);    //如果越界则表示数据有问题
                    byteIndex++;
                }
                string serial = System.Text.Encoding.Default.GetString(snBytes);    //解析BMS序列号
                STR_BMS_SERAML_NUM = serial.TrimEnd('\0');
            }
        }

        #endregion 轮询线程

        #endregion 对电池操作

        #region 数据转换

        /// <summary>
        /// Zero cells are skipped, and min == 0 means no value has been seen yet. Example: [3300,
        /// 0, 3320, 3290] gives 3320 - 3290 = "30". All zeros give "0", and a null array is caught
        /// and also gives "0".
        /// </summary>
        private string getVoltageStr(short[] cellVoltage)
        {
            try
            {
                int min = 0;//最低值
                int max = 0;//最高值
                for (int i = 0; i < cellVoltage.Length; i++)
                {
                    int number = cellVoltage[i];
                    if (number != 0)
                    {
                        if (min == 0)
                        {
                            min = number;
                            max = number;
                        }
                        else
                        {
                            if (min > number)
                            {
                                min = number;
                            }
                            if (max < number)
                            {
                                max = number;
                            }
                        }
                    }
                }
                return ((max - min).ToString());
            }
            catch(Exception ex)
            {
                return ("0");
            }
        }

        /// <summary>
        /// Negative values are moved into the unsigned 16-bit range, then written as upper-case hex
        /// padded to 4 digits. For example, -2 becomes 65534, which gives "FFFE", and 10 gives
        /// "000A".
        /// </summary>
        private string ValueToHex(double value)
        {
            int temp = (int)(value < 0 ? value + 65536 : value);
            string result = Convert.ToString(temp, 16);
            int length = 4 - result.Length;
            for (int i = 0; i < length; i++)
            {
                result = "0" + result;
            }
            return result.ToUpper();
        }

        #endregion 数据转换

        #region 经纬度与序列号

        /// <summary>
        /// Latitude uses item 68 as the signed high word and item 69 as the unsigned low word,
        /// divided by 1,000,000. For example, high 1 and low -1 (so 65535) give (65536 + 65535) /
        /// 1e6 = 0.131071. Longitude uses items 70 and 71 the same way. If the list has fewer than
        /// 78 items, the exception is swallowed and no message is published.
        /// </summary>
        private void 解析经纬度与序列号()
        {
            var msg = new UpdateCellViewMsg();
            msg.dataSize = sjDataCells;
            msg.data = cells;
            try
            {
                var latHigh = this.BMSDataItems[68].Value;
                var latLow = this.BMSDataItems[69].Value;
                double latLowUnsigned = latLow < 0 ? latLow + 65536 : latLow;
                msg.Lat = (latHigh * Math.Pow(2, 16) + latLowUnsigned) / 1000000;

                var lonHigh = this.BMSDataItems[70].Value;
                var lonLow = this.BMSDataItems[71].Value;
                double lonLowUnsigned = lonLow < 0 ? lonLow + 65536 : lonLow;

                msg.Lon = (lonHigh * Math.Pow(2, 16) + lonLowUnsigned) / 1000000;

                // BMS_NUM and SNR are filled only when at least one of items 72..77 is non-zero.
                // BMS_NUM is then 24 hex digits, 4 per item, in order.
                if (BMSDataItems[72].Value != 0 || BMSDataItems[73].Value != 0 || BMSDataItems[74].Value != 0 || BMSDataItems[75].Value != 0 || BMSDataItems[76].Value != 0
                   || BMSDataItems[77].Value != 0
                    )
                {
                    var temp = ValueToHex(BMSDataItems[72].Value) + ValueToHex(BMSDataItems[73].Value) + ValueToHex(BMSDataItems[74].Value) + ValueToHex(BMSDataItems[75].Value) + ValueToHex(BMSDataItems[76].Value) + ValueToHex(BMSDataItems[77].Value);
                    msg.BMS_NUM = temp;
                    msg.SNR = (short)BMSDataItems[50].Value;
                }

                eventAggregator.Publish(msg);
            }
            catch (Exception ex)
            {
            }
        }

        #endregion 经纬度与序列号

        #region 统计

        /// <summary>
        /// STime and ETime are text in the form yyyy-MM-dd HH:mm:ss that mark the run written to
        /// the statistics table.
        /// </summary>
        private string _STime;

        public String STime
        {
            get { return _STime; }
            set
            {
                if (string.Equals(_STime, value, StringComparison.Ordinal))
                {
                    return;
                }
                _STime = value;
                NotifyOfPropertyChange(() => STime);
            }
        }

        private string _ETime;

        public String ETime
        {
            get { return _ETime; }
            set
            {
                if (string.Equals(_ETime, value, StringComparison.Ordinal))
                {
                    return;
                }
                _ETime = value;
                NotifyOfPropertyChange(() => ETime);
            }
        }
        /// <summary>
        /// Charge and Discharge are running totals from TimerCallbackFun. PreDoWork sets them back
        /// to 0 at the start of each run.
        /// </summary>
        private double _Charge;

        public double Charge
        {
            get
            {
                return _Charge;
            }
            set
            {
                if (_Charge == value)
                    return;
                _Charge = value;
                NotifyOfPropertyChange(() => Charge);
            }
        }
        private double _Discharge;

        public double Discharge
        {
            get
            {
                return _Discharge;
            }
            set
            {
                if (_Discharge == value)
                    return;
                _Discharge = value;
                NotifyOfPropertyChange(() => Discharge);
            }
        }

        /// <summary>
        /// Runs every 2 s on a timer thread. Item 4 divided by 10 is multiplied by 2/3600, turning
        /// one tick into hours. For example, an item 4 of 50 gives 5.0, so Charge grows by 5 * 2 /
        /// 3600 ≈ 0.00278. A negative reading adds its magnitude to Discharge, and zero adds
        /// nothing.
        /// </summary>
        private void TimerCallbackFun(object state)
        {
            //充电电量(T*I)
            var val = BMSDataItems[4].Value / 10.0;
            if (val > 0)
            {
                Charge += (val * 2.000 / 3600);
            }
            else if (val < 0) //放电电量(T*I)
            {
                Discharge += (-val * 2.000 / 3600);
            }
        }

        #endregion

        #region 数据库

        /// <summary>
        /// Gates database creation in PreDoWork, the per-frame inserts and the statistics row.
        /// </summary>
        private bool _DataNeedSave = true;

        public bool DataNeedSave
        {
            get
            {
                return _DataNeedSave;
            }
            set
            {
                if (_DataNeedSave == value)
                {
                    return;
                }
                _DataNeedSave = value;
                NotifyOfPropertyChange(() => DataNeedSave);
            }
        }

        /// <summary>
        /// "Auto" or blank makes InitDB generate a name. Any other value is used as the file name
        /// again on the next run.
        /// </summary>
        private string _DBName = "Auto";

        public String DBName
        {
            get
            {
                return _DBName;
            }
            set
            {
                if (string.Equals(_DBName, value, StringComparison.Ordinal))
                {
                    return;
                }
                _DBName = value;
                NotifyOfPropertyChange(() => DBName);
            }
        }

        private int _SaveSucceedCount;

        public int SaveSucceedCount
        {
            get
            {
                return _SaveSucceedCount;
            }
            set
            {
                if (_SaveSucceedCount == value)
                    return;
                _SaveSucceedCount = value;
                NotifyOfPropertyChange(() => SaveSucceedCount);
            }
        }

        /// <summary>
        /// A generated name is the prefix followed by the 12-digit yyMMddHHmmss time. The file sits
        /// in a DB folder under the application base directory, and the folder is created if
        /// missing.
        /// </summary>
        public void InitDB(string fName)
        {
            if (this.DBName.Equals("Auto") || this.DBName.Trim() == "")
            {
                DBName = fName + DateTime.Now.ToString("yyMMddHHmmss");
            }

            var path = AppDomain.CurrentDomain.BaseDirectory + "DB\\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path += DBName;

            SQL.SQLCommand.CreateNewDB(path);
        }

        /// <summary>
        /// Items 8 and 9 are each split into 16 bits, most significant first. For example, 5 gives
        /// "0000000000000101", so index 13 and index 15 are 1. A negative short still gives exactly
        /// 16 digits. Any exception skips the insert and leaves SaveSucceedCount unchanged.
        /// </summary>
        public void SaveDataToDB(string data)
        {
            try
            {

                var DataTable_write = BMSDataItems;
                var cells_write = this.cells;

                short[] faultDatas = new short[16];  //新表故障状态
                short[] runStateDatas = new short[16];  //状态（磁保持）

                string faultStr = Convert.ToString((short)Convert.ToInt32(DataTable_write[8].Value), 2).PadLeft(16, '0');  //补齐16个字节
                for (int i = 0; i < faultStr.Length; i++)
                {
                    faultDatas[i] = short.Parse(faultStr.Substring(i, 1));
                }

                string runStateStr = Convert.ToString((short)Convert.ToInt32(DataTable_write[9].Value), 2).PadLeft(16, '0');  //补齐16个字节
                for (int i = 0; i < 16; i++)
                {
                    runStateDatas[i] = short.Parse(runStateStr.Substring(i, 1));
                }

                SQL.SQLCommand.InsertData(
                    DataTable_write,
                    faultDatas,
                    runStateDatas,
                    cells_write,
                    data
                );
                SaveSucceedCount++;
            }
            catch (Exception ex)
            {
            }
        }

        #endregion 数据库

        /// <summary>
        /// Any BMSDataItem published on the aggregator triggers a write of its Value2.
        /// </summary>
        public void Handle(BMSDataItem msg)
        {
            SetBMSData(msg);
        }

        #region 参数、时间设置

        private DateTime _Date = DateTime.Now;

        /// <summary>
        /// Time chosen for SetBmsTime. RefreshBmsTime sets it to the current local time.
        /// </summary>
        public DateTime Date
        {
            get { return _Date; }
            set
            {
                if (DateTime.Equals(_Date, value))
                    return;
                _Date = value;
                NotifyOfPropertyChange(() => Date);
            }
        }

        private DateTime _BMS_DATETIME;

        /// <summary>
        /// The setter also notifies BMS_DATETIME_STR, so its formatted text refreshes with it.
        /// </summary>
        public DateTime BMS_DATETIME
        {
            get { return _BMS_DATETIME; }
            set
            {
                if (DateTime.Equals(_BMS_DATETIME, value))
                    return;
                _BMS_DATETIME = value;
                NotifyOfPropertyChange(() => BMS_DATETIME_STR);
                NotifyOfPropertyChange(() => BMS_DATETIME);
            }
        }

        public string BMS_DATETIME_STR
        {
            get
            {
                return BMS_DATETIME.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>
        /// Packs two fields into each register: year since 2000 and month, day and hour, minute and
        /// second, each as high byte and low byte. For example, day 15 and hour 9 give 15 * 256 + 9
        /// = 3849. It does nothing while item 2 is 0. The three writes are separate tasks, so their
        /// order on the link is not fixed.
        /// </summary>
        public void SetBmsTime()
        {
            //设置时间
            int year = Date.Year - 2000;
            int month = Date.Month;
            int day = Date.Day;
            int hour = Date.Hour;
            int minute = Date.Minute;
            int second = Date.Second;
            if ((int)BMSDataItems[2].Value == 0)
            {
                return;
            }
            int yearMonth = year << 8 | month;
            int dayHour = day << 8 | hour;
            int minuteSecond = minute << 8 | second;
            BMSDataItems[50].Value2 = (short)yearMonth;
            BMSDataItems[51].Value2 = (short)dayHour;
            BMSDataItems[52].Value2 = (short)minuteSecond;
            SetBMSData(BMSDataItems[50]);
            SetBMSData(BMSDataItems[51]);
            SetBMSData(BMSDataItems[52]);
        }

        public void RefreshBmsTime()
        {
            Date = DateTime.Now;
        }

        public void SetDefaultParam()
        {
            // Sends this fixed value to item 49's register once. SetNull clears Value2 afterwards
            // so nothing is left pending.
            BMSDataItems[49].Value2 = 56780;
            SetBMSData(BMSDataItems[49], true);
        }

        public void SetBmsReset()
        {
            // Same one-shot pattern as SetDefaultParam, for item 48's register.
            BMSDataItems[48].Value2 = 52445;
            SetBMSData(BMSDataItems[48], true);
        }

        #endregion 参数、时间设置

        #region 菜单键操作

        public void OnSet(BMSDataItem item)
        {
            SetBMSData(item);
        }

        /// <summary>
        /// Writes only visible items whose IsEquals is explicitly false, skipping both null and
        /// true. All writes run one after another in a single task, under one loading overlay.
        /// </summary>
        public void SetAllItem()
        {
            Task.Run(() =>
            {
                ShowLoading = true;
                for (int i = 0; i < BMSDataItems.Count; i++)
                {
                    if (BMSDataItems[i].AllowShow)
                    {
                        if (BMSDataItems[i].IsEquals != null)
                        {
                            if (BMSDataItems[i].IsEquals == false)
                            {
                                SetBMSDataTask(BMSDataItems[i]);
                            }
                        }
                    }
                }
                ShowLoading = false;
            });
        }

        /// <summary>
        /// The dialog runs on the calling thread. The overlay is turned off by LoadConfig when it
        /// finishes, so it stays on if loading throws.
        /// </summary>
        public void LoadBmsConfig()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "配置文件|*.json";

            if (ofd.ShowDialog()==true)
            {
                ShowLoading = true;
                Task.Run(() =>
                {
                    LoadConfig(ofd.FileName);
                });
            }
        }

        public void SaveBmsConfig()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "配置文件|*.json";

            if (sfd.ShowDialog()==true)
            {
                ShowLoading = true;
                Task.Run(() =>
                {
                    Save(sfd.FileName);
                });
            }
        }

        /// <summary>
        /// Clears IsEquals on the live items first, so the clones carry null. Each writable clone
        /// gets Value copied into Value2, so the file holds the current readings as values to
        /// write. The target file is overwritten.
        /// </summary>
        private void Save(string file)
        {
            ResetIsEquals();
            List<BMSDataItem> jsonData = new List<BMSDataItem>();
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                BMSDataItem item = (BMSDataItem)BMSDataItems[i].Clone();
                if (item.CanWrite)
                {
                    item.Value2 = item.Value;
                }
                item.Value = item.Value;
                jsonData.Add(item);
            }
            string json = JsonConvert.SerializeObject(jsonData);
            var sw = new StreamWriter(file, false);
            sw.Write(json);
            sw.Close();
            ShowLoading = false;
        }

        private bool _ShowLoading = false;

        public bool ShowLoading
        {
            get
            {
                return _ShowLoading;
            }
            set
            {
                if (_ShowLoading == value)
                    return;
                _ShowLoading = value;
                NotifyOfPropertyChange(() => ShowLoading);
            }
        }

        private double _baseCurr;

        /// <summary>
        /// Reference current used as the divisor in both calibration methods. A value of 0 gives an
        /// infinite or NaN result before the int cast.
        /// </summary>
        public double BaseCurr
        {
            get
            {
                return _baseCurr;
            }
            set
            {
                if (_baseCurr == value)
                    return;
                _baseCurr = value;
                NotifyOfPropertyChange(() => BaseCurr);
            }
        }

        /// <summary>
        /// New coefficient = item 45 × (item 4 × 0.1) / BaseCurr, then made positive and truncated
        /// to int. For example, item 45 = 1000, item 4 = 105 (10.5) and BaseCurr = 10 give 1050,
        /// which is written to item 45.
        /// </summary>
        public void On充电电流校准()
        {
            if (!check())
                return;
            var dlValue = BMSDataItems[4].Value*0.1;
            var sfdlxs = BMSDataItems[45].Value*dlValue / BaseCurr;
            BMSDataItems[45].Value2 = (int) Math.Abs(sfdlxs);
            SetBMSData(BMSDataItems[45]);
        }

        /// <summary>
        /// Same formula with item 46. Math.Abs turns a negative reading into a positive
        /// coefficient. For example, item 4 = -105 and item 46 = 1000 with BaseCurr = 10 give
        /// -1050, written as 1050.
        /// </summary>
        public void On放电电流校准()
        {
            if (!check())
                return;
            var dlValue = BMSDataItems[4].Value * 0.1;
            var sfdlxs = BMSDataItems[46].Value * dlValue / BaseCurr;
            BMSDataItems[46].Value2 = (int) Math.Abs(sfdlxs);
            SetBMSData(BMSDataItems[46]);
        }

        #endregion 菜单键操作

        #endregion 方法
        #region 读取can数据

        private int _curDeviceIndex = 0;

        /// <summary>
        /// Selected slot, 0..14, in serial multi-device mode. GetBMSData2 moves it when the
        /// selected device stops answering.
        /// </summary>
        public int CurDeviceIndex
        {
            get { return _curDeviceIndex; }
            set
            {
                if (_curDeviceIndex == value)
                    return;
                _curDeviceIndex = value;
                NotifyOfPropertyChange(() => CurDeviceIndex);
            }
        }

        private BindableCollection<DeviceData> _deviceDatas = null;

        /// <summary>
        /// Device slots for the multi-device views. It starts null, and the code here reads and
        /// changes its elements but does not create it.
        /// </summary>
        public BindableCollection<DeviceData> DeviceDatas
        {
            get { return _deviceDatas; }
            set
            {
                if (Equals(_deviceDatas, value))
                    return;
                _deviceDatas = value;
                NotifyOfPropertyChange(() => DeviceDatas);
            }
        }

        /// <summary>
        /// IsBusy is set here, before PreDoWork, so a second call returns at once. In CAN mode the
        /// frame cache is cleared and Comm_ReciveData is subscribed before the loop starts.
        /// </summary>
        public void 开始采集2()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            ResetValue();
            if (MainViewModel.Com_Type == CommType.CanComm)
            {
                CanDatas.Clear();
                MainViewModel.Comm.ReciveData += Comm_ReciveData;
            }
            worker2.RunWorkerAsync();
        }

        /// <summary>
        /// Unsubscribes first so no more frames are cached, then clears the flag. The loop ends
        /// after its current sleep.
        /// </summary>
        public void 停止采集2()
        {
            if (MainViewModel.Com_Type == CommType.CanComm)
            {
                MainViewModel.Comm.ReciveData -= Comm_ReciveData;
            }
            IsBusy = false;
        }
        public BackgroundWorker worker2 = new BackgroundWorker();
        /// <summary>
        /// Attaches the multi-device loop handlers. InitView calls it once, next to InitWorker.
        /// </summary>
        private void InitWorker2()
        {
            worker2.DoWork += DoWork2;
            worker2.RunWorkerCompleted += Worker_RunWorkerCompleted2;
        }

        private void Worker_RunWorkerCompleted2(object sender, RunWorkerCompletedEventArgs e)
        {
            // The handler is removed here only on error. On a normal stop, 停止采集2 has already
            // removed it. The charge timer PreDoWork started is disposed either way.
            timer?.Dispose();
            if ((bool)e.Result == false)
            {
                if (MainViewModel.Com_Type == CommType.CanComm)
                {
                    MainViewModel.Comm.ReciveData -= Comm_ReciveData;
                }
                ZMessageBox.Show("The communication is abnormal and the collection is over!", EnumPromptType.Error);
            }

            IsBusy = false;
            DBName = "Auto";
        }

        /// <summary>
        /// Serial mode polls and counts failures as DoWork does. CAN mode sends no requests: it
        /// decodes the frames Comm_ReciveData has cached, picks the first labelled device when none
        /// is selected, then ages the devices through RemoveDevice. CAN mode never lowers the
        /// countdown, so only a stop or an exception ends it.
        /// </summary>
        private void DoWork2(object sender, DoWorkEventArgs e)
        {
            try
            {
                PreDoWork("More_");
                while (IsBusy)
                {
                    e.Result = true;
                    if (MainViewModel.Com_Type == CommType.SerialPortComm)
                    {
                        if (GetBMSData2())
                        {
                            AnalysisExceptionCount = analysisExceptionCount;
                            AnalysisSucceedCount++;
                        }
                        else
                        {
                            AnalysisExceptionCount--;
                        }
                        if (AnalysisExceptionCount == 0)
                        {
                            IsBusy = false;
                            e.Result = false;
                        }
                    }
                    else if (this.CanDatas.Count > 0)
                    {
                        // "--" means no CAN device is selected. RemoveDevice sets it back to "--"
                        // when the selected device times out.
                        if (CurDeviceKey == "--")
                        {
                            for (var i = 0; i < DeviceDatas.Count; i++)
                            {
                                if (DeviceDatas[i].Label != "")
                                {
                                    CurDeviceKey = DeviceDatas[i].Label;
                                    DeviceDatas[i].IsChecked = true;
                                    break;
                                }
                            }
                        }
                        if (this.CanDatas.Keys.Contains(CurDeviceKey))
                        {
                            AnalysisBMSData3(this.CanDatas[CurDeviceKey]);
                        }
                        // Runs only while at least one device is cached, so devices are not aged
                        // when no device has any data.
                        RemoveDevice();
                    }

                    Thread.Sleep(AppConfig.Interval < 100 ? 100 : AppConfig.Interval);  //2016年06月20日22:37:54 20=>100
                }
            }
            catch (Exception ex)
            {
                e.Result = false;
            }
        }

        //i2c
        private bool AnalysisBMSData2(string str)
        {
            // Same register layout as AnalysisBMSData, but the cell count is only the low byte of
            // item 2: 0x0810 gives 16. This path publishes to the views and does not save or
            // upload.
            int start = 0;
            for (int i = 0; i < 33; i++)
            {
                BMSDataItems[i].Value = short.Parse(str.Substring(start, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                start += 4;
            }

            int 动力锂电池单体数1 = (byte)Convert.ToInt32(BMSDataItems[2].Value);
            CellCount = 动力锂电池单体数1;
            MainViewModel.CellCount = 动力锂电池单体数1;
            if (cells == null || cells.Length != MainViewModel.CellCount)
            {
                cells = new short[动力锂电池单体数1];
            }
            for (int i = 0; i < 动力锂电池单体数1; i++)
            {
                cells[i] = short.Parse(str.Substring(start, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                start += 4;
            }

            //触发界面更新
            var msg = new UpdateCellViewMsg();
            msg.dataSize = 动力锂电池单体数1;
            msg.data = cells;
            // Hex digits 40..79 are registers 10..19, which make 20 bytes decoded as the pack
            // serial text. The same registers are also parsed into items 10..19 above.
            var packSnBytes = Comm.DataConvertUtils.hexStrToByte(str.Substring(40, 40));
            msg.PackSN = Encoding.Default.GetString(packSnBytes);
            // Product of items 1, 5 and 6, taken as raw values.
            msg.SurplusSOH = BMSDataItems[1].Value * BMSDataItems[5].Value * BMSDataItems[6].Value;
            eventAggregator.Publish(msg);
            var msg2 = new UpdatePackeViewMsg();
            msg2.data = BMSDataItems;
            eventAggregator.Publish(msg2);
            eventAggregator.Publish(this.BMSDataItems);

            return true;
        }

        //CAN
        private ConcurrentDictionary<string, Dictionary<int, BaseData>> CanDatas = new ConcurrentDictionary<string, Dictionary<int, BaseData>>();

        /// <summary>
        /// Shows a cached reply without sending a request. An empty slot, meaning the device did
        /// not answer the last poll, zeros the readings instead. index must be 0..14.
        /// </summary>
        public void ShowDeviceData(int index)
        {
            CurDeviceIndex = index;
            if (datas[index] == "")
            {
                ResetValue();
                return;
            }
            AnalysisBMSData2(datas[index]);
        }

        /// <summary>
        /// Latest hex reply for each device slot, or "" when that device did not answer the last
        /// poll.
        /// </summary>
        public List<string> datas = new List<string>();

        /// <summary>
        /// One request with the fixed address 240. The reply map links device numbers 1..15 to hex
        /// strings, and slot i holds key i + 1. Answering slots are enabled and stored; the others
        /// are disabled and emptied. For example, keys {3, 7} with slot 0 selected fill slots 2 and
        /// 6 and move the selection to slot 2. A map with no key in 1..15 leaves minIndex at -1,
        /// and the exception from index -1 makes this return false.
        /// </summary>
        private bool GetBMSData2()
        {
            try
            {
                CollectedCount++;
                BaseData site = new BaseData();
                site.lmAddr = 240;   //BMS地址
                site.Code = CommCode.READ;   //读取
                site.rAddr = 0;    //寄存器地址   tcp协议=>0,485协议=>1
                // Uses the cell count from the last decode, like GetBMSData.
                site.data = 33 + MainViewModel.CellCount;    //数据长度
                BaseData receive = MainViewModel.Comm.SendAndRead(site, AppConfig.WaitTime);
                if (receive == null)
                {
                    return false;
                }
                if (receive.IsErr)  //当 RespondCode=243,直接退出
                {
                    return false;
                }

                Dictionary<int, string> map = MainViewModel.PreAnalysisBMSData2(receive);
                if (map == null || map.Count == 0)
                {
                    return false;
                }
                bool curDeviceAnswered = false;
                int minIndex = -1;
                for (var i = 0; i < 15; i++)
                {
                    var key = i + 1;
                    if (map.Keys.Contains(key))
                    {
                        var str = map[key];
                        datas[i] = str;
                        if (i == CurDeviceIndex)
                        {
                            curDeviceAnswered = true;
                        }
                        if (minIndex == -1)
                        {
                            minIndex = i;
                        }
                        DeviceDatas[i].IsEnabled = true;
                    }
                    else
                    {
                        DeviceDatas[i].IsEnabled = false;
                        datas[i] = "";
                    }
                }
                if (curDeviceAnswered)
                {
                    return AnalysisBMSData2(datas[CurDeviceIndex]);
                }
                else
                {
                    CurDeviceIndex = minIndex;
                    DeviceDatas[CurDeviceIndex].IsChecked = true;
                    return AnalysisBMSData2(datas[CurDeviceIndex]);
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Called by the comm layer with a batch of frames. The frames are processed in list order,
        /// on whatever thread raises the event.
        /// </summary>
        private void Comm_ReciveData(List<BaseData> list)
        {
            for (var i = 0; i < list.Count; i++)
            {
                PreAnalysis(list[i]);
            }
        }

        /// <summary>
        /// Accepts a frame only when bits 24..28 of the id equal 26, bits 8..23 (the device) are
        /// non-zero and bits 0..7 (the frame index) are 1..8. For example, 0x1A012303 gives 26,
        /// device 0x0123 and index 3, stored under key "123" because "X" formatting drops leading
        /// zeros.
        /// </summary>
        private void PreAnalysis(BaseData data)
        {
            uint lmAddr = data.lmAddr;
            int lmAddrLow = (int)lmAddr & 0xff;
            int lmAddrHigh = ((int)lmAddr >> 8) & 0xffff;
            if ((((int)lmAddr >> 0x18) & 0x1f) != 26 || lmAddrHigh == 0)
            {
                return;
            }
            if (lmAddrLow < 1 || lmAddrLow > 8)
            {
                return;
            }
            string lmAddrHighInfo = lmAddrHigh.ToString("X");
            // A known device's frame replaces the earlier frame with the same index, in a copy so a
            // decode walking the old set is not disturbed. The device's miss counter is reset to 0
            // so RemoveDevice keeps it.
            if (CanDatas.Keys.Contains(lmAddrHighInfo))
            {
                Dictionary<int, BaseData> canData = new Dictionary<int, BaseData>(CanDatas[lmAddrHighInfo]);
                canData[lmAddrLow] = data;
                CanDatas[lmAddrHighInfo] = canData;
                for (var i = 0; i < DeviceDatas.Count; i++)
                {
                    if (DeviceDatas[i].Label == lmAddrHighInfo)
                    {
                        DeviceDatas[i].Num = 0;
                    }
                }
            }
            else
            {
                // First frame from an unknown device: it gets a new frame map and a device slot
                // through AddDevice.
                Dictionary<int, BaseData> canData = new Dictionary<int, BaseData>();
                canData[lmAddrLow] = data;
                CanDatas[lmAddrHighInfo] = canData;
                this.AddDevice(lmAddrHighInfo);
            }
        }

        /// <summary>
        /// Puts the name into the first empty slot; with no empty slot the device is cached but not
        /// listed. The bubble sort then swaps whenever a label compares lower than the next,
        /// ordering labels descending by culture-sensitive comparison, so empty labels end last.
        /// For example, "9", "12" and "" stay in that order.
        /// </summary>
        private void AddDevice(string name)
        {
            for (var i = 0; i < DeviceDatas.Count; i++)
            {
                if (DeviceDatas[i].Label == "")
                {
                    DeviceDatas[i].Label = name;
                    DeviceDatas[i].IsEnabled = true;
                    break;
                }
            }
            for (int i = 0; i < DeviceDatas.Count - 1; i++)
            {
                for (int j = 0; j < DeviceDatas.Count - 1 - i; j++)
                {
                    if (DeviceDatas[j].Label.CompareTo(DeviceDatas[j + 1].Label) < 0)
                    {
                        var d = DeviceDatas[j];
                        DeviceDatas[j] = DeviceDatas[j + 1];
                        DeviceDatas[j + 1] = d;
                    }
                }
            }

        }

        /// <summary>
        /// Each call adds one miss to every labelled slot, and PreAnalysis resets a slot's count to
        /// 0 on each frame. After six calls in a row with no frame, at least about 600 ms given the
        /// 100 ms minimum sleep, the device's cache entry is removed, its slot is cleared and the
        /// selection is dropped if it pointed there.
        /// </summary>
        private void RemoveDevice()
        {
            for (var i = 0; i < DeviceDatas.Count; i++)
            {
                if (DeviceDatas[i].Label != "")
                {
                    DeviceDatas[i].Num++;
                    if (DeviceDatas[i].Num > 5)
                    {
                        if (CurDeviceKey == DeviceDatas[i].Label)
                        {
                            CurDeviceKey = "--";
                        }
                        CanDatas.TryRemove(DeviceDatas[i].Label, out _);
                        DeviceDatas[i].Label = "";
                        DeviceDatas[i].IsEnabled = false;
                        DeviceDatas[i].IsChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Needs at least 8 cached frames. Since PreAnalysis only accepts indexes 1..8, all of them
        /// must be present, otherwise it returns false and changes nothing. Frame 1 fills items 3,
        /// 9, 4 and 5; frame 2 item 8; frame 3 items 1, 6 and 7; frame 4 items 22..29; frames 5..8
        /// cells 0..15, four per frame.
        /// </summary>
        private bool AnalysisBMSData3(Dictionary<int, BaseData> dic)
        {
            if (dic.Count < 8)
            {
                return false;
            }
            // A new array on every decode, so cell values never carry over from another device.
            cells = new short[16];
            foreach (var pair in dic)
            {
                var k = pair.Key;
                var v = pair.Value;
                if (k == 1)
                {
                    // Big-endian byte pairs: 0x01 and 0x2C give 300. Only item 4 is cast to short,
                    // so 0xFF and 0x9C give -100 there, while the other items read as unsigned.
                    BMSDataItems[3].Value = v.Buff[0] << 8 | v.Buff[1];
                    BMSDataItems[9].Value = v.Buff[2] << 8 | v.Buff[3];
                    BMSDataItems[4].Value = (short)(v.Buff[4] << 8 | v.Buff[5]);
                    BMSDataItems[5].Value = v.Buff[6];
                }
                else if (k == 2)
                {
                    BMSDataItems[8].Value = v.Buff[0] << 8 | v.Buff[1];
                }
                else if (k == 3)
                {
                    BMSDataItems[1].Value = v.Buff[0] << 8 | v.Buff[1];
                    BMSDataItems[6].Value = v.Buff[2] << 8 | v.Buff[3];
                    BMSDataItems[7].Value = v.Buff[4] << 8 | v.Buff[5];
                }
                //tmos
                else if (k == 4)
                {
                    for (var i = 0; i < 8; i++)
                    {
                        // Each byte is read as signed: 0xF6 gives -10.
                        int temp = (sbyte)v.Buff[i];
                        BMSDataItems[22 + i].Value = temp;
                    }
                }
                //v1~v4
                else if (k == 5)
                {
                    // The index moves on only after a non-zero value, so a zero cell is
                    // overwritten by the next value in the same frame. For example, 3300, 0, 3310,
                    // 3320 fill cells[0..2] with 3300, 3310 and 3320 and set CellDefaulNum to 3.
                    // Frames 6 to 8 start at the fixed indexes 4, 8 and 12.
                    int index = 0;
                    for (var i = 0; i < 8; i += 2)
                    {
                        cells[index] = (short)(v.Buff[i] << 8 | v.Buff[i + 1]);
                        if (cells[index] != 0)
                        {
                            index++;
                            CellDefaulNum = index;
                        }
                    }
                }
                //v5~v8
                else if (k == 6)
                {
                    int index = 4;
                    for (var i = 0; i < 8; i += 2)
                    {
                        cells[index] = (short)(v.Buff[i] << 8 | v.Buff[i + 1]);
                        if (cells[index] != 0)
                        {
                            index++;
                            CellDefaulNum = index;
                        }
                    }
                }
                //v9~v12
                else if (k == 7)
                {
                    int index = 8;
                    for (var i = 0; i < 8; i += 2)
                    {
                        cells[index] = (short)(v.Buff[i] << 8 | v.Buff[i + 1]);
                        if (cells[index] != 0)
                        {
                            index++;
                            CellDefaulNum = index;
                        }
                    }
                }
                //v13~v16
                else if (k == 8)
                {
                    int index = 12;
                    for (var i = 0; i < 8; i += 2)
                    {
                        cells[index] = (short)(v.Buff[i] << 8 | v.Buff[i + 1]);
                        if (cells[index] != 0)
                        {
                            index++;
                            CellDefaulNum = index;
                        }
                    }
                }
            }
            //如果CellCount发生变化，则立即窗体通知渲染
            CellCount = CellDefaulNum;
            //触发界面更新
            var msg = new UpdateCellViewMsg();
            // CellDefaulNum is whatever the last processed cell frame with a non-zero value set.
            // If every cell is zero it keeps its earlier value.
            msg.dataSize = CellDefaulNum;
            msg.data = this.cells;
            msg.PackSN = "";
            msg.SurplusSOH = BMSDataItems[1].Value * BMSDataItems[5].Value * BMSDataItems[6].Value;
            eventAggregator.Publish(msg);
            var msg2 = new UpdatePackeViewMsg();
            msg2.data = BMSDataItems;
            eventAggregator.Publish(msg2);
            eventAggregator.Publish(this.BMSDataItems);
            if (DataNeedSave)
            {
                short[] faultDatas = new short[16];  //新表故障状态
                short[] runStateDatas = new short[16];  //状态（磁保持）

                // Same bit expansion of items 8 and 9 as in SaveDataToDB. The raw-data argument is
                // "" because CAN frames have no hex text. Unlike SaveDataToDB, an exception here
                // is not caught.
                string faultStr = Convert.ToString((short)Convert.ToInt32(BMSDataItems[8].Value), 2).PadLeft(16, '0');  //补齐16个字节
                for (int i = 0; i < faultStr.Length; i++)
                {
                    faultDatas[i] = short.Parse(faultStr.Substring(i, 1));
                }

                string runStateStr = Convert.ToString((short)Convert.ToInt32(BMSDataItems[9].Value), 2).PadLeft(16, '0');  //补齐16个字节
                for (int i = 0; i < 16; i++)
                {
                    runStateDatas[i] = short.Parse(runStateStr.Substring(i, 1));
                }

                DALTANO.SQL.SQLCommand.InsertData(
                    BMSDataItems,
                    faultDatas,
                    runStateDatas,
                    cells, ""
                    
                );
                SaveSucceedCount++;
            }
            return true;
        }

        /// <summary>
        /// Label of the selected CAN device. DoWork2 and ShowDeviceData3 look it up in CanDatas.
        /// </summary>
        private string CurDeviceKey = "--";

        /// <summary>
        /// Decodes the chosen device's cached frames at once, without waiting for the loop. An
        /// unknown key zeros the readings. Every call counts as a collection, and only a full
        /// eight-frame decode counts as a success.
        /// </summary>
        public void ShowDeviceData3(string key)
        {
            CurDeviceKey = key;
            CollectedCount++;
            if (this.CanDatas.Keys.Contains(key))
            {
                if (AnalysisBMSData3(this.CanDatas[CurDeviceKey]))
                {
                    AnalysisSucceedCount++;
                }
            }
            else
            {
                ResetValue();
            }
        }
        /// <summary>
        /// Starts at 16 and is kept between decodes and between devices, because AnalysisBMSData3
        /// only changes it when it reads a non-zero cell.
        /// </summary>
        private int CellDefaulNum = 16;
        #endregion
    }
}
