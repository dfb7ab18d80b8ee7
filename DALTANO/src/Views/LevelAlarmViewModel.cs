/*
 * Reads live and parameter registers from a BMS over MainViewModel.Comm, decodes the hex replies
 * into the shared BMSDataItems list, and publishes the results through the Stylet event
 * aggregator. InitView loads the item list from a JSON file on a background task, splits it into
 * five sorted group collections that hold the same item objects, and reads the 171 parameter words
 * starting at register 300. Writes go through SetBMSData, which sends one item's Value2 and then
 * rereads the parameters; Handle routes aggregator-published items into that same path. Two
 * BackgroundWorkers share the IsBusy flag and the counters. The first polls one device and can
 * integrate charge and discharge and log to a database; the second polls up to fifteen serial
 * sub-devices, or gathers eight-frame CAN sets per device and drops silent devices. InitView must
 * run before either start method, because it attaches the worker handlers.
 */
using Comm;
using DALTANO.Bean;
using DALTANO.SQL;
using Microsoft.Win32;
using Stylet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using DALTANO.Pages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZdfFlatUI;
using Color = System.Windows.Media.Color;

namespace DALTANO.Views
{
    public partial class LevelAlarmViewModel : Screen, IHandle<BMSDataItem>
    {
        #region 字段属性
        /// <summary>
        /// Set once in the constructor. It delivers BMSDataItem messages to Handle and carries
        /// every decode result out. Publish is called from whichever worker or task did the decode.
        /// </summary>
        private IEventAggregator eventAggregator;
        private BMSDataItem _curItem;

        public BMSDataItem CurItem
        {
            get { return _curItem; }
            set
            {
                if (Equals(_curItem, value))
                    return;
                _curItem = value;
                this.OnPropertyChanged("CurItem");
            }
        }
        /// <summary>
        /// Backing store for BMSDataItems, the full parameter list. _bmsDataItems1 to _bmsDataItems5
        /// back the five group views, which hold the same item objects.
        /// </summary>
        private BindableCollection<BMSDataItem> _bmsDataItems = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems1 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems2 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems3 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems4 = new BindableCollection<BMSDataItem>();
        private BindableCollection<BMSDataItem> _bmsDataItems5 = new BindableCollection<BMSDataItem>();

