/*
 * Edits two device values, items 32 and 39 of the BMSDataItems collection that arrives through the
 * event aggregator, by splitting them into bit fields for one of four chip layouts chosen by
 * CurChip. ReadZYParam decodes the current values into option indices or config objects and
 * enables the SetZYParam action. SetZYParam packs those fields back, hands each changed item to
 * MainViewModel.SetBMSData on a worker thread, and disables itself again. SetDatas fills the
 * millivolt option lists that the indices select from, and RSNS switches them between two ranges.
 * LoadZYParam and SaveZYParam move the SCC, SCO, SCD, SCS, SCV and SCT objects to and from a JSON
 * file.
 */
using Comm;
using DALTANO.Bean;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stylet;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;

namespace DALTANO.Views
{
    /// <summary>
    /// Subscribes in its constructor to BindableCollection&lt;BMSDataItem&gt; messages, so the
    /// items it reads by fixed index (32 and 39) come from the last published collection.
    /// </summary>
    public class ZhongYingViewModel : Screen, IHandle<BindableCollection<BMSDataItem>>
    {
        /// <summary>
        /// Text summary of the last Ti952 decode, written by ReadTi952Param1 with the raw,
        /// hexadecimal and split values of both items.
        /// </summary>
        private string _txtBlockValues;
        public string txtBlockValues
        {
            get { return _txtBlockValues; }
            set
            {
                // Ordinal comparison means an identical string raises no change notification;
                // every property below follows the same skip-if-equal pattern before notifying.
                if (string.Equals(_txtBlockValues, value, StringComparison.Ordinal))
                    return;
                _txtBlockValues = value;
                NotifyOfPropertyChange(() => txtBlockValues);
            }
        }

        /// <summary>
        /// SCC and SCO are touched only by the JSON load and save paths, while SCD and SCS are also
        /// decoded from and encoded into items 32 and 39 by the CurChip 1 routines.
        /// </summary>
        private SystemConfigCtrl _SCC = new SystemConfigCtrl();
        public SystemConfigCtrl SCC
        {
            get { return _SCC; }
            set
            {
                if (Equals(_SCC, value))
                    return;
                _SCC = value;
                NotifyOfPropertyChange(() => SCC);
            }
        }

        private SystemConfigOther _SCO = new SystemConfigOther();
        public SystemConfigOther SCO
        {
            get { return _SCO; }
            set
            {
                if (Equals(_SCO, value))
                    return;
                _SCO = value;
                NotifyOfPropertyChange(() => SCO);
            }
        }

        private SystemConfigDoc _SCD = new SystemConfigDoc();
        public SystemConfigDoc SCD
        {
            get { return _SCD; }
            set
            {
                if (Equals(_SCD, value))
                    return;
                _SCD = value;
                NotifyOfPropertyChange(() => SCD);
            }
        }

        private SystemConfigScd _SCS = new SystemConfigScd();
        public SystemConfigScd SCS
        {
            get { return _SCS; }
            set
            {
                if (Equals(_SCS, value))
                    return;
                _SCS = value;
                NotifyOfPropertyChange(() => SCS);
            }
        }

        /// <summary>
        /// SCV and SCT are replaced with new instances on load, whereas SCC, SCO, SCD and SCS are
        /// updated in place through their 解析 methods.
        /// </summary>
        private SystemConfigV _SCV = new SystemConfigV();
        public SystemConfigV SCV
        {
            get { return _SCV; }
            set
            {
                if (Equals(_SCV, value))
                    return;
                _SCV = value;
                NotifyOfPropertyChange(() => SCV);
            }
        }

        private SystemConfigT _SCT = new SystemConfigT();
        public SystemConfigT SCT
        {
            get { return _SCT; }
            set
            {
                if (Equals(_SCT, value))
                    return;
                _SCT = value;
                NotifyOfPropertyChange(() => SCT);
            }
        }

        /// <summary>
        /// Shared values for the KA and Ti952 layouts: the read routines fill its fields from the
        /// items and the set routines pack them back from it.
        /// </summary>
        private TiNewParam _VolParam = new TiNewParam();
        public TiNewParam VolParam
        {
            get { return _VolParam; }
            set
            {
                if (Equals(_VolParam, value))
                    return;
                _VolParam = value;
                NotifyOfPropertyChange(() => VolParam);
            }
        }
        /// <summary>
        /// Starts empty until the first message arrives; the decoders either return early on Count
        /// == 0 or throw on the fixed indices, and ReadZYParam shows that exception.
        /// </summary>
        private BindableCollection<BMSDataItem> _BMSDataItems = new BindableCollection<BMSDataItem>();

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

        private IEventAggregator eventAggregator;

