/*
 * Runs test, identity and calibration commands against the board that MainViewModel.BMSID
 * addresses, over the shared link MainViewModel.Comm. The public On… methods build BaseData
 * frames, and several of them send those frames on Task.Run threads. Multi-register reads go
 * through ReadMore, which decodes the reply into text and leaves it in DataRMore. Calibration
 * reads the 30 offset registers starting at 200 into CellCalibrates through GetAll and
 * AnalysisBMSData. Cell voltages reach Handle from published UpdateCellViewMsg or from
 * GetVoltages, and they feed min, max, Difference and the per-row Voltage that the calibration
 * routines compare against.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Comm;
using ExcelHelper;
using DALTANO.Bean;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stylet;

namespace DALTANO.Views
{
    /// <summary>
    /// Subscribes to the event aggregator in its constructor, so Handle receives every published
    /// UpdateCellViewMsg as well as the direct call from GetVoltages.
    /// </summary>
    public class TestViewModel : Screen, IHandle<UpdateCellViewMsg>
    {
        private IEventAggregator eventAggregator;
        private string _dataMore;
        private string _DataRMore;
        /// <summary>
        /// Holds the comma-separated, 1-based indices of cells whose Voltage differed from
        /// BaseVoltage by more than BaseDiff at the last AnalysisBMSData. Empty means no cell did,
        /// and On校准全部 reads it that way.
        /// </summary>
        private string resultStr = "";

        public TestViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
            this.eventAggregator.Subscribe(this);
            // This order matters: InitCellCalibratesItems must build the rows before
            // LoadingVolData indexes into CellCalibrates for each saved value.
            InitCellCalibratesItems();
            LoadingVolData();
        }

        #region 多字节写、读
        /// <summary>
        /// DeviceAddr, TestSAddr and TestLength together address WriteMore and ReadMore: the target
        /// device, the first register, and a length that is halved into the register count, so the
        /// default 26 covers 13 registers.
        /// </summary>
        private int _DeviceAddr = 1;

        public int DeviceAddr
        {
            get { return _DeviceAddr; }
            set
            {
                if (_DeviceAddr == value)
                    return;

                _DeviceAddr = value;
                NotifyOfPropertyChange(() => DeviceAddr);
            }
        }

        private int _TestSAddr = 1000;

        public int TestSAddr
        {
            get { return _TestSAddr; }
            set
            {
                if (_TestSAddr == value)
                    return;

                _TestSAddr = value;
                NotifyOfPropertyChange(() => TestSAddr);
            }
        }
        private int _TestLength = 26;

        public int TestLength
        {
            get { return _TestLength; }
            set
            {
                if (_TestLength == value)
                    return;
                _TestLength = value;
                NotifyOfPropertyChange(() => TestLength);
            }
        }
        /// <summary>
        /// Text that WriteMore sends as its payload; ReadMore leaves its decoded result in
        /// DataRMore instead.
        /// </summary>
        public string DataMore
        {
            get { return _dataMore; }
            set
            {
                if (string.Equals(_dataMore, value, StringComparison.Ordinal))
                    return;

                _dataMore = value;
                NotifyOfPropertyChange(() => DataMore);
            }
        }
        public string DataRMore
        {
            get { return _DataRMore; }
            set
            {
                if (string.Equals(_DataRMore, value, StringComparison.Ordinal))
                    return;
                _DataRMore = value;
                NotifyOfPropertyChange(() => DataRMore);
            }
        }

        #endregion

        #region 其它操作

        /// <summary>
        /// 断开MOS
        /// </summary>
        public void OnBreakMos()
        {
            // The frame goes out on a pool thread and the reply from SendAndRead is discarded, so
            // the caller learns nothing of success or failure. OnOpenMos differs only in sending
            // data 1 instead of 0 to the same TEST register 0.
            Task.Run(() =>
            {
                BaseData tmpSendData = new BaseData
                {
                    lmAddr = (uint) MainViewModel.BMSID,
                    Code = CommCode.TEST,
                    rAddr = 0,
                    data = 0,
                    Type = DataType.常规
                };
                MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);
            });
        }
        /// <summary>
        /// 闭合MOS
        /// </summary>
        public void OnOpenMos()
        {
            Task.Run(() =>
            {
                BaseData tmpSendData = new BaseData
                {
                    lmAddr = (uint) MainViewModel.BMSID,
                    Code = CommCode.TEST,
                    rAddr = 0,
                    data = 1,
                    Type = DataType.常规
                };
                MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);
            });

        }
        /// <summary>
        /// 正常休眠设置
        /// 从机主动休眠。SOC需要满足soc 0-5%
        /// </summary>
        public void OnNormalSleep()
        {
            // Uses the same TEST frame as the MOS commands but on register 1; OnUndervoltageSleep
            // uses register 2.
            Task.Run(() =>
            {
                BaseData tmpSendData = new BaseData
                {
                    lmAddr = (uint)MainViewModel.BMSID,
                    Code = CommCode.TEST,
                    rAddr = 1,
                    data = 1,
                    Type = DataType.常规
                };
                MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);
            });
        }
        /// <summary>
        /// 欠压强制休眠
        /// 欠压之后随时主动休眠
        /// </summary>
        public void OnUndervoltageSleep()
        {

            Task.Run(() =>
            {
                BaseData tmpSendData = new BaseData
                {
                    lmAddr = (uint) MainViewModel.BMSID,
                    Code = CommCode.TEST,
                    rAddr = 2,
                    data = 1,
                    Type = DataType.常规
                };
                MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);
            });
        }
        public void OnSetSOC(string soc)
        {
            // Parsing happens on the calling thread, so text that Convert.ToInt32 rejects throws
            // here before any frame is sent; an accepted value is written unchanged to register 5.
            int SOC = Convert.ToInt32(soc);
            Task.Run(() =>
            {
                BaseData tmpSendData = new BaseData
                {
                    lmAddr = (uint) MainViewModel.BMSID,
                    Code = CommCode.WRITE,
                    rAddr = 5,
                    data = SOC, 
                    Type = DataType.常规
                };
                MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);
            });
        }
        /// <summary>
        /// Runs on the calling thread, unlike the SN and version readers, so the call blocks until
        /// SendAndRead returns or times out.
        /// </summary>
        public void OnWriteMore()
        {

            WriteMore();
        }

        public void OnReadMore()
        {
            ReadMore();
        }
        /// <summary>
        /// 获取序列号
        /// </summary>
        public void OnReadSN()
        {
            // These assignments go through the properties, so the bound fields in the view show
            // the SN address and length; ReadMore then reads the backing fields, giving 10
            // registers from 1100.
            DeviceAddr = MainViewModel.BMSID;
            TestSAddr = 1100;
            TestLength = 20;
            Task.Run(() =>
            {
                ReadMore();
                // If the read fails, DataRMore is empty, so an empty PACK_SN is still published.
                UpdateCellViewMsg2 msg = new UpdateCellViewMsg2();
                msg.PACK_SN = DataRMore;
                eventAggregator.PublishOnUIThread(msg);
            });
        }
        public void OnWriteSN()
        {
            // WriteMore sends DataMore as it stands, so the SN text must already be in DataMore
            // when this is called.
            DeviceAddr =  MainViewModel.BMSID;
            TestSAddr = 1100;
            TestLength = 20;
            WriteMore();
        }

        /// <summary>
        /// Builds a WRITE_MORE frame from the backing fields that the properties set; data carries
        /// _TestLength / 2, which rounds down, so a length of 21 gives 10 registers.
        /// </summary>
        private void WriteMore()
        {
            BaseData tmpSendData = new BaseData
            {
                lmAddr = (uint) _DeviceAddr,
                Code = CommCode.WRITE_MORE,
                rAddr = _TestSAddr,
                data = _TestLength / 2,
                Data = _dataMore,
                Type = DataType.常规
            };
            tmpSendData.Type = DataType.常规;
            MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);
        }
        /// <summary>
        /// Runs on the calling thread and blocks on SendAndRead; the result comes back only through
        /// DataRMore, which callers read straight after the call.
        /// </summary>
        private void ReadMore()
        {
            DataRMore = "";
            BaseData tmpSendData = new BaseData
            {
                lmAddr = (uint) _DeviceAddr
                    , Code = CommCode.READ_MORE,
                rAddr = _TestSAddr,
                data = _TestLength / 2,
                Type = DataType.常规
            };

            BaseData result = MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);

            // DataRMore is cleared first, so on no reply or an error reply callers that publish it
            // afterwards send an empty text, never the previous read's.
            if (result is null)
                return;
            if (result.IsErr)
                return;

            string hex = MainViewModel.PreAnalysisBMSData(result);

            // For every link except CanHelper the last four hex characters (two bytes) are
            // dropped, so they never become part of the text; a shorter payload gives no text.
            if (MainViewModel.Comm.GetType().Name.Equals("CanHelper") == false)
                hex = hex.Length < 4 ? "" : hex.Substring(0, hex.Length - 4);
            // Each pair of hex characters becomes one byte. For example, "414200" gives 0x41 0x42
            // 0x00, which Encoding.Default turns into text that is trimmed of its trailing NUL to
            // "AB".
            if (hex.Length > 0)
            {
                byte[] data = new byte[hex.Length / 2];
                int j = 0;
                for (int i = 0; i < hex.Length; i += 2)
                {
                    data[j] =Convert.ToByte(hex.Substring(i, 2), 16);
                    j++;
                }

                DataRMore = Encoding.Default.GetString(data).TrimEnd('\0');
            }
        }
        /// <summary>
        /// 获取软件版本号
        /// </summary>
        public void OnGetVersion()
        {
            DeviceAddr = MainViewModel.BMSID;
            TestSAddr = 1200;
            TestLength = 20;
            Task.Run(() =>
            {
                ReadMore();
                UpdateCellViewMsg2 msg = new UpdateCellViewMsg2();
                msg.SoftVersion= DataRMore;
                eventAggregator.PublishOnUIThread(msg);
            });
        }
        /// <summary>
        /// 获取软件版本号和SN
        /// </summary>
        public void OnGetVersionAndSN()
        {
            // Runs both reads one after the other on one pool thread, because they share the
            // address fields. The same message object is published twice, first with PACK_SN only
            // and then with SoftVersion added.
            Task.Run(() =>
            {
                DeviceAddr = MainViewModel.BMSID;
                TestSAddr = 1100;
                TestLength = 20;
                ReadMore();
                UpdateCellViewMsg2 msg = new UpdateCellViewMsg2();
                msg.PACK_SN = DataRMore;
                // The SN is also kept in AppConfig.PACK_SN, and it is empty there if the read
                // failed.
                AppConfig.PACK_SN = msg.PACK_SN;
                eventAggregator.PublishOnUIThread(msg);
                
                DeviceAddr = MainViewModel.BMSID;
                TestSAddr = 1200;
                TestLength = 20;
                ReadMore();
                msg.SoftVersion = DataRMore;
                eventAggregator.PublishOnUIThread(msg);
            });
        }

        #endregion

        #region 电压校准

        private BindableCollection<CellCalibrate> _cellCalibrates=new BindableCollection<CellCalibrate>();

        public BindableCollection<CellCalibrate> CellCalibrates
        {
            get { return _cellCalibrates; }
            set
            {
                if (Equals(CellCalibrates, value))
                {
                    return;
                }
                _cellCalibrates = value;
                NotifyOfPropertyChange(() => CellCalibrates);
            }
        }

        /// <summary>
        /// Builds 30 rows numbered 1 to 30, with row i addressing offset register 200 + i, the same
        /// block that GetAll reads in one request; GetAll and AnalysisBMSData index rows 0 to 29
        /// directly.
        /// </summary>
        public void InitCellCalibratesItems()
        {
            CellCalibrates=new BindableCollection<CellCalibrate>();
            for (int i = 0; i < 30; i++)
            {
                CellCalibrate item = new CellCalibrate();
                item.Index = i + 1;
                item.Addr = 200 + i;
                CellCalibrates.Add(item);
            }
        }

        /// <summary>
        /// Writes the row's ValueW and then rereads every offset, so ValueR shows what the board
        /// now holds. When ValueW is null, nothing is written but the reread still happens.
        /// </summary>
        public void OnSet(CellCalibrate item)
        {
            if (MainViewModel.Comm is null || MainViewModel.BMSID == 0)
                return;
            Task.Run(() =>
            {
                Set(item);

                if (!GetAll())
                {
                    Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show("未读取到校准值", "", ZdfFlatUI.EnumPromptType.Error); });
                }

            });

        }

        /// <summary>
        /// Sends with SendData rather than SendAndRead, so no reply is checked, then pauses 200 ms
        /// so that writes issued back to back by the calibration loops are spaced out.
        /// </summary>
        private void Set(CellCalibrate item)
        {
            if (MainViewModel.Comm is null || MainViewModel.BMSID==0)
                return;

            if (!item.ValueW.HasValue)
                return;

            BaseData tmpSendData = new BaseData
            {
                lmAddr = (uint) MainViewModel.BMSID,
                Code = CommCode.WRITE,
                rAddr = item.Addr,
                data = item.ValueW.Value
            };

            MainViewModel.Comm.SendData(tmpSendData);
            Thread.Sleep(200);
        }
        public void OnGetAll()
        {
            if (MainViewModel.Comm is null || MainViewModel.BMSID == 0)
                return;
            Task.Run(() =>
            {
                if (!GetAll())
                {
                    Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show("未读取到校准值", "", ZdfFlatUI.EnumPromptType.Error); });
                }
            });
        }
        /// <summary>
        /// Clears every ValueR first, so that after a failed read the rows show no value rather
        /// than stale ones. It returns false on no reply, an error reply or an empty payload.
        /// </summary>
        private bool GetAll()
        {
            for (int i = 0; i < 30; i++)
            {
                CellCalibrates[i].ValueR = null;
            }
            BaseData tmpSendData = new BaseData()
            {
                lmAddr = (uint) MainViewModel.BMSID,
                Code = CommCode.READ_MORE,
                rAddr = 200,
                data = 30,
            };

            BaseData result = MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);
            if (result is null)
                return false;
            if (result.IsErr)
                return false;
            string hex = MainViewModel.PreAnalysisBMSData(result);
            if (hex == "")
                return false;
            AnalysisBMSData(hex);

            return true;
        }

        /// <summary>
        /// Reads the cell voltages into Voltage through Handle, as a poll would. The cells follow
        /// the first 33 registers, one register each, so CellCount registers are read from 33.
        /// </summary>
        private bool GetVoltages()
        {
            BaseData tmpSendData = new BaseData()
            {
                lmAddr = (uint) MainViewModel.BMSID,
                Code = CommCode.READ_MORE,
                rAddr = 33,
                data = MainViewModel.CellCount,
            };

            BaseData result = MainViewModel.Comm.SendAndRead(tmpSendData, AppConfig.WaitTime);
            if (result is null)
                return false;
            if (result.IsErr)
                return false;
            string hex = MainViewModel.PreAnalysisBMSData(result);
            // A payload shorter than CellCount 4-character fields returns false without touching
            // any row.
            if (hex.Length < MainViewModel.CellCount * 4)
                return false;
            short[] cells = new short[MainViewModel.CellCount];
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = short.Parse(hex.Substring(i * 4, 4), NumberStyles.AllowHexSpecifier);
            }
            Handle(new UpdateCellViewMsg() { data = cells });
            return true;
        }

        /// <summary>
        /// Parses 30 consecutive 4-hex-character fields as signed 16-bit values into ValueR; for
        /// example, "FFFE" gives -2. For the first CellCount rows it also compares Voltage, taken
        /// as 0 when unset, with BaseVoltage. With BaseVoltage 3300 and BaseDiff 1, cells 3 and 7
        /// at 3302 and 3298 give "3,7" once the trailing comma is cut.
        /// </summary>
        private void AnalysisBMSData(string data)
        {
            int index = 0;
            resultStr = "";
            for (int i = 0; i < 30; i++)
            {
                CellCalibrates[i].ValueR = (int) short.Parse(data.Substring(index, 4), NumberStyles.AllowHexSpecifier);
                index += 4;
                if (i < MainViewModel.CellCount)
                {
                    int voltage = CellCalibrates[i].Voltage ?? 0;
                    if (Math.Abs(voltage - BaseVoltage) > BaseDiff)
                    {
                        resultStr = resultStr+(i+1).ToString()+",";
                    }
                }
                
            }
            if (resultStr.Length > 0)
                resultStr= resultStr.Substring(0, resultStr.Length-1);
        }


        /// <summary>
        /// min, max and Difference are recomputed by Handle from each voltage set.
        /// </summary>
        private int _min = 0;

        public int min
        {
            get { return _min; }
            set
            {
                if (_min == value)
                    return;
                _min = value;
                NotifyOfPropertyChange(() => min);
            }
        }

        private int _max = 0;

        public int max
        {
            get { return _max; }
            set
            {
                if (_max == value)
                    return;
                _max = value;
                NotifyOfPropertyChange(() => max);
            }
        }
        private int _Difference = 0;

        public int Difference
        {
            get { return _Difference; }
            set
            {
                if (_Difference == value)
                    return;
                _Difference = value;
                NotifyOfPropertyChange(() => Difference);
            }
        }
        /// <summary>
        /// Message entry i goes to CellCalibrates[i], and the first entry seeds both max and min.
        /// For example, 3300, 3310 and 3295 give max 3310, min 3295 and Difference 15. An empty
        /// array leaves min and max as they were and recomputes Difference from them.
        /// </summary>
        public void Handle(UpdateCellViewMsg msg)
        {
            double sum = 0;
            for (int i = 0; i < msg.data.Length; i++)
            {
                short volt = msg.data[i];
                CellCalibrates[i].Voltage = volt;
                sum += volt;
                if (i == 0)
                {
                    max = volt;
                    min = volt;
                }
                else
                {
                    if (volt > max)
                        max = volt;
                    if (volt < min)
                        min = volt;
                }
            }

            Difference = max - min;
        }

        /// <summary>
        /// Common target voltage for On校准全部 and for the tolerance check in AnalysisBMSData; On校准全部
        /// only accepts values from 3000 to 4000.
        /// </summary>
        private int _BaseVoltage;

        public int BaseVoltage
        {
            get { return _BaseVoltage; }
            set
            {
                if (_BaseVoltage == value)
                    return;
                _BaseVoltage = value;
                NotifyOfPropertyChange(() => BaseVoltage);
            }
        }
        /// <summary>
        /// The calibration loops write a correction once a deviation reaches BaseDiff (&gt;=),
        /// while AnalysisBMSData flags only deviations strictly greater than it.
        /// </summary>
        private int _BaseDiff = 1;

        public int BaseDiff
        {
            get { return _BaseDiff; }
            set
            {
                if (_BaseDiff == value)
                    return;
                _BaseDiff = value;
                NotifyOfPropertyChange(() => BaseDiff);
            }
        }

        /// <summary>
        /// 校准全部
        /// </summary>
        public void On校准全部()
        {
            if (MainViewModel.Comm is null || MainViewModel.BMSID == 0)
                return;

            // The range is checked on the calling thread before StopMsg is published, so a
            // rejected value changes nothing on the board.
            if (BaseVoltage > 4000 || BaseVoltage < 3000)
            {
                ZdfFlatUI.ZMessageBox.Show("基准电压值范围[3000,4000]");
                return;
            }

            // Stop stays true for the whole task, and both exits of the task publish Stop false
            // again.
            eventAggregator.Publish(new StopMsg() { Stop = true });

            Task.Run(() =>
            {
                // The one-second pause comes after StopMsg has gone out and before the first read
                // of the offsets.
                Thread.Sleep(1000);
                if (!GetAll())
                {
                    Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show("未读取到校准值", "", ZdfFlatUI.EnumPromptType.Error); });
                    eventAggregator.Publish(new StopMsg() { Stop = false });
                    return;
                }
                    
                bool offsetsWithinLimit = true;
                bool checkOk = true;
                int nIndex = 0;
                // Walks the rows until the first one without a Voltage. Each correction is
                // BaseVoltage minus Voltage, plus the offset already on the board: BaseVoltage
                // 3300, Voltage 3290 and ValueR 4 give 10, and 14 is written. A total over 50
                // stops the loop, so later rows keep their old offsets while earlier ones are
                // already written.
                for (int i = 0; i < CellCalibrates.Count; i++)
                {
                    if (CellCalibrates[i].Voltage is null)
                        break;

                    int correction = BaseVoltage - (CellCalibrates[i].Voltage ?? 0);

                    if (Math.Abs(correction) >= BaseDiff)
                    {
                        correction = correction + (CellCalibrates[i].ValueR ?? 0);

                        if (Math.Abs(correction) > 50)
                        {
                            nIndex = CellCalibrates[i].Index;
                            offsetsWithinLimit = false;
                            break;
                        }
                        else
                        {
                            CellCalibrates[i].ValueW = correction;
                            Set(CellCalibrates[i]);
                        }
                    }
                }

                // Reads back up to five times and stops at the first read failure or the first
                // out-of-tolerance result. Polling is stopped, so each pass reads the cell
                // voltages itself before the check against Voltage.
                for (int i = 0; i < 5; i++)
                {
                    // GetVoltages runs before GetAll so that the comparison in AnalysisBMSData
                    // uses voltages measured after the new offsets were written.
                    if (!GetVoltages() || !GetAll())
                    {
                        Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show("第" + i + "次，未读取到校准值", "", ZdfFlatUI.EnumPromptType.Error); });
                        checkOk = false;
                        break;
                    }

                    if (!resultStr.Equals(""))
                    {
                        Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show("第"+i+"次采集，第["+ resultStr + "]串校准后差值超过允许差值。", "", ZdfFlatUI.EnumPromptType.Error); });
                        checkOk = false;
                        break;
                    }

                }
                


                
                eventAggregator.Publish(new StopMsg() { Stop = false });
                // Success needs both flags. Only the offset-limit failure gets its box here,
                // because a failed verification has already shown its own error.
                Execute.OnUIThread(() =>
                {
                    if (offsetsWithinLimit && checkOk)
                    {
                     ZdfFlatUI.ZMessageBox.Show("校准完成");
                    }
                    else if (!offsetsWithinLimit)
                    {
                        ZdfFlatUI.ZMessageBox.Show("校准失败,第" + nIndex + "串校准值超过50mv,请检查板子!");
                    }
                });
            });
        }

        private int _ValueBaseVoltage;

        public int ValueBaseVoltage
        {
            get { return _ValueBaseVoltage; }
            set
            {
                if (_ValueBaseVoltage == value)
                    return;
                _ValueBaseVoltage = value;
                NotifyOfPropertyChange(() => ValueBaseVoltage);
            }
        }

        /// <summary>
        /// Works like On校准全部, but each row uses its own ValueWBaseVoltage as its target. Rows
        /// without one, or outside 3000 to 4000, are skipped, and no verification read follows.
        /// </summary>
        public void OnNewSet()
        {
            if (MainViewModel.Comm is null || MainViewModel.BMSID == 0)
                return;

            eventAggregator.Publish(new StopMsg() { Stop = true });
            Task.Run(() =>
            {
                Thread.Sleep(1000);
                // The correction adds the offset already on the board, so it is read first.
                if (!GetAll())
                {
                    Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show("未读取到校准值", "", ZdfFlatUI.EnumPromptType.Error); });
                    eventAggregator.Publish(new StopMsg() { Stop = false });
                    return;
                }
                bool flagSuccess = false;
                bool flagError = false;
                StringBuilder sbError=new StringBuilder();
                for (int i = 0; i < CellCalibrates.Count; i++)
                {
                    if (CellCalibrates[i].Voltage is null)
                        break;
                    Console.WriteLine("基准电压》》》》》{0}", CellCalibrates[i].ValueWBaseVoltage);
                    if (CellCalibrates[i].ValueWBaseVoltage != null)
                    {
                        if (CellCalibrates[i].ValueWBaseVoltage > 4000 ||
                            CellCalibrates[i].ValueWBaseVoltage < 3000)
                        {
                            Console.WriteLine("基准电压小于3000或大于4000 不写入");
                            continue;
                        }
                        // Two limits apply. A raw difference over 50 marks the row as failed and
                        // the loop goes on. Otherwise, ValueR is added, and a total over 50 marks
                        // the row and ends the loop: target 3350, Voltage 3320 and ValueR 25 give
                        // 30 and then 55.
                        int correction = (int)(CellCalibrates[i].ValueWBaseVoltage- CellCalibrates[i].Voltage);
                        Console.WriteLine("基准电压测算》》》{0}",
                            "位置：" + i + " | 差：" + correction+ " | 电压校准2值："+CellCalibrates[i].ValueWBaseVoltage);
                        if (Math.Abs(correction) > 50)
                        {
                            flagError = true;
                            sbError.Append((CellCalibrates[i].Index).ToString()+" ");
                        }
                        else if (Math.Abs(correction) >= BaseDiff)
                        {
                            correction = correction + (CellCalibrates[i].ValueR ?? 0);

                            Console.WriteLine("测11》》》{0}",
                                "x：" + correction + " | 差：" + CellCalibrates[i].ValueR);
                            if (Math.Abs(correction) > 50)
                            {
                                flagError = true;
                                sbError.Append((CellCalibrates[i].Index).ToString() + " ");
                                break;
                            }
                            else
                            {
                                CellCalibrates[i].ValueW = correction;

                                Console.WriteLine("测22》》》{0}",
                                    "x：" + correction + " | 写入值：" + CellCalibrates[i].ValueW);
                                
                                flagSuccess = true;
                                Set(CellCalibrates[i]);
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("测33》》》空值不写入");
                    }
                }

                eventAggregator.Publish(new StopMsg() { Stop = false });

                // Both boxes can appear when some rows were written and others failed; when every
                // row was skipped or stayed within BaseDiff, neither box appears.
                Execute.OnUIThread(() =>
                {
                    if (flagSuccess)
                    {
                        ZdfFlatUI.ZMessageBox.Show("校准完成");
                    }
                    if (flagError)
                    {
                        ZdfFlatUI.ZMessageBox.Show("校准失败,第[ "+ sbError.ToString() + "]串校准值超过50mv,请检查板子!");
                    }
                 
                });



            });
        }
        //最近一次校准数据保存
        private void LoadingVolData()
        {

            // Expects the keys Vol0 to Vol29, as SaveVolCheckData writes them; a stored 0 stands
            // for no value and leaves ValueWBaseVoltage unset.
            string path = AppDomain.CurrentDomain.BaseDirectory + @"SetCheckVol.json";

            if (File.Exists(path))
            {
                StreamReader sr = new StreamReader(path);

                string json_file_data = sr.ReadToEnd();

                using (sr)
                {

                }

                JObject json_obj = (JObject)JsonConvert.DeserializeObject(json_file_data);//转化

                for (int i = 0; i < CellCalibrates.Count; i++)
                {
                    int val = json_obj["Vol" + i].ToObject<int>();
                    if (val != 0)
                    {
                        CellCalibrates[i].ValueWBaseVoltage = val;
                    }
                }

            }
            else
            {
                Console.WriteLine("加载基准电压配置文件出错了");
            }
        }
        public void SaveVolData()
        {
            if (SaveVolCheckData())
            {
                ZdfFlatUI.ZMessageBox.Show("Save Success!");
            }
            else
            {
                ZdfFlatUI.ZMessageBox.Show("Save Failed!");
            }
        }


        /// <summary>
        /// Writes every row, with 0 for an unset base voltage, and overwrites the whole file; any
        /// exception is turned into false for SaveVolData to report.
        /// </summary>
        private bool SaveVolCheckData()
        {
            try
            {
                JObject jsonObj = new JObject();


                for (int i = 0; i < CellCalibrates.Count; i++)
                {
                    if (CellCalibrates[i].ValueWBaseVoltage != null)
                    {
                        jsonObj["Vol" + i] = CellCalibrates[i].ValueWBaseVoltage;
                    }
                    else
                    {
                        jsonObj["Vol" + i] = 0;
                    }
                }
                StreamWriter writeFs = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + @"SetCheckVol.json", false);

                writeFs.Write(jsonObj);
                writeFs.Close();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        #endregion

    }
}