        /// <summary>
        /// Replacing the collection, as LoadConfig2 does, raises a change so bindings pick up the
        /// new list. Index-based code below needs enough items for the highest index it touches,
        /// such as index 170 in AnalysisBMSDataLevel and index 77 in the serial-number decode.
        /// </summary>
        public BindableCollection<BMSDataItem> BMSDataItems
        {
            get { return _bmsDataItems; }
            set
            {
                if (Equals(BMSDataItems, value))
                    return;
                _bmsDataItems = value;
                this.OnPropertyChanged("BMSDataItems");
            }
        }
        public BindableCollection<BMSDataItem> BMSDataItems1
        {
            get { return _bmsDataItems1; }
            set
            {
                if (Equals(BMSDataItems1, value))
                    return;
                _bmsDataItems1 = value;
                this.OnPropertyChanged("BMSDataItems1");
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
                this.OnPropertyChanged("BMSDataItems2");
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
                this.OnPropertyChanged("BMSDataItems3");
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
                this.OnPropertyChanged("BMSDataItems4");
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
                this.OnPropertyChanged("BMSDataItems5");
            }
        }

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                if (string.Equals(_filePath, value, StringComparison.Ordinal))
                    return;
                _filePath = value;
                this.OnPropertyChanged("FilePath");
            }
        }
        /// <summary>
        /// A relative name, so StreamReader in LoadConfig resolves it against the process's current
        /// directory rather than the application folder.
        /// </summary>
        private string _filePath = "paramlevel.json";
        #endregion

        #region 轮询相关
        private int _cellCount;
        private bool _isBusy;
        private int _collectedCount;
        private int _analysisSucceedCount;
        /// <summary>
        /// _analysisExceptionCount is the number of failures left in the current run, and
        /// _exceptionAllowance is the value it is reset to. The allowance is overwritten by the
        /// constructor from the sys file, and the countdown is overwritten by PreDoWork, so both
        /// initial 10s are replaced before any run.
        /// </summary>
        private int _analysisExceptionCount = 10;
        private int _exceptionAllowance = 10;
        /// <summary>
        /// Per-cell values from the last decode. The serial paths reuse the array while the cell
        /// count stays the same, and the CAN path allocates a fresh 16-entry array on each decode.
        /// The same array object goes into UpdateCellViewMsg, so later in-place writes reach
        /// anything still holding it.
        /// </summary>
        private short[] cells;
        /// <summary>
        /// Created in PreDoWork and disposed in Worker_RunWorkerCompleted. Its callback runs on a
        /// thread-pool thread while DoWork keeps rewriting the items.
        /// </summary>
        private Timer timer;
        private string _sTime;
        private string _eTime;
        private double _charge;
        private double _discharge;
        private bool _dataNeedSave;
        /// <summary>
        /// "Auto" makes InitDB pick a timestamp name. Both completion handlers set it back to
        /// "Auto" after a run.
        /// </summary>
        private string _dbName = "Auto";
        private int _saveSucceedCount;

        /// <summary>
        /// The time the user wants to send. SetBmsTime packs it into registers, and RefreshBmsTime
        /// resets it to now.
        /// </summary>
        private DateTime _date = DateTime.Now;
        private DateTime _bmsDateTime;
        private bool _showLoading;

        public int CellCount
        {
            get { return _cellCount; }
            set
            {
                if (_cellCount == value)
                    return;
                _cellCount = value;
                this.OnPropertyChanged("CellCount");
            }
        }
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;
                _isBusy = value;
                this.OnPropertyChanged("IsBusy");
            }
        }

        public int CollectedCount
        {
            get { return _collectedCount; }
            set
            {
                if (_collectedCount == value)
                    return;
                _collectedCount = value;
                this.OnPropertyChanged("CollectedCount");
            }
        }

        public int AnalysisSucceedCount
        {
            get { return _analysisSucceedCount; }
            set
            {
                if (_analysisSucceedCount == value)
                    return;
                _analysisSucceedCount = value;
                this.OnPropertyChanged("AnalysisSucceedCount");
            }
        }

        /// <summary>
        /// Counts consecutive failed polls down from the allowance. With an allowance of 20, a
        /// success puts it back to 20, and 20 failures in a row bring it to 0, which ends the loop
        /// with a false result.
        /// </summary>
        public int AnalysisExceptionCount
        {
            get { return _analysisExceptionCount; }
            set
            {
                if (_analysisExceptionCount == value)
                    return;
                _analysisExceptionCount = value;
                this.OnPropertyChanged("AnalysisExceptionCount");
            }
        }
        /// <summary>
        /// Despite the similar name, this wraps _exceptionAllowance: it is the value the countdown
        /// is reset to, not the countdown itself.
        /// </summary>
        public int analysisExceptionCount
        {
            get { return _exceptionAllowance; }
            set
            {
                if (_exceptionAllowance == value)
                    return;
                _exceptionAllowance = value;
                this.OnPropertyChanged("analysisExceptionCount");
            }
        }
        /// <summary>
        /// Runs DoWork off the UI thread. InitWorker attaches its handlers when InitView runs, so
        /// 开始采集 depends on InitView having been called.
        /// </summary>
        public BackgroundWorker worker = new BackgroundWorker();
        private void InitWorker()
        {
            worker.DoWork += DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        /// <summary>
        /// BackgroundWorker raises this on the synchronization context captured by RunWorkerAsync,
        /// normally the UI thread, which is where the message box appears. A false result means the
        /// allowance ran out or DoWork threw: the timer stops, the user is told, and StopMsg is
        /// published. A true result records the end time and, when saving is on, writes one
        /// statistics row with the start and end times and the accumulated charge and discharge.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!(bool)e.Result)
            {
                timer?.Dispose();
                ZMessageBox.Show("The communication is abnormal and the collection is over!", EnumPromptType.Info);
                eventAggregator.Publish(new StopMsg());
            }
            else
            {
                ETime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (timer != null)
                    timer.Dispose();
                if (DataNeedSave)
                    SQLCommand.InsertStatisticsData(STime, ETime, Charge, Discharge);
            }

            // Both are reset on either path. IsBusy lets a new run start, and DBName makes the
            // next saving run create a fresh timestamped database unless a name is entered.
            IsBusy = false;
            DBName = "Auto";
        }

        /// <summary>
        /// Loops until 停止采集 or the countdown clears IsBusy. Each pass does one full read and
        /// decode, so a pass lasts as long as the reply plus the sleep.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                PreDoWork();
                while (IsBusy)
                {
                    // Set true on every pass, so only the countdown branch below or the catch can
                    // leave false as the final result.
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
                    // The sleep has a floor of 100 ms: an Interval of 50 still waits 100, and an
                    // Interval of 500 waits 500.
                    Thread.Sleep(AppConfig.Interval < 100 ? 100 : AppConfig.Interval);
                }
            }
            catch (Exception ex)
            {
                // GetBMSData catches its own exceptions, so this mainly catches failures from
                // PreDoWork, such as an exception in InitDB. They end the run as a communication
                // failure.
                e.Result = false;
            }
        }

        private void PreDoWork()
        {
            // The database must exist before the first decode calls SaveDataToDB, so it is created
            // here, before IsBusy is set and the loop starts.
            if (DataNeedSave)
            {
                InitDB();
            }
            IsBusy = true;
            CollectedCount = 0;
            // Arms the countdown with the full allowance for this run.
            AnalysisExceptionCount = analysisExceptionCount;
            AnalysisSucceedCount = 0;
            SaveSucceedCount = 0;

            // Stored as text in the same format as ETime; both are passed to InsertStatisticsData
            // when the run ends.
            STime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Discharge = 0.0d;
            Charge = 0.0d;

            // Fires immediately, then every 2000 ms. TimerCallbackFun assumes this 2 s period. A
            // timer left by the previous run is disposed first.
            timer?.Dispose();
            timer = new Timer(new TimerCallback(TimerCallbackFun), null, 0, 2000);
        }

        /// <summary>
        /// The guard checks both the shared flag and the worker. IsBusy may already be false after
        /// 停止采集 while DoWork is still finishing its sleep, and RunWorkerAsync throws on a busy
        /// worker. Because worker2 uses the same flag, this also returns early while the
        /// multi-device collection runs.
        /// </summary>
        public void 开始采集()
        {
            if (IsBusy || worker.IsBusy)
            {
                return;
            }
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Only clears the flag. The loop notices it after its current read and sleep, and
        /// Worker_RunWorkerCompleted then disposes the timer and saves statistics.
        /// </summary>
        public void 停止采集()
        {
            IsBusy = false;
        }

        /// <summary>
        /// One read on the calling thread, outside the worker. It raises CollectedCount through
        /// GetBMSData and the success count here, but leaves the failure countdown untouched.
        /// </summary>
        public void 手动采集()
        {
            if (GetBMSData())
            {
                AnalysisSucceedCount++;
            }
        }

        /// <summary>
        /// Requests DataItemCount + CellCount words from register 0 of the selected BMS; for
        /// example, 80 items and 16 cells request 96 words. DataItemCount falls back to the
        /// configured item count the first time. CellCount comes from the previous decode, so a
        /// first request can be short, and AnalysisBMSData's trailing loop then stops at the first
        /// word it cannot read. Returns false on no reply, an error reply, an empty pre-analysed
        /// string, or any exception.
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
                CollectedCount++;
                BaseData data = new BaseData
                {
                    lmAddr = (uint)MainViewModel.BMSID,
                    Code = CommCode.READ,
                    rAddr = 0,
                    data = len,
                };
                BaseData backData = MainViewModel.Comm.SendAndRead(data, AppConfig.WaitTime);
                if (backData == null)
                {
                    return false;
                }
                if (backData.IsErr)
                {
                    return false;
                }

                // PreAnalysisBMSData yields one hex string, which AnalysisBMSData reads four
                // characters per word; an empty string counts as a failed read.
                var res = MainViewModel.PreAnalysisBMSData(backData);
                if (res == "")
                    return false;
                return AnalysisBMSData(res);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The reply is 4-hex-digit words, high byte first: 33 fixed items (indexes 0–32), then one
        /// word per cell, then items 33 onward up to DataItemCount. "00FA" parses to 250, and
        /// "FF9C" parses to -100 because hex parsing into Int16 keeps the sign bit.
        /// </summary>
        private bool AnalysisBMSData(string str)
        {
            int index = 0;
            for (int i = 0; i < 33; i++)
            {
                BMSDataItems[i].Value = Int16.Parse(str.Substring(index, 4), NumberStyles.AllowHexSpecifier);
                index += 4;
            }
            // Item 2 carries the cell count. The byte cast keeps only the low 8 bits, so a raw 16
            // gives 16 cells, and a raw 272 also gives 16.
            var cellCount = (byte)BMSDataItems[2].Value;
            CellCount = cellCount;
            MainViewModel.CellCount = cellCount;
            // Reallocated only when the count changes, so on most reads the array already handed
            // to earlier messages is overwritten in place.
            if (cells == null || cells.Length != MainViewModel.CellCount)
            {
                cells = new short[cellCount];
            }
            for (int i = 0; i < cellCount; i++)
            {
                cells[i] = Int16.Parse(str.Substring(index, 4), NumberStyles.AllowHexSpecifier);
                index += 4;
            }
            int itemCount = MainViewModel.DataItemCount;
            // Items after the cell block may be partial. A Substring or index failure stops the
            // loop and leaves the remaining items with their previous values, while the decode
            // still counts as a success.
            for (int i = 0; i < itemCount - 33; i++)
            {
                try
                {
                    BMSDataItems[i + 33].Value = Int16.Parse(str.Substring(index, 4), NumberStyles.AllowHexSpecifier);
                    index += 4;
                }
                catch (Exception)
                {
                    break;
                }
            }
            // This step publishes UpdateCellViewMsg before the packet-view message and the full
            // list are published below.
            解析经纬度与序列号();

            解析时间();

            UpdatePackeViewMsg pmsg = new UpdatePackeViewMsg();
            pmsg.data = BMSDataItems;
            eventAggregator.Publish(pmsg);

            eventAggregator.Publish(BMSDataItems);

            // Only during a saving collection. The raw hex string is stored together with the
            // decoded values.
            if (DataNeedSave)
            {
                SaveDataToDB(str);
            }

            return true;
        }

        /// <summary>
        /// Formats a value as four uppercase hex digits of its 16-bit two's-complement form: -1
        /// becomes 65535 and "FFFF", and 26 becomes "1a", padded to "001A". The int cast drops any
        /// fraction. A value needing more than four digits comes back longer and unpadded.
        /// </summary>
        private string ValueToHex(double value)
        {
            var _value = value < 0 ? value + 65536 : value;
            var str = Convert.ToString((int)_value, 16);
            var i = 4 - str.Length;
            for (int j = 0; j < i; j++)
            {
                str = "0" + str;
            }
            return str.ToUpper();
        }

        /// <summary>
        /// Builds the cell-view message from cells plus the position and serial words. Latitude is
        /// the signed high word times 65536 plus the low word read as unsigned, divided by one
        /// million: high 1 and low -1 (65535) give 131071 / 1000000 = 0.131071. Longitude uses
        /// items 70 and 71 the same way.
        /// </summary>
        private void 解析经纬度与序列号()
        {
            UpdateCellViewMsg msg = new UpdateCellViewMsg();
            msg.dataSize = CellCount;
            msg.data = cells;
            try
            {
                {
                    var a = BMSDataItems[68].Value;
                    var b = BMSDataItems[69].Value < 0 ? BMSDataItems[69].Value + 65536 : BMSDataItems[69].Value;
                    msg.Lat = ((a * Math.Pow(2, 16) + b) / 1000000);
                }
                {
                    var a = BMSDataItems[70].Value;
                    var b = BMSDataItems[71].Value < 0 ? BMSDataItems[71].Value + 65536 : BMSDataItems[71].Value;
                    msg.Lon = ((a * Math.Pow(2, 16) + b) / 1000000);
                }
                // The serial text and SNR are set only when at least one of words 72–77 is
                // non-zero, so an all-zero serial leaves both fields unset. The six words give 24
                // hex characters.
                if (BMSDataItems[72].Value != 0
                    || BMSDataItems[73].Value != 0
                    || BMSDataItems[74].Value != 0
                    || BMSDataItems[75].Value != 0
                    || BMSDataItems[76].Value != 0
                    || BMSDataItems[77].Value != 0
                    )
                {
                    var serial = ValueToHex(BMSDataItems[72].Value)
                        + ValueToHex(BMSDataItems[73].Value)
                        + ValueToHex(BMSDataItems[74].Value)
+ ValueToHex(BMSDataItems[75].Value)
+ ValueToHex(BMSDataItems[76].Value)
+ ValueToHex(BMSDataItems[77].Value);
                    msg.BMS_NUM = serial;
                    msg.SNR = (short)BMSDataItems[50].Value;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Published even after an out-of-range index in the block above. The message then
            // carries the cells plus whatever fields were set before the exception.
            eventAggregator.Publish(msg);
        }

        public string STime
        {
            get { return _sTime; }
            set
            {
                if (string.Equals(_sTime, value, StringComparison.Ordinal))
                    return;
                _sTime = value;
                this.OnPropertyChanged("STime");
            }
        }
        public string ETime
        {
            get { return _eTime; }
            set
            {
                if (string.Equals(_eTime, value, StringComparison.Ordinal))
                    return;
                _eTime = value;
                this.OnPropertyChanged("ETime");
            }
        }
        public double Charge
        {
            get { return _charge; }
            set
            {
                if (_charge == value)
                    return;
                _charge = value;
                this.OnPropertyChanged("Charge");
            }
        }
        public double Discharge
        {
            get { return _discharge; }
            set
            {
                if (_discharge == value)
                    return;
                _discharge = value;
                this.OnPropertyChanged("Discharge");
            }
        }

        /// <summary>
        /// Integrates current over the 2 s timer period. Item 4 is scaled by 1/10, then current × 2
        /// s / 3600 gives an amount in hour units. A raw 153 becomes 15.3 and adds 0.0085 to
        /// Charge; a raw -153 adds 0.0085 to Discharge; zero adds nothing.
        /// </summary>
        private void TimerCallbackFun(object state)
        {
            var current = BMSDataItems[4].Value / 10d;
            if (current > 0)
            {
                Charge += current * 2 / 3600;
            }
            else if (current < 0)
            {
                Discharge += -(current * 2) / 3600;
            }
        }
        public bool DataNeedSave
        {
            get { return _dataNeedSave; }
            set
            {
                if (_dataNeedSave == value)
                    return;
                _dataNeedSave = value;
                this.OnPropertyChanged("DataNeedSave");
            }
        }
        public string DBName
        {
            get { return _dbName; }
            set
            {
                if (string.Equals(_dbName, value, StringComparison.Ordinal))
                    return;
                _dbName = value;
                this.OnPropertyChanged("DBName");
            }
        }
        public int SaveSucceedCount
        {
            get { return _saveSucceedCount; }
            set
            {
                if (_saveSucceedCount == value)
                    return;
                _saveSucceedCount = value;
                this.OnPropertyChanged("SaveSucceedCount");
            }
        }
        /// <summary>
        /// "Auto" or a blank name is replaced by a yyMMddHHmmss timestamp, so two runs started
        /// within the same second get the same name. The DB folder under the base directory is
        /// created if needed. The database path is that folder plus the name, with no extension
        /// added here.
        /// </summary>
        public void InitDB()
        {
            if (DBName.Equals("Auto") || DBName.Trim() == "")
            {
                DBName = DateTime.Now.ToString("yyMMddHHmmss");
            }
            string DirPath = AppDomain.CurrentDomain.BaseDirectory + "DB\\";
            if (!Directory.Exists(DirPath))
            {
                Directory.CreateDirectory(DirPath);
            }
            DirPath += DBName;
            SQLCommand.CreateNewDB(DirPath);
        }

        /// <summary>
        /// Items 8 and 9 are each expanded into 16 flags, most significant bit first: 5 becomes
        /// "0000000000000101", so indexes 13 and 15 hold 1. A negative short already prints as 16
        /// binary digits. Failures are swallowed, and only a completed insert increments
        /// SaveSucceedCount.
        /// </summary>
        public void SaveDataToDB(string data)
        {
            try
            {
                short[] Sys_Error = new short[16];
                short[] Bat_Error = new short[16];
                string str = Convert.ToString((short)BMSDataItems[8].Value, 2).PadLeft(16, '0');
                for (int i = 0; i < str.Length; i++)
                {
                    Sys_Error[i] = short.Parse(str.Substring(i, 1));
                }
                str = Convert.ToString((short)BMSDataItems[9].Value, 2).PadLeft(16, '0');
                for (int i = 0; i < 16; i++)
                {
                    Bat_Error[i] = short.Parse(str.Substring(i, 1));
                }
                SQLCommand.InsertData(BMSDataItems, Sys_Error, Bat_Error, cells, data);
                SaveSucceedCount++;
            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        /// <summary>
        /// Runs DoWork2. InitWorker2 attaches its handlers from InitView, and it shares IsBusy and
        /// the counters with the single-device worker.
        /// </summary>
        public BackgroundWorker worker2 = new BackgroundWorker();
        /// <summary>
        /// The latest hex reply per serial sub-device, with slot i holding device number i + 1. An
        /// empty string means that device did not answer the last broadcast. The constructor fills
        /// all 15 slots, which GetBMSData2 and ShowDeviceData index directly.
        /// </summary>
        public List<string> datas = new List<string>();
        /// <summary>
        /// Label of the CAN device being shown. "--" means none is selected, and DoWork2 then picks
        /// the first labelled slot.
        /// </summary>
        private string CurDeviceKey = "--";
        /// <summary>
        /// CAN frames grouped by device id (hex text), then by frame number 1–8. Only the newest
        /// frame of each number is kept. The receive thread fills it while the worker and the
        /// device switch read it.
        /// </summary>
        private ConcurrentDictionary<string, Dictionary<int, BaseData>> CanDatas = new ConcurrentDictionary<string, Dictionary<int, BaseData>>();

        /// <summary>
        /// Subscribing here lets Handle receive BMSDataItem messages from the start. The failure
        /// allowance is read before any worker can run.
        /// </summary>
        public LevelAlarmViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);
            加载配置文件();

            for (int i = 0; i < 15; i++)
            {
                datas.Add("");
            }
        }
        /// <summary>
        /// The config load and the parameter read run on a background task, while the worker
        /// handlers are attached synchronously. ResetValue2 runs after LoadConfig, so the Value2
        /// copies made by LoadConfig2 are cleared again and every item starts with no pending write
        /// value.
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
        /// Replaces the item list from a JSON file, rebuilds display keys for the current language,
        /// then reads the parameter block from the device before hiding the loading indicator. If
        /// an exception stops this part-way, ShowLoading keeps its value.
        /// </summary>
        public void LoadConfig(string file)
        {
            StreamReader sr = new StreamReader(file);
            string josn = sr.ReadToEnd();
            sr.Close();
            LoadConfig2(josn);

            SetLanguage();

            GetBMSDataLevel();

            ShowLoading = false;
        }

        /// <summary>
        /// The group collections are cleared and refilled in place, while BMSDataItems is replaced
        /// by a new collection. For writable items, the file's Value is copied into Value2 as the
        /// pending write value. Each item joins the first of the five AlarmParamViewModel groups it
        /// matches, and items matching none stay only in BMSDataItems. The groups hold the same
        /// objects, so a later Value update shows in both views.
        /// </summary>
        public void LoadConfig2(string josn)
        {
            BMSDataItems.Clear();
            BMSDataItems1.Clear();
            BMSDataItems2.Clear();
            BMSDataItems3.Clear();
            BMSDataItems4.Clear();
            BMSDataItems5.Clear();
            BMSDataItems = JsonConvert.DeserializeObject<BindableCollection<BMSDataItem>>(josn);

            List<BMSDataItem> BMSDataItemsl = new List<BMSDataItem>();
            List<BMSDataItem> BMSDataItemsl1 = new List<BMSDataItem>();
            List<BMSDataItem> BMSDataItemsl2 = new List<BMSDataItem>();
            List<BMSDataItem> BMSDataItemsl3 = new List<BMSDataItem>();
            List<BMSDataItem> BMSDataItemsl4 = new List<BMSDataItem>();
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                if (BMSDataItems[i].CanWrite)
                {
                    BMSDataItems[i].Value2 = BMSDataItems[i].Value;
                }


            }
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                if (BMSDataItems[i].Group.Equals(AlarmParamViewModel.Groups[0]))
                {
                    BMSDataItemsl.Add(BMSDataItems[i]);
                    continue;
                }
                if (BMSDataItems[i].Group.Equals(AlarmParamViewModel.Groups[1]))
                {
                    BMSDataItemsl1.Add(BMSDataItems[i]);
                    continue;
                }
                if (BMSDataItems[i].Group.Equals(AlarmParamViewModel.Groups[2]))
                {
                    BMSDataItemsl2.Add(BMSDataItems[i]);
                    continue;
                }
                if (BMSDataItems[i].Group.Equals(AlarmParamViewModel.Groups[3]))
                {
                    BMSDataItemsl3.Add(BMSDataItems[i]);
                    continue;
                }
                if (BMSDataItems[i].Group.Equals(AlarmParamViewModel.Groups[4]))
                {
                    BMSDataItemsl4.Add(BMSDataItems[i]);
                    continue;
                }

            }
            // OrderBy is stable, so items with equal Sort keep their order from the file.
            BMSDataItemsl = BMSDataItemsl.OrderBy(o => o.Sort).ToList();
            BMSDataItems1.AddRange(BMSDataItemsl);
            BMSDataItemsl1 = BMSDataItemsl1.OrderBy(o => o.Sort).ToList();
            BMSDataItems2.AddRange(BMSDataItemsl1);
            BMSDataItemsl2 = BMSDataItemsl2.OrderBy(o => o.Sort).ToList();
            BMSDataItems3.AddRange(BMSDataItemsl2);
            BMSDataItemsl3 = BMSDataItemsl3.OrderBy(o => o.Sort).ToList();
            BMSDataItems4.AddRange(BMSDataItemsl3);
            BMSDataItemsl4 = BMSDataItemsl4.OrderBy(o => o.Sort).ToList();
            BMSDataItems5.AddRange(BMSDataItemsl4);
        }



        //获取数据
        public bool GetBMSDataLevel()
        {
            // Reads 171 words from register 300 with READ_MORE into items 0–170, and also
            // increments CollectedCount. The DataItemCount fallback mirrors GetBMSData, although
            // this request has a fixed length. Returns false on no reply, an error reply, an empty
            // string, or an exception, which is logged to the console.
            if (MainViewModel.DataItemCount <= 0)
            {
                MainViewModel.DataItemCount = BMSDataItems.Count;
            }
            try
            {
                CollectedCount++;
                BaseData data = new BaseData
                {
                    lmAddr = (uint)MainViewModel.BMSID,
                    Code = CommCode.READ_MORE,
                    rAddr = 300,
                    data = 171,
                    Type = DataType.Default,
                };
                BaseData backData = MainViewModel.Comm.SendAndRead(data, AppConfig.WaitTime);
                if (backData == null)
                {
                    return false;
                }
                if (backData.IsErr)
                {
                    return false;
                }

                var res = MainViewModel.PreAnalysisBMSData(backData);
                if (res == "")
                    return false;
                return AnalysisBMSDataLevel(res);
            }
            catch (Exception ex)
            {
                Console.WriteLine("发送指令异常》》{0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Button action: lets the user pick a JSON file and reloads the item list from it.
        /// </summary>
        public void OnLoadDa()
        {
            LoadBmsConfig();
        }
        /// <summary>
        /// Button action: writes every shown item whose IsEquals is false, then rereads the
        /// parameters.
        /// </summary>
        public void OnSetDa()
        {
            SetAllItem();
        }
        /// <summary>
        /// Button action: saves the current items to a JSON file the user picks.
        /// </summary>
        public void OnSaveDa()
        {
            SaveBmsConfig();
        }
        /// <summary>
        /// Rereads the parameter block on a background task. The loading flag is cleared whatever
        /// the outcome.
        /// </summary>
        public void OnReadLevelData()
        {
            ShowLoading = true;
            Task.Run(() =>
            {
                if (GetBMSDataLevel())
                {
                    ShowLoading = false;
                    Console.WriteLine("发送读取指令完成》》==Success");
                }
                else
                {
                    ShowLoading = false;
                    Console.WriteLine("发送读取指令完成》》==Fail");
                }
            });
        }
        /// <summary>
        /// Shows the loading indicator before the write; SetBMSData clears it when its task ends.
        /// </summary>
        public void OnSetLevel(BMSDataItem item)
        {
            ShowLoading = true;
            SetBMSData(item);
        }
        /// <summary>
        /// Sends on a background task and returns at once. A successful write is followed by a full
        /// parameter reread, so Values show what the device now holds. SetNull clears Value2
        /// afterwards whether or not the write succeeded, so one-off commands do not stay as
        /// pending values. Several calls in a row start independent tasks.
        /// </summary>
        public void SetBMSData(BMSDataItem item, bool SetNull = false)
        {
            Task.Run(() =>
            {
                if (SetBMSDataTask(item))
                {
                    ShowLoading = false;
                    Console.WriteLine("参数设置完成》》==Success");
                    GetBMSDataLevel();
                }
                else
                {
                    ShowLoading = false;
                    Console.WriteLine("参数设置完成》》==Fail");
                }
                if (SetNull)
                {
                    item.Value2 = null;
                }
            });
        }

        /// <summary>
        /// Without a connection, a non-zero BMSID and a non-null Value2, it returns false without
        /// sending. Items with a positive AddrOffset sit after the cell block, so their register is
        /// Addr + CellCount + AddrOffset: Addr 40, offset 2 and 16 cells give 58. The value is sent
        /// both as the integer cast of Value2 and as its text. Success only means no error reply;
        /// the reply content is not checked.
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
                int addr = item.Addr;
                if (item.AddrOffset > 0)
                    addr = addr + MainViewModel.CellCount + item.AddrOffset;
                BaseData data = new BaseData
                {
                    lmAddr = (uint)MainViewModel.BMSID,
                    Code = CommCode.SET_LEVEL,
                    rAddr = addr,
                    data = (int)item.Value2.Value,
                    Data = item.Value2.ToString() ?? "",
                    Type = DataType.Set,
                };

                BaseData backData = MainViewModel.Comm.SendAndRead(data, AppConfig.WaitTime);
                if (backData == null)
                {
                    return false;
                }
                if (backData.IsErr)
                {
                    Console.WriteLine("设置参数错误信息》》{0}", MainViewModel.Comm.Err ?? "");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("设置参数异常》》{0}", ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Unlike the live-data decode, each 4-hex-digit word arrives low byte first, so the byte
        /// pairs are swapped before parsing: "3412" becomes "1234", which is 4660. An exception
        /// part-way through, for example from a reply shorter than 171 words, leaves the earlier
        /// items updated and returns false.
        /// </summary>
        private bool AnalysisBMSDataLevel(string str)
        {
            try
            {
                int index = 0;
                for (int i = 0; i < 171; i++)
                {
                    string low = str.Substring(index, 2);
                    string high = str.Substring(index + 2, 2);
                    BMSDataItems[i].Value = Int16.Parse(high + low, NumberStyles.AllowHexSpecifier);
                    index += 4;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("三级告警解析异常》》{0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears all pending write values, so SetBMSDataTask refuses to send any item until a new
        /// Value2 is set.
        /// </summary>
        private void ResetValue2()
        {
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                BMSDataItems[i].Value2 = null;
            }
        }
        #region 公共方法

        /// <summary>
        /// Zeroes every live Value. Used when a multi-device collection starts and when the
        /// selected sub-device has no data.
        /// </summary>
        private void ResetValue()
        {
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                BMSDataItems[i].Value = 0;
            }
        }

        /// <summary>
        /// Clears every comparison flag. Save calls it before cloning, so saved items carry a null
        /// IsEquals.
        /// </summary>
        private void ResetIsEquals()
        {
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                BMSDataItems[i].IsEquals = null;
            }
        }

        /// <summary>
        /// Builds each display Key from KeyCh when LangIsDef is set, else from KeyEn, followed by
        /// the unit in parentheses: KeyEn "Voltage" with Dw "V" gives "Voltage(V)". It must be
        /// called again after the language changes or the items are reloaded.
        /// </summary>
        public void SetLanguage()
        {
            if (MainViewModel.LangIsDef)
            {
                for (int i = 0; i < BMSDataItems.Count; i++)
                {
                    BMSDataItems[i].Key = BMSDataItems[i].KeyCh + "(" + BMSDataItems[i].Dw + ")";
                }
            }
            else
            {
                for (int i = 0; i < BMSDataItems.Count; i++)
                {
                    BMSDataItems[i].Key = BMSDataItems[i].KeyEn + "(" + BMSDataItems[i].Dw + ")";
                }
            }
        }

        /// <summary>
        /// Reads the failure allowance from the AnalysisExceptionCount property of the JSON file
        /// "sys" in the base directory. If the file is absent, the allowance is 20.
        /// </summary>
        private void 加载配置文件()
        {
            //读取文件
            string filePath = AppDomain.CurrentDomain.BaseDirectory + "sys";
            if (File.Exists(filePath))
            {
                StreamReader sr = new StreamReader(filePath);
                string json = sr.ReadToEnd();
                sr.Close();
                JObject systemConfig = (JObject)JsonConvert.DeserializeObject(json);
                analysisExceptionCount = systemConfig["AnalysisExceptionCount"].ToObject<int>();
            }
            else
            {
                analysisExceptionCount = 20;
            }

        }
        #endregion

        #region 时间与参数设置
        /// <summary>
        /// Any BMSDataItem published on the aggregator is written to the device through the same
        /// background path, without showing the loading indicator.
        /// </summary>
        public void Handle(BMSDataItem msg)
        {
            SetBMSData(msg);
        }

        public DateTime Date
        {
            get { return _date; }
            set
            {
                if (DateTime.Equals(_date, value))
                    return;
                _date = value;
                this.OnPropertyChanged("Date");
            }
        }

        /// <summary>
        /// Also raises the change for BMS_DATETIME_STR, which has no field of its own, so the
        /// formatted text stays in step.
        /// </summary>
        public DateTime BMS_DATETIME
        {
            get { return _bmsDateTime; }
            set
            {
                if (DateTime.Equals(_bmsDateTime, value))
                    return;
                _bmsDateTime = value;
                this.OnPropertyChanged("BMS_DATETIME_STR");
                this.OnPropertyChanged("BMS_DATETIME");
            }
        }

        public string BMS_DATETIME_STR
        {
            get { return BMS_DATETIME.ToString("yyyy-MM-dd HH:mm:ss"); }
        }

        /// <summary>
        /// Packs the chosen time into three words, high byte then low byte: (year − 2000) with
        /// month, day with hour, and minute with second. Day 7 and hour 13 give 7 × 256 + 13 =
        /// 1805. Nothing is sent while item 2 is zero. The three writes start as separate tasks,
        /// and each is followed by its own parameter reread.
        /// </summary>
        public void SetBmsTime()
        {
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
            // Example: a year offset of 24 and month 3 give 24 × 256 + 3 = 6147.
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

        /// <summary>
        /// Writes a fixed command value to item 49, then clears Value2 so it does not remain as a
        /// pending value.
        /// </summary>
        public void SetDefaultParam()
        {
            BMSDataItems[49].Value2 = 56780;
            SetBMSData(BMSDataItems[49], true);
        }

        /// <summary>
        /// Writes a fixed command value to item 48, then clears Value2 in the same way.
        /// </summary>
        public void SetBmsReset()
        {
            BMSDataItems[48].Value2 = 52445;
            SetBMSData(BMSDataItems[48], true);
        }

        /// <summary>
        /// On a background task, writes in turn every shown item whose IsEquals is explicitly
        /// false; null and true are skipped. Individual write results are ignored. One parameter
        /// reread then refreshes all values before the loading flag is cleared.
        /// </summary>
        private void SetAllItem()
        {
            Task.Run(() =>
            {
                ShowLoading = true;
                for (int i = 0; i < BMSDataItems.Count; i++)
                {
                    if (BMSDataItems[i].AllowShow)
                    {
                        if (BMSDataItems[i].IsEquals.HasValue && !BMSDataItems[i].IsEquals.Value)
                        {
                            SetBMSDataTask(BMSDataItems[i]);
                        }
                    }
                }
                GetBMSDataLevel();
                ShowLoading = false;
            });
        }
        #endregion

        #region 独立参数解析
        private void InitWorker2()
        {
            worker2.DoWork += DoWork2;
            worker2.RunWorkerCompleted += Worker_RunWorkerCompleted2;
        }
        /// <summary>
        /// On failure, the CAN receive handler is detached so frames stop arriving, then the user
        /// is told. There is no timer or statistics to finish here, unlike the single-device
        /// handler.
        /// </summary>
        private void Worker_RunWorkerCompleted2(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!(bool)e.Result)
            {
                if (MainViewModel.Com_Type == CommType.CanComm)
                {
                    MainViewModel.Comm.ReciveData -= Comm_ReciveData;
                }
                ZMessageBox.Show("The communication is abnormal and the collection is over!", EnumPromptType.Info);
            }

            IsBusy = false;
            DBName = "Auto";
        }

        /// <summary>
        /// Serial link: polls all sub-devices with the same failure allowance as DoWork. CAN: frames
        /// arrive through Comm_ReciveData, and each pass decodes the selected device and ages every
        /// device's timeout counter.
        /// </summary>
        private void DoWork2(object sender, DoWorkEventArgs e)
        {
            try
            {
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
                    else
                    {
                        // Nothing happens until at least one device has sent a frame. With no
                        // selection, the first labelled slot is chosen; after AddDevice's sort,
                        // that is the highest label in text order.
                        if (CanDatas.Count > 0)
                        {
                            if (CurDeviceKey == "--")
                            {
                                for (int b = 0; b < DeviceDatas.Count; b++)
                                {
                                    if (DeviceDatas[b].Label != "")
                                    {
                                        CurDeviceKey = DeviceDatas[b].Label;
                                        DeviceDatas[b].IsChecked = true;
                                        break;
                                    }
                                }
                            }
                            // A device is decoded only when all eight of its frames are present;
                            // otherwise AnalysisBMSData3 returns false and the values stay as they
                            // were.
                            if (CanDatas.Keys.Contains(CurDeviceKey))
                            {
                                AnalysisBMSData3(CanDatas[CurDeviceKey]);
                            }
                            // Ages every labelled device by one pass, and frames arriving in
                            // PreAnalysis reset the count. A device is therefore dropped after six
                            // passes without a frame, which is at least 600 ms at the minimum
                            // sleep.
                            RemoveDevice();
                        }
                    }
                    Thread.Sleep(AppConfig.Interval < 100 ? 100 : AppConfig.Interval);
                }
            }
            catch (Exception ex)
            {
                e.Result = false;
            }
        }

        /// <summary>
        /// Uses the same word layout as AnalysisBMSData for the 33 fixed items and the cells, but
        /// has no trailing items, no position or serial-word decode and no database save. Hex
        /// characters 40–79 (words 10–19) become 20 bytes, decoded with the system default code
        /// page as the pack serial text. SurplusSOH is the product of items 1, 5 and 6.
        /// </summary>
        private bool AnalysisBMSData2(string str)
        {
            int index = 0;
            for (int i = 0; i < 33; i++)
            {
                BMSDataItems[i].Value = Int16.Parse(str.Substring(index, 4), NumberStyles.AllowHexSpecifier);
                index += 4;
            }
            var cellCount = (byte)BMSDataItems[2].Value;
            CellCount = cellCount;
            MainViewModel.CellCount = cellCount;
            if (cells == null || cells.Length != MainViewModel.CellCount)
            {
                cells = new short[cellCount];
            }
            for (int i = 0; i < cellCount; i++)
            {
                cells[i] = Int16.Parse(str.Substring(index, 4), NumberStyles.AllowHexSpecifier);
                index += 4;
            }

            UpdateCellViewMsg cmsg = new UpdateCellViewMsg();
            cmsg.dataSize = cellCount;
            cmsg.data = cells;
            #region 
            var bytes = DataConvertUtils.hexStrToByte(str.Substring(40, 40));
            cmsg.PackSN = Encoding.Default.GetString(bytes);
            cmsg.SurplusSOH = BMSDataItems[1].Value * BMSDataItems[5].Value * (BMSDataItems[6].Value);
            #endregion
            eventAggregator.Publish(cmsg);

            UpdatePackeViewMsg pmsg = new UpdatePackeViewMsg();
            pmsg.data = BMSDataItems;
            eventAggregator.Publish(pmsg);

            eventAggregator.Publish(BMSDataItems);

            return true;
        }

        /// <summary>
        /// Selects serial sub-device slot 0–14 and redraws it from its last stored reply. An empty
        /// slot zeroes all values instead.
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
        /// Sends one read addressed to 0xF0 for 33 fixed words plus the current cell count;
        /// PreAnalysisBMSData2 returns the replies keyed by device number. Slots 0–14 map to device
        /// numbers 1–15: answering devices store their reply and are enabled, and silent ones are
        /// cleared and disabled. The current slot is decoded if it answered; otherwise the lowest
        /// answering slot becomes current and checked. If only keys outside 1–15 come back,
        /// minIndex stays -1, the indexing throws, and the catch returns false.
        /// </summary>
        private bool GetBMSData2()
        {
            try
            {
                CollectedCount++;
                BaseData data = new BaseData
                {
                    lmAddr = 0xF0,
                    Code = CommCode.READ,
                    rAddr = 0,
                    data = 33 + MainViewModel.CellCount,
                };
                BaseData backData = MainViewModel.Comm.SendAndRead(data, AppConfig.WaitTime);
                if (backData == null)
                {
                    return false;
                }
                if (backData.IsErr)
                {
                    return false;
                }

                var strs = MainViewModel.PreAnalysisBMSData2(backData);
                if (strs == null || strs.Count == 0)
                    return false;

                bool curDeviceAnswered = false;
                int minIndex = -1;

                for (int i = 0; i < 15; i++)
                {
                    int deviceNumber = i + 1;
                    if (strs.Keys.Contains(deviceNumber))
                    {
                        datas[i] = strs[deviceNumber];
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
        #endregion

        #region 分机设备选择
        /// <summary>
        /// Attached by 开始采集2 on CAN links and detached by 停止采集2 or a failed run. Each frame in the
        /// batch is filed separately.
        /// </summary>
        private void Comm_ReciveData(List<BaseData> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                PreAnalysis(list[i]);
            }
        }

        /// <summary>
        /// Splits lmAddr into parts: the low byte is the frame number, bits 8–23 are the device id,
        /// and bits 24–28 must equal 26. For example, 0x1A001203 passes the check and gives device
        /// 0x12, named "12", frame 3. Frames with device id 0 or a frame number outside 1–8 are
        /// dropped.
        /// </summary>
        private void PreAnalysis(BaseData data)
        {
            uint lmAddr = data.lmAddr;
            int frameNumber = (int)lmAddr & 255;
            int deviceId = (int)(lmAddr & 0xffff00) >> 8;
            if (((int)lmAddr >> 24 & 31) != 26 || deviceId == 0)
                return;
            if (frameNumber < 1 || frameNumber > 8)
                return;
            // The key is the id in uppercase hex without padding, and the same text becomes the
            // slot Label.
            string name = deviceId.ToString("X");

            if (CanDatas.Keys.Contains(name))
            {
                Dictionary<int, BaseData> frames = new Dictionary<int, BaseData>(CanDatas[name]);
                // A newer frame of the same number replaces the older one in a copy, so a decode
                // walking the old set is not disturbed. Any frame resets the device's timeout
                // counter.
                frames[frameNumber] = data;
                CanDatas[name] = frames;
                for (int i = 0; i < DeviceDatas.Count; i++)
                {
                    if (DeviceDatas[i].Label == name)
                    {
                        DeviceDatas[i].Num = 0;
                    }
                }
            }
            else
            {
                // The first frame from a new device creates its frame set and assigns it a slot.
                Dictionary<int, BaseData> frames = new Dictionary<int, BaseData>();
                frames[frameNumber] = data;
                CanDatas[name] = frames;
                AddDevice(name);
            }
        }

        /// <summary>
        /// Puts the name in the first empty slot, then bubble-sorts the slots by Label in
        /// descending string order, so labelled slots come first and empty ones last. The
        /// comparison is textual, not numeric: "2" sorts ahead of "1A". If no slot is empty, the
        /// device keeps its frames in CanDatas but gets no slot.
        /// </summary>
        private void AddDevice(string name)
        {
            for (int i = 0; i < DeviceDatas.Count; i++)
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
                        DeviceData value = DeviceDatas[j];
                        DeviceDatas[j] = DeviceDatas[j + 1];
                        DeviceDatas[j + 1] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Removing a device clears its slot and drops its frames. If it was the shown device, the
        /// selection returns to "--" so DoWork2 picks another.
        /// </summary>
        private void RemoveDevice()
        {
            for (int i = 0; i < DeviceDatas.Count; i++)
            {
                if (!(DeviceDatas[i].Label == ""))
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
        /// PreAnalysis limits frame numbers to 1–8, so a count of 8 means every frame is present.
        /// Multi-byte fields are big-endian. Frame 1 fills items 3, 9, 4 and 5; frame 2 fills item
        /// 8; frame 3 fills items 1, 6 and 7; frame 4 fills items 22–29; frames 5–8 fill cells
        /// 0–15, four cells each.
        /// </summary>
        private bool AnalysisBMSData3(Dictionary<int, BaseData> dic)
        {
            if (dic.Count < 8)
                return false;
            cells = new short[16];
            foreach (KeyValuePair<int, BaseData> kv in dic)
            {
                int key = kv.Key;
                BaseData value = kv.Value;
                if (key == 1)
                {
                    // Items 3 and 9 stay unsigned, so bytes 0xFF, 0xFF give 65535. Item 4 is cast
                    // to Int16, so bytes 0xFF, 0x9C give -100.
                    BMSDataItems[3].Value = value.Buff[0] << 8 | value.Buff[1];
                    BMSDataItems[9].Value = value.Buff[2] << 8 | value.Buff[3];
                    BMSDataItems[4].Value = (Int16)((value.Buff[4] << 8) | (value.Buff[5]));
                    BMSDataItems[5].Value = value.Buff[6];
                }
                else if (key == 2)
                {
                    BMSDataItems[8].Value = value.Buff[0] << 8 | value.Buff[1];
                }
                else if (key == 3)
                {
                    BMSDataItems[1].Value = value.Buff[0] << 8 | value.Buff[1];
                    BMSDataItems[6].Value = value.Buff[2] << 8 | value.Buff[3];
                    BMSDataItems[7].Value = value.Buff[4] << 8 | value.Buff[5];
                }
                else if (key == 4)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        // Each byte is read as signed, so 0xF6 becomes -10.
                        BMSDataItems[22 + i].Value = (sbyte)value.Buff[i];
                    }
                }
                else if (key == 5)
                {
                    int cellIndex = 0;
                    for (int i = 0; i < 8; i += 2)
                    {
                        // Cells are signed 16-bit values, so bytes 0x0C, 0xE4 give 3300.
                        cells[cellIndex] = (Int16)(value.Buff[i] << 8 | value.Buff[i + 1]);
                        cellIndex++;
                    }
                }
                else if (key == 6)
                {
                    int cellIndex = 4;
                    for (int i = 0; i < 8; i += 2)
                    {
                        cells[cellIndex] = (Int16)(value.Buff[i] << 8 | value.Buff[i + 1]);
                        cellIndex++;
                    }
                }
                else if (key == 7)
                {
                    int cellIndex = 8;
                    for (int i = 0; i < 8; i += 2)
                    {
                        cells[cellIndex] = (Int16)(value.Buff[i] << 8 | value.Buff[i + 1]);
                        cellIndex++;
                    }
                }
                else if (key == 8)
                {
                    int cellIndex = 12;
                    for (int i = 0; i < 8; i += 2)
                    {
                        cells[cellIndex] = (Int16)(value.Buff[i] << 8 | value.Buff[i + 1]);
                        cellIndex++;
                    }
                }
            }

            UpdateCellViewMsg cmsg = new UpdateCellViewMsg();
            cmsg.dataSize = cells.Length;
            cmsg.data = cells;
            // The CAN path has no pack serial text, so PackSN is empty. SurplusSOH uses the same
            // product of items 1, 5 and 6 as the serial path.
            cmsg.PackSN = "";
            cmsg.SurplusSOH = BMSDataItems[1].Value * BMSDataItems[5].Value * (BMSDataItems[6].Value);
            eventAggregator.Publish(cmsg);

            UpdatePackeViewMsg pmsg = new UpdatePackeViewMsg();
            pmsg.data = BMSDataItems;
            eventAggregator.Publish(pmsg);

            eventAggregator.Publish(BMSDataItems);

            return true;
        }

        /// <summary>
        /// Selects a CAN device by label and redraws it from its stored frames. An unknown label
        /// zeroes all values; an incomplete frame set leaves the current values unchanged.
        /// </summary>
        public void ShowDeviceData3(string key)
        {
            CurDeviceKey = key;
            if (CanDatas.Keys.Contains(key))
            {
                AnalysisBMSData3(CanDatas[CurDeviceKey]);
                return;
            }
            ResetValue();
        }
        #endregion

        #region 公共数据
        public bool ShowLoading
        {
            get { return _showLoading; }
            set
            {
                if (_showLoading == value)
                    return;
                _showLoading = value;
                this.OnPropertyChanged("ShowLoading");
            }
        }
        #endregion

        #region 充放电电流增益值校准
        /// <summary>
        /// Reference current entered by the user; it is the divisor in both gain calibrations.
        /// </summary>
        private double _baseCurr;

        public double BaseCurr
        {
            get { return _baseCurr; }
            set
            {
                if (_baseCurr == value)
                    return;
                _baseCurr = value;
                this.OnPropertyChanged("BaseCurr");
            }
        }

        /// <summary>
        /// Returns early when check() is false. New gain = stored gain (item 45) × measured current
        /// / BaseCurr, as a positive integer, where item 4 is scaled by 0.1. Gain 1000, raw current
        /// 105 (10.5) and BaseCurr 10 give 1050, which is written through SetBMSData.
        /// </summary>
        public void On充电电流校准()
        {
            if (!check())
                return;
            double current = BMSDataItems[4].Value * 0.1;
            double gain = BMSDataItems[45].Value * current / BaseCurr;
            BMSDataItems[45].Value2 = (int)Math.Abs(gain);
            SetBMSData(BMSDataItems[45]);
        }
        /// <summary>
        /// Same formula on item 46. Math.Abs makes a discharge current such as raw -105 give 1050
        /// rather than -1050.
        /// </summary>
        public void On放电电流校准()
        {
            if (!check())
                return;
            double current = BMSDataItems[4].Value * 0.1;
            double gain = BMSDataItems[46].Value * current / BaseCurr;
            BMSDataItems[46].Value2 = (int)Math.Abs(gain);
            SetBMSData(BMSDataItems[46]);
        }
        #endregion

        #region 文件另存
        /// <summary>
        /// Runs LoadConfig on a background task. Unlike InitView, it does not clear Value2
        /// afterwards, so writable items keep the file values as pending writes.
        /// </summary>
        private void LoadBmsConfig()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "配置文件|*.json";
            if ((bool)ofd.ShowDialog())
            {
                ShowLoading = true;
                Task.Run(() =>
                {
                    LoadConfig(ofd.FileName);
                });
            }
        }

        /// <summary>
        /// Save clears the loading flag once the file has been written.
        /// </summary>
        private void SaveBmsConfig()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "配置文件|*.json";
            if ((bool)sfd.ShowDialog())
            {
                ShowLoading = true;
                Task.Run(() =>
                {
                    Save(sfd.FileName);
                });
            }
        }

        /// <summary>
        /// Works on clones, so the live items keep their own Value2. Writable clones get Value2 =
        /// Value, as LoadConfig2 does on reload, so the file records the current device values.
        /// IsEquals is cleared on the live items before cloning, so the clones carry null.
        /// </summary>
        private void Save(string file)
        {
            ResetIsEquals();
            BindableCollection<BMSDataItem> items = new BindableCollection<BMSDataItem>();
            for (int i = 0; i < BMSDataItems.Count; i++)
            {
                BMSDataItem item = (BMSDataItem)BMSDataItems[i].Clone();
                if (item.CanWrite)
                {
                    item.Value2 = item.Value;
                }
                item.Value = item.Value;
                items.Add(item);
            }
            string json = JsonConvert.SerializeObject(items);
            StreamWriter sw = new StreamWriter(file, false);
            sw.Write(json);
            sw.Close();
            ShowLoading = false;
        }
        #endregion
        /// <summary>
        /// The selected serial sub-device slot, 0–14. GetBMSData2 moves it to the lowest answering
        /// slot when the current one is silent.
        /// </summary>
        public int CurDeviceIndex
        {
            get { return _curDeviceIndex; }
            set
            {
                if (_curDeviceIndex == value)
                    return;
                _curDeviceIndex = value;
                this.OnPropertyChanged("CurDeviceIndex");
            }
        }

        private int _curDeviceIndex;

        private BindableCollection<DeviceData> _deviceDatas;

        /// <summary>
        /// One entry per device slot. The serial path indexes it by slot 0–14. The CAN path uses
        /// Label ("" for a free slot), Num for passes since the last frame, and IsEnabled and
        /// IsChecked for the view.
        /// </summary>
        public BindableCollection<DeviceData> DeviceDatas
        {
            get { return _deviceDatas; }
            set
            {
                if (Equals(DeviceDatas, value))
                    return;
                _deviceDatas = value;
                this.OnPropertyChanged("DeviceDatas");
            }
        }

        #region 开始采集、结束采集

        /// <summary>
        /// Shares the IsBusy guard with 开始采集. For CAN links, old frames are discarded and the
        /// receive handler is attached before the worker starts, so the first pass sees only new
        /// frames.
        /// </summary>
        public void 开始采集2()
        {
            if (IsBusy)
            {
                return;
            }
            // Set here because DoWork2 loops only while this is true and, unlike DoWork, has no
            // PreDoWork to set it.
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
        /// The handler is detached first, so no new frames are filed. The loop ends after its
        /// current pass and sleep.
        /// </summary>
        public void 停止采集2()
        {
            if (MainViewModel.Com_Type == CommType.CanComm)
            {
                MainViewModel.Comm.ReciveData -= Comm_ReciveData;
            }
            IsBusy = false;
        }
        #endregion
    }
}