        public ZhongYingViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
            // Subscribing registers Handle, so each published item collection replaces
            // BMSDataItems.
            this.eventAggregator.Subscribe(this);
            // One visibility entry per chip page, indices 0 to 3 matching the CurChip values; page
            // 0 starts visible to match the default CurChip of 0.
            ShowPage.Add(Visibility.Visible);
            ShowPage.Add(Visibility.Collapsed);
            ShowPage.Add(Visibility.Collapsed);
            ShowPage.Add(Visibility.Collapsed);
            // Fills the option lists for RSNS 0, the field's default, so the selectors have
            // entries before any read.
            SetDatas(0);
        }

        /// <summary>
        /// Guard for the SetZYParam action under Stylet's Can-prefix convention: a successful read
        /// or file load enables it, and each chip's write routine clears it.
        /// </summary>
        private bool _CanSetZYParam = false;
        public bool CanSetZYParam
        {
            get { return _CanSetZYParam; }
            set
            {
                if (_CanSetZYParam == value)
                    return;
                _CanSetZYParam = value;
                NotifyOfPropertyChange(() => CanSetZYParam);
            }
        }

        /// <summary>
        /// 解析中颖参数
        /// </summary>
        public void ReadZYParam()
        {
            // An unknown chip index falls through to Ti952. An exception while decoding is shown,
            // and a failed read leaves the previous values and CanSetZYParam unchanged.
            try { 
                // Values 0, 1 and 2 pick the Ti, SCD/SCS and KA decoders; each decoder reads items
                // 32 and 39 of the current collection.
                if (CurChip == 0)
                    解析Ti参数();
                else if (CurChip == 1)
                    解析中颖参数();
                else if (CurChip == 2)
                    解析KA参数();
                else
                    解析Ti952参数();
                }
                catch (Exception ex)
                {
                    ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error);
                }
        }

        /// <summary>
        /// 配置中颖参数
        /// </summary>
        public void SetZYParam()
        {
            // Writes go over the device link and block on SendAndRead, so they run off the UI
            // thread. An exception from the chip routine is shown and ShowLoading is reset.
            Task.Run(() =>
            {
                // Set on the worker thread before the chip routine runs and cleared after it
                // returns or throws.
                ShowLoading = true;
                try
                {
                    // For CurChip 2 and above the routine queues its own task and returns at once,
                    // so this outer task finishes before those writes do.
                    if (CurChip == 0)
                        配置Ti参数();
                    else if (CurChip == 1)
                        配置中颖参数();
                    else if (CurChip == 2)
                        配置KA参数();
                    else
                        配置Ti952参数();
                }
                catch (Exception ex)
                {
                    Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
                }
                ShowLoading = false;
            });
        }

        public void LoadZYParam()
        {
            加载中颖参数();
        }

        public void SaveZYParam()
        {
            保存中颖参数();
        }

        private void 解析中颖参数()
        {
            // Without this guard the fixed indices below would throw on the empty collection held
            // before the first message; CanSetZYParam then stays unchanged.
            if (BMSDataItems.Count == 0) return;
            // Item 32 is decoded by SCD and item 39 by SCS; 配置中颖参数 writes them back to the same
            // indices.
            int value = (int)BMSDataItems[32].Value;
            SCD.解析(value);
            value = (int)BMSDataItems[39].Value;
            SCS.解析(value);
            CanSetZYParam = true;
        }

        /// <summary>
        /// 配置中颖参数
        /// </summary>
        private void 配置中颖参数()
        {
            // A zero from SCD.GetValue is never written, nor is a value equal to the item's
            // current Value; only changed non-zero values go out.
            int val = SCD.GetValue();
            if (val != (int)BMSDataItems[32].Value && val!=0)
            {
                // Value2 holds the pending value as a short, and the write call receives the item
                // carrying it; an int above 32767 wraps when cast.
                BMSDataItems[32].Value2 = (short)val;
                MainViewModel.SetBMSData(BMSDataItems[32]);
            }
            val = SCS.GetValue();
            // Unlike SCD, an SCS value of zero is written whenever it differs from the current
            // value.
            if (val != (int)BMSDataItems[39].Value)
            {
                BMSDataItems[39].Value2 = (short)val;
                MainViewModel.SetBMSData(BMSDataItems[39]);
            }
            CanSetZYParam = false;
        }

        private void 加载中颖参数()
        {
            // The dialog runs on the calling thread; only the file read and parse move to a
            // worker.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "加载中颖参数";
            ofd.Filter = "参数文件|*.json";
            if (ofd.ShowDialog() == true)
            {
                ShowLoading = true;
                // The file is read and parsed on a worker thread. Missing keys or a malformed file
                // throw inside the task; the error is shown and ShowLoading is cleared.
                Task.Run(() =>
                {
                    try
                    {
                        StreamReader sr = new StreamReader(ofd.FileName);
                        string json = sr.ReadToEnd();
                        sr.Close();
                        JObject jobject = (JObject)JsonConvert.DeserializeObject(json);
                        // The four integer keys are parsed with Convert.ToInt32 on their string
                        // form and decoded in place; a missing key makes GetValue return null and
                        // ToString then throws, which the catch below shows.
                        SCC.解析(Convert.ToInt32(jobject.GetValue("SCC").ToString()));
                        SCO.解析(Convert.ToInt32(jobject.GetValue("SCO").ToString()));
                        SCD.解析(Convert.ToInt32(jobject.GetValue("SCD").ToString()));
                        SCS.解析(Convert.ToInt32(jobject.GetValue("SCS").ToString()));
                        // SCV and SCT are nested objects: their JSON text is reparsed into a
                        // JObject and passed to the type's constructor, matching how 保存中颖参数 writes
                        // them with JObject.FromObject.
                        JObject jobject1 = (JObject)JsonConvert.DeserializeObject(jobject.GetValue("SCV").ToString());
                        SCV = new SystemConfigV(jobject1);
                        JObject jobject2 = (JObject)JsonConvert.DeserializeObject(jobject.GetValue("SCT").ToString());
                        SCT = new SystemConfigT(jobject2);
                        // Reached only when every key decoded; an exception on any key skips it,
                        // although keys before the failing one are already applied.
                        CanSetZYParam = true;
                    }
                    catch (Exception ex)
                    {
                        Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
                    }
                    ShowLoading = false;
                });
            }
        }

        private void 保存中颖参数()
        {
            // The JSON object is built on the calling thread from the current config values before
            // the dialog opens; the worker only writes the finished text.
            JObject jo = new JObject();
            jo["SCC"] = SCC.GetValue();
            jo["SCO"] = SCO.GetValue();
            jo["SCD"] = SCD.GetValue();
            jo["SCS"] = SCS.GetValue();
            // SCV and SCT are stored as nested objects, the form 加载中颖参数 reparses into their
            // constructors.
            jo.Add("SCV", JObject.FromObject(SCV));
            jo.Add("SCT", JObject.FromObject(SCT));
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Title = "保存中颖参数";
            sfd.Filter = "参数文件|*.json";
            if (sfd.ShowDialog() == true)
            {
                ShowLoading = true;
                Task.Run(() =>
                {
                    try
                    {
                        // The false argument overwrites an existing file instead of appending to
                        // it.
                        using (StreamWriter sr = new StreamWriter(sfd.FileName, false))
                        {
                            sr.Write(jo.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
                    }
                    ShowLoading = false;
                });
            }
        }

        /// <summary>
        /// 接收Model更新消息
        /// </summary>
        /// <param name="msg"></param>
        public void Handle(BindableCollection<BMSDataItem> msg)
        {
            // Assigns the published reference itself, so later changes the publisher makes to that
            // same collection are visible here too.
            BMSDataItems = msg;
        }

        private void WriteBmsData(BMSDataItem bMSDataItem, int value)
        {
            // Value2 is set on the calling thread, then the write is queued and its bool result
            // discarded.
            bMSDataItem.Value2 = (short)value;
            Task.Run(() => { return SetBMSData(bMSDataItem); });
        }

        public bool SetBMSData(BMSDataItem item)
        {
            // Any missing precondition returns false without sending: no connection, a BMSID of 0,
            // or no items received yet.
            if (MainViewModel.Comm == null || MainViewModel.BMSID == 0 || BMSDataItems.Count == 0)
                return false;
            // An item with no pending Value2 has nothing to write.
            if (!item.Value2.HasValue)
                return false;
            int addr = item.Addr;
            // Items with a positive AddrOffset are addressed CellCount + AddrOffset past Addr:
            // Addr 10, CellCount 16 and AddrOffset 2 give 28.
            if (item.AddrOffset > 0)
            {
                addr = addr + MainViewModel.CellCount + item.AddrOffset;
            }
            // lmAddr carries the BMSID and data carries Value2 widened to int, sent with the WRITE
            // code.
            BaseData pack = new BaseData()
            {
                lmAddr = (uint)MainViewModel.BMSID,
                Code = CommCode.WRITE,
                rAddr = addr,
                data = (int)item.Value2.Value,
                Type = DataType.Int
            };
            // Sends and waits for the reply using AppConfig.WaitTime; only IsErr on the result
            // decides the return value.
            var error = MainViewModel.Comm.SendAndRead(pack, AppConfig.WaitTime);
            if (error.IsErr)
                return false;
            return true;
        }

        /// <summary>
        /// Raised and cleared from worker threads by the set, load and save paths around their
        /// background work.
        /// </summary>
        private bool _ShowLoading = false;
        public bool ShowLoading
        {
            get { return _ShowLoading; }
            set
            {
                if (_ShowLoading == value)
                    return;
                _ShowLoading = value;
                NotifyOfPropertyChange(() => ShowLoading);
            }
        }

        /// <summary>
        /// Chip index chosen in the view; OnChipChanged swaps the visible page to match, and
        /// ReadZYParam and SetZYParam dispatch on it.
        /// </summary>
        private int _CurChip = 0;
        public int CurChip
        {
            get { return _CurChip; }
            set
            {
                if (_CurChip == value)
                    return;
                _CurChip = value;
                NotifyOfPropertyChange(() => CurChip);
            }
        }

        private BindableCollection<Visibility> _ShowPage = new BindableCollection<Visibility>();
        public BindableCollection<Visibility> ShowPage
        {
            get { return _ShowPage; }
            set
            {
                if (Equals(_ShowPage, value))
                    return;
                _ShowPage = value;
                NotifyOfPropertyChange(() => ShowPage);
            }
        }

        public void OnChipChanged()
        {
            SetCurPage(CurChip);
        }

        private void SetCurPage(int page)
        {
            // The chosen page is made visible first, then every other entry collapsed; an index of
            // four or more throws because ShowPage holds four entries.
            ShowPage[page] = Visibility.Visible;
            for (int i = 0; i < ShowPage.Count; i++)
            {
                if (i == page) continue;
                ShowPage[i] = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Leading-bit flag decoded from item 39 by ReadTi952Param1; SetTi952 does not pack it
        /// back.
        /// </summary>
        private int _Ti952_RSNS = 0;
        public int Ti952_RSNS
        {
            get { return _Ti952_RSNS; }
            set
            {
                if (_Ti952_RSNS == value)
                    return;
                _Ti952_RSNS = value;
                NotifyOfPropertyChange(() => Ti952_RSNS);
            }
        }

        /// <summary>
        /// Range flag for the Ti layout, taken from bit 7 of item 39 and packed back into it by
        /// 配置Ti参数.
        /// </summary>
        private int _RSNS = 0;
        public int RSNS
        {
            get { return _RSNS; }
            set
            {
                if (_RSNS == value)
                    return;
                _RSNS = value;
                // Called before the notification, so CircuitVs and OCVs are rebuilt for the new
                // range by the time listeners see RSNS change.
                OnRSNSChanged();
                NotifyOfPropertyChange(() => RSNS);
            }
        }

        /// <summary>
        /// Sixteen fixed labels, identical for both RSNS values.
        /// </summary>
        private BindableCollection<string> _SCD_LIST_Vs = new BindableCollection<string>();
        public BindableCollection<string> SCD_LIST_Vs
        {
            get { return _SCD_LIST_Vs; }
            set
            {
                if (Equals(_SCD_LIST_Vs, value))
                    return;
                _SCD_LIST_Vs = value;
                NotifyOfPropertyChange(() => SCD_LIST_Vs);
            }
        }

        /// <summary>
        /// Eight labels, so indices 0 to 7 fit the three-bit CurCircuitVIndex field.
        /// </summary>
        private BindableCollection<string> _CircuitVs = new BindableCollection<string>();
        public BindableCollection<string> CircuitVs
        {
            get { return _CircuitVs; }
            set
            {
                if (Equals(_CircuitVs, value))
                    return;
                _CircuitVs = value;
                NotifyOfPropertyChange(() => CircuitVs);
            }
        }
        /// <summary>
        /// Sixteen labels, matching the four-bit CurOCVIndex field.
        /// </summary>
        private BindableCollection<string> _OCVs = new BindableCollection<string>();
        public BindableCollection<string> OCVs
        {
            get { return _OCVs; }
            set
            {
                if (Equals(_OCVs, value))
                    return;
                _OCVs = value;
                NotifyOfPropertyChange(() => OCVs);
            }
        }



        /// <summary>
        /// Ti952 indices: each holds one byte of item 39 or 32 as decoded by ReadTi952Param1, so
        /// each can range from 0 to 255.
        /// </summary>
        private int _SCD_Circuit_VIndex = 0;
        public int SCD_Circuit_VIndex
        {
            get { return _SCD_Circuit_VIndex; }
            set
            {
                if (_SCD_Circuit_VIndex == value)
                    return;
                _SCD_Circuit_VIndex = value;
                NotifyOfPropertyChange(() => SCD_Circuit_VIndex);
            }
        }

        private int _OCD_VIndex = 0;
        public int OCD_VIndex
        {
            get { return _OCD_VIndex; }
            set
            {
                if (_OCD_VIndex == value)
                    return;
                _OCD_VIndex = value;
                NotifyOfPropertyChange(() => OCD_VIndex);
            }
        }
        private int _SCD_Circuit_Delay_VIndex = 0;
        public int SCD_Circuit_Delay_VIndex
        {
            get { return _SCD_Circuit_Delay_VIndex; }
            set
            {
                if (_SCD_Circuit_Delay_VIndex == value)
                    return;
                _SCD_Circuit_Delay_VIndex = value;
                NotifyOfPropertyChange(() => SCD_Circuit_Delay_VIndex);
            }
        }
        private int _OCD_Delay_VIndex = 0;
        public int OCD_Delay_VIndex
        {
            get { return _OCD_Delay_VIndex; }
            set
            {
                if (_OCD_Delay_VIndex == value)
                    return;
                _OCD_Delay_VIndex = value;
                NotifyOfPropertyChange(() => OCD_Delay_VIndex);
            }
        }


        /// <summary>
        /// Ti-layout indices, each a bit field of item 39 or item 32: decoded ranges are 0-7 for
        /// CurCircuitVIndex, 0-3 for CurCircuitDelayIndex, 0-15 for CurOCVIndex and 0-7 for
        /// CurOCDelayIndex.
        /// </summary>
        private int _CurCircuitVIndex = 0;
        public int CurCircuitVIndex
        {
            get { return _CurCircuitVIndex; }
            set
            {
                if (_CurCircuitVIndex == value)
                    return;
                _CurCircuitVIndex = value;
                NotifyOfPropertyChange(() => CurCircuitVIndex);
            }
        }

        private int _CurCircuitDelayIndex = 0;
        public int CurCircuitDelayIndex
        {
            get { return _CurCircuitDelayIndex; }
            set
            {
                if (_CurCircuitDelayIndex == value)
                    return;
                _CurCircuitDelayIndex = value;
                NotifyOfPropertyChange(() => CurCircuitDelayIndex);
            }
        }
        private int _CurOCVIndex = 0;
        public int CurOCVIndex
        {
            get { return _CurOCVIndex; }
            set
            {
                if (_CurOCVIndex == value)
                    return;
                _CurOCVIndex = value;
                NotifyOfPropertyChange(() => CurOCVIndex);
            }
        }
        private int _CurOCDelayIndex = 0;
        public int CurOCDelayIndex
        {
            get { return _CurOCDelayIndex; }
            set
            {
                if (_CurOCDelayIndex == value)
                    return;
                _CurOCDelayIndex = value;
                NotifyOfPropertyChange(() => CurOCDelayIndex);
            }
        }


        public void OnRSNSChanged()
        {
            SetDatas(RSNS);
        }

        private void SetDatas(int rsns)
        {
            // Cleared first so repeated calls replace the lists rather than append; the RSNS 0 set
            // spans 22-100 mV and 8-50 mV, the other set 44-200 mV and 17-100 mV.
            CircuitVs.Clear();
            OCVs.Clear();
            if (rsns == 0)
            {
                CircuitVs.Add("22 mV");
                CircuitVs.Add("33 mV");
                CircuitVs.Add("44 mV");
                CircuitVs.Add("55 mV");
                CircuitVs.Add("67 mV");
                CircuitVs.Add("78 mV");
                CircuitVs.Add("89 mV");
                CircuitVs.Add("100 mV");

                OCVs.Add("8 mV");
                OCVs.Add("11 mV");
                OCVs.Add("14 mV");
                OCVs.Add("17 mV");
                OCVs.Add("19 mV");
                OCVs.Add("22 mV");
                OCVs.Add("25 mV");
                OCVs.Add("28 mV");
                OCVs.Add("31 mV");
                OCVs.Add("33 mV");
                OCVs.Add("36 mV");
                OCVs.Add("39 mV");
                OCVs.Add("42 mV");
                OCVs.Add("44 mV");
                OCVs.Add("47 mV");
                OCVs.Add("50 mV");
            }
            else
            {
                CircuitVs.Add("44 mV");
                CircuitVs.Add("67 mV");
                CircuitVs.Add("89 mV");
                CircuitVs.Add("111 mV");
                CircuitVs.Add("133 mV");
                CircuitVs.Add("155 mV");
                CircuitVs.Add("178 mV");
                CircuitVs.Add("200 mV");

                OCVs.Add("17 mV");
                OCVs.Add("22 mV");
                OCVs.Add("28 mV");
                OCVs.Add("33 mV");
                OCVs.Add("39 mV");
                OCVs.Add("44 mV");
                OCVs.Add("50 mV");
                OCVs.Add("56 mV");
                OCVs.Add("61 mV");
                OCVs.Add("67 mV");
                OCVs.Add("72 mV");
                OCVs.Add("78 mV");
                OCVs.Add("83 mV");
                OCVs.Add("89 mV");
                OCVs.Add("94 mV");
                OCVs.Add("100 mV");
            }
            // Rebuilt on every call although its contents do not depend on rsns.
            SCD_LIST_Vs.Clear();
            SCD_LIST_Vs.Add("10 mV");
            SCD_LIST_Vs.Add("20 mV");
            SCD_LIST_Vs.Add("40 mV");
            SCD_LIST_Vs.Add("60 mV");
            SCD_LIST_Vs.Add("80 mV");
            SCD_LIST_Vs.Add("100 mV");
            SCD_LIST_Vs.Add("125 mV");
            SCD_LIST_Vs.Add("150 mV");
            SCD_LIST_Vs.Add("175 mV");
            SCD_LIST_Vs.Add("200 mV");
            SCD_LIST_Vs.Add("250 mV");
            SCD_LIST_Vs.Add("300 mV");
            SCD_LIST_Vs.Add("350 mV");
            SCD_LIST_Vs.Add("400 mV");
            SCD_LIST_Vs.Add("450 mV");
            SCD_LIST_Vs.Add("500 mV");
        }

        /// <summary>
        /// 解析芯片参数
        /// </summary>
        private void 解析Ti参数()
        {
            //短路=39
            string shortCircuitBits = Convert.ToString((int)BMSDataItems[39].Value, 2).PadLeft(8, '0');
            // The string is the value in binary padded to eight digits, so index 0 is bit 7 and
            // index 7 is bit 0; for 157 (10011101) RSNS is 1, the delay from indices 3-4 is 3 and
            // the threshold from indices 5-7 is 5. A value above 255 gives a longer string and
            // every field shifts.
            string bitTemp = shortCircuitBits.Substring(0, 1);
            // RSNS is set before the indices so the option lists already match the new range when
            // the indices are assigned.
            RSNS = Convert.ToInt32(bitTemp, 2);
            bitTemp = shortCircuitBits.Substring(3, 2);
            CurCircuitDelayIndex = Convert.ToInt32(bitTemp, 2);
            bitTemp = shortCircuitBits.Substring(5, 3);
            CurCircuitVIndex = Convert.ToInt32(bitTemp, 2);

            //过流=32
            string overCurrentBits = Convert.ToString((int)BMSDataItems[32].Value, 2).PadLeft(8, '0');
            // Item 32 uses indices 1-3 for the delay and 4-7 for the threshold: 90 (01011010)
            // gives delay 5 and threshold 10. Index 0, bit 7, is not read.
            bitTemp = overCurrentBits.Substring(1, 3);
            CurOCDelayIndex = Convert.ToInt32(bitTemp, 2);
            bitTemp = overCurrentBits.Substring(4, 4);
            CurOCVIndex = Convert.ToInt32(bitTemp, 2);

            CanSetZYParam = true;
        }

        private void 配置Ti参数()
        {
            // Inverse of the decode: bit 7 RSNS, bits 4-3 delay, bits 2-0 threshold, so RSNS 1,
            // delay 3 and threshold 5 rebuild 157; bits 6-5 come out zero.
            int value = RSNS << 7 | CurCircuitDelayIndex << 3 | CurCircuitVIndex;
            // Only a changed value is written, so reading and then setting without edits sends
            // nothing for that item.
            if (value != (int)BMSDataItems[39].Value)
            {
                BMSDataItems[39].Value2 = (short)value;
                MainViewModel.SetBMSData(BMSDataItems[39]);
            }
            // Delay goes to bits 6-4 and threshold to bits 3-0, so 5 and 10 rebuild 90; bit 7 is
            // written as zero.
            value = CurOCDelayIndex << 4 | CurOCVIndex;
            if (value != (int)BMSDataItems[32].Value)
            {
                BMSDataItems[32].Value2 = (short)value;
                MainViewModel.SetBMSData(BMSDataItems[32]);
            }
            CanSetZYParam = false;
        }

        #region KaIC

        /// <summary>
        /// 解析KA参数
        /// </summary>
        private void 解析KA参数()
        {
            Console.WriteLine("解析KA参数.....");
            ReadKAParam();
            // Set even when ReadKAParam returned early on an empty collection.
            CanSetZYParam = true;
        }

        /// <summary>
        /// 配置KA参数
        /// </summary>
        private void 配置KA参数()
        {
            Console.WriteLine("配置KA参数.....");
            // SetKAParam only queues the write, so CanSetZYParam is cleared before the device
            // answers.
            SetKAParam();
            CanSetZYParam = false;
        }

        /// <summary>
        /// 读取KA参数
        /// </summary>
        private void ReadKAParam()
        {
            if (BMSDataItems.Count == 0) return;
            // Item 32 holds three five-bit delays: OCC in bits 0-4, OCD in bits 5-9 and SCD in
            // bits 10-14. For 5187, OCC is 3, OCD is 2 and SCD is 5; bit 15 is not read.
            ushort delays = (ushort)BMSDataItems[32].Value;
            VolParam.OCD_Delay = (ushort)((delays >> 5) & 0x1F);
            VolParam.OCC_Delay = (ushort)(delays & 0x1F);
            VolParam.SCD_Delay = (ushort)((delays >> 10) & 0x1F);
            Console.WriteLine("读取===TI_Delay》》》{0}", delays.ToString() + "\n" + VolParam.OCD_Delay.ToString() + "\n" + VolParam.OCC_Delay.ToString() + "\n" + VolParam.SCD_Delay.ToString());
            // Item 39 uses the same three five-bit slots for the thresholds.
            ushort thresholds = (ushort)BMSDataItems[39].Value;
            VolParam.OCD = (byte)((thresholds >> 5) & 0x1F);
            VolParam.OCC = (byte)(thresholds & 0x1F);
            VolParam.SCD = (byte)((thresholds >> 10) & 0x1F);
            Console.WriteLine("读取===TI_Vol》》》{0}", thresholds.ToString() + "\n" + VolParam.OCD.ToString() + "\n" + VolParam.OCC.ToString() + "\n" + VolParam.SCD.ToString());
        }

        /// <summary>
        /// 设置KA参数
        /// </summary>
        private void SetKAParam()
        {
            Task.Run(() =>
            {
                ShowLoading = true;
                try
                {
                    SetVolParam();
                }
                catch (Exception ex)
                {
                    Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
                }
                ShowLoading = false;
            });
        }

        /// <summary>
        /// 设置电压参数
        /// </summary>
        private void SetVolParam()
        {
            // Inverse of ReadKAParam: OCD_Delay 2, OCC_Delay 3 and SCD_Delay 5 pack back to 5187.
            int delays = (VolParam.OCD_Delay << 5) | VolParam.OCC_Delay | (VolParam.SCD_Delay << 10);
            int thresholds = (VolParam.OCD << 5) | VolParam.OCC | (VolParam.SCD << 10);

            //保护延时
            BMSDataItems[32].Value2 = (short)delays;
            // Value2 is assigned unconditionally, but the write is sent only when the item's
            // IsEquals reports false.
            if (BMSDataItems[32].IsEquals == false)
                MainViewModel.SetBMSData(BMSDataItems[32]);
            //保护电压
            BMSDataItems[39].Value2 = (short)thresholds;
            if (BMSDataItems[39].IsEquals == false)
                MainViewModel.SetBMSData(BMSDataItems[39]);
            Console.WriteLine("设置Ti952===》》》{0}", delays.ToString() + "\n" + thresholds.ToString());
        }
        private void SetCurParam()
        {
        }




        #endregion




        #region Ti952
        /// <summary>
        /// 解析Ti952参数
        /// </summary>
        private void 解析Ti952参数()
        {
            Console.WriteLine("解析Ti952参数.....");
            ReadTi952Param1();
            CanSetZYParam = true;
        }

        /// <summary>
        /// 配置Ti952参数
        /// </summary>
        private void 配置Ti952参数()
        {
            Console.WriteLine("配置Ti952参数.....");
            SetTi952Param();
            CanSetZYParam = false;
        }

        /// <summary>
        /// 读取Ti952参数
        /// </summary>
        private void ReadTi952Param()
        {
            if (BMSDataItems.Count == 0) return;
            ushort value = (ushort)BMSDataItems[32].Value;
            // Reads four-bit delays from bits 5-8 and 10-13 of item 32.
            VolParam.OCD_TI_Delay = (ushort)((value >> 5) & 0x0F);
            VolParam.SCD_TI_Delay = (ushort)((value >> 10) & 0x0F);
            Console.WriteLine("读取===TI_Delay》》》{0}", value.ToString() + "\n" + VolParam.OCD_TI_Delay.ToString() + "\n" + VolParam.SCD_TI_Delay.ToString());


            ushort value1 = (ushort)BMSDataItems[39].Value;
            // The thresholds are shifted right without a mask, so OCD_TI also carries every bit
            // from 10 up.
            VolParam.OCD_TI = (byte)((value1 >> 5));
            VolParam.SCD_TI = (byte)((value1 >> 10));
            Console.WriteLine("读取===TI_Vol》》》{0}", value1.ToString() + "\n" + VolParam.OCD_TI.ToString() + "\n" + VolParam.SCD_TI.ToString());
        }
        /// <summary>
        /// 读取Ti952参数1
        /// </summary>
        private void ReadTi952Param1()
        {
            int value = (int)BMSDataItems[39].Value;
            string scdBits = Convert.ToString(value, 2).PadLeft(8, '0');
            string scdHex = value.ToString("X");

            string rsnsBit = scdBits.Substring(0, 1);
            Ti952_RSNS = Convert.ToInt32(rsnsBit, 2);
            //就是1个值划分为2个8位部分；值赋予；
            int scdDelay = (value >> 8) & 0xFF;
            // The high byte is the delay and the low byte the threshold: 773 (0x0305) gives delay
            // 3 and threshold 5.
            int scdThr = value & 0xFF;
            // Each byte goes both to a view index and to VolParam, which SetTi952 packs from.
            SCD_Circuit_Delay_VIndex = scdDelay;
            VolParam.SCD_TI_Delay = (ushort)scdDelay;
            SCD_Circuit_VIndex = scdThr;
            VolParam.SCD_TI = (ushort)scdThr;



            string msg1 = "值=" + value.ToString() + "；16进制=" + scdHex + "\n高=" + SCD_Circuit_Delay_VIndex.ToString()
                + "；低=" + SCD_Circuit_VIndex.ToString();
            #region 过流电压位置32
            value = (int)BMSDataItems[32].Value;
            string ocdBits = Convert.ToString(value, 2).PadLeft(8, '0');
            string ocdHex = value.ToString("X");

            // Item 32 is split the same way into the OCD delay and threshold.
            int ocdDelay = (value >> 8) & 0xFF;
            int ocdThr = value & 0xFF;
            OCD_Delay_VIndex = ocdDelay;
            VolParam.OCD_TI_Delay = (ushort)ocdDelay;
            OCD_VIndex = ocdThr;
            VolParam.OCD_TI = (ushort)ocdThr;
            string msg2 = "值=" + value.ToString() + "；16进制=" + ocdHex + "\n高=" + OCD_Delay_VIndex.ToString()
                + "；低=" + OCD_VIndex.ToString();
            #endregion

            // Shows the raw, hexadecimal and split values of both items after each Ti952 read.
            txtBlockValues = "\n\n短路保护（位置39）:\n" + msg1 + "\n\n放电过流保护（位置32）:\n" + msg2;
        }

        /// <summary>
        /// 设置Ti952参数
        /// </summary>
        private void SetTi952Param()
        {
            Task.Run(() =>
            {
                ShowLoading = true;
                try
                {
                    SetTi952();
                }
                catch (Exception ex)
                {
                    Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
                }
                ShowLoading = false;
            });
        }

        /// <summary>
        /// 设置电压参数
        /// </summary>
        private void SetTi952VolParam()
        {
            #region 短路
            // Copies the short-circuit index into VolParam and logs combinations of the values;
            // nothing is sent to the device, though CanSetZYParam is cleared.
            VolParam.SCD_TI = (ushort)SCD_Circuit_VIndex;
            #endregion
            int ocdValue = VolParam.OCD_TI_Delay | VolParam.OCD_TI;
            int scdValue = VolParam.SCD_TI_Delay | VolParam.SCD_TI;
            Console.WriteLine("设置==1111》》》{0}", ocdValue.ToString() + "\n" + VolParam.OCD_TI_Delay.ToString() + "\n" + VolParam.OCD_TI.ToString());
            Console.WriteLine("设置==2222》》》{0}", scdValue.ToString() + "\n" + VolParam.SCD_TI_Delay.ToString() + "\n" + VolParam.SCD_TI.ToString());
            // Each delay index goes to the high byte and the threshold, masked, to the low byte,
            // the layout ReadTi952Param1 decodes.
            int scdIndexValue = SCD_Circuit_Delay_VIndex << 8 | SCD_Circuit_VIndex & 0xFF;
            Console.WriteLine("设置Ti952===延时》》》{0}", scdIndexValue);
            int ocdIndexValue = OCD_Delay_VIndex << 8 | OCD_VIndex & 0xFF;
            Console.WriteLine("设置Ti952===电压》》》{0}", ocdIndexValue);
            CanSetZYParam = false;
        }
        private void SetTi952()
        {
            // Only the short-circuit threshold is taken from the view's index; both delays and the
            // OCD threshold come from VolParam as the last read left them.
            VolParam.SCD_TI = (ushort)SCD_Circuit_VIndex;
            // Rebuilds the byte split: delay 3 and threshold 5 give 773.
            int scdValue = VolParam.SCD_TI_Delay << 8 | VolParam.SCD_TI;
            int ocdValue = VolParam.OCD_TI_Delay << 8 | VolParam.OCD_TI;
            
            // Compared with the item's current Value, so an unchanged item sends nothing.
            if (scdValue != (int)BMSDataItems[39].Value)
            {
                BMSDataItems[39].Value2 = (short)scdValue;
                MainViewModel.SetBMSData(BMSDataItems[39]);
            }
            if (ocdValue != (int)BMSDataItems[32].Value)
            {
                BMSDataItems[32].Value2 = (short)ocdValue;
                MainViewModel.SetBMSData(BMSDataItems[32]);
            }
            
            

            Console.WriteLine("设置Ti952===SCD》》》{0}", scdValue.ToString() + " == "+ VolParam.SCD_TI.ToString()+ " | "+ VolParam.SCD_TI_Delay.ToString());
            Console.WriteLine("设置Ti952===OCD》》》{0}", ocdValue.ToString() + " == " + VolParam.OCD_TI.ToString() + " | " + VolParam.OCD_TI_Delay.ToString());
        }
        #endregion
    }
}
