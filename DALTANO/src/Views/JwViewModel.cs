/*
 * Edits protection parameters that are held as packed 16-bit words in a shared BMSDataItem
 * collection, which arrives through the event aggregator. ReadParam splits the words at indices
 * 65, 40, 67, 66, 39, 35, 38 and 32 into the fields of VolParam and CurrParam. SetParam packs the
 * same fields back into those words and sends each changed word through MainViewModel.SetBMSData.
 * LoadParam and SaveParam move the same eighteen fields to and from a JSON file under matching key
 * names. ReadParam and SetParam work on whichever collection Handle last stored.
 */
using System;
using System.Threading.Tasks;
using DALTANO.Bean;
using Stylet;
using MessageBox = System.Windows.MessageBox;

namespace DALTANO.Views
{
    /// <summary>
    /// Receives the full parameter collection as a Stylet event message and keeps it for the read
    /// and write operations.
    /// </summary>
    public class JwViewModel: Screen, IHandle<BindableCollection<BMSDataItem>>
    {
        /// <summary>
        /// Busy flag. The dialog and file methods set it before their work starts, and each clears
        /// it on every exit path.
        /// </summary>
        private bool _showLoading;

        public bool ShowLoading
        {
            get => _showLoading;
            set
            {
                if (_showLoading == value) return;
                _showLoading = value;
                NotifyOfPropertyChange();
            }
        }
        /// <summary>
        /// ReadParam and LoadParam write into the fields of this existing instance rather than
        /// replacing it, so this setter does not run for them.
        /// </summary>
        private JwVolParam _volParam = new JwVolParam();

        public JwVolParam VolParam
        {
            get => _volParam;
            set
            {
                if (Equals(_volParam, value)) return;
                _volParam = value;
                NotifyOfPropertyChange();
            }
        }
        /// <summary>
        /// Like VolParam, this is filled field by field, so the instance created here stays in use
        /// until something assigns a new one.
        /// </summary>
        private JwCurrParam _currParam = new JwCurrParam();

        public JwCurrParam CurrParam
        {
            get => _currParam;
            set
            {
                if (Equals(_currParam, value)) return;
                _currParam = value;
                NotifyOfPropertyChange();
            }
        }

        /// <summary>
        /// Starts empty, so ReadParam returns early until Handle has delivered a collection.
        /// </summary>
        private BindableCollection<BMSDataItem> bMSDataItems = new BindableCollection<BMSDataItem>();

        public JwViewModel(IEventAggregator eventAggregator)
        {
            // Subscribing registers Handle, so published BindableCollection<BMSDataItem> messages
            // replace BMSDataItems.
            eventAggregator.Subscribe(this);
        }
        public void ReadParam()
        {
            // With no data received yet there is nothing to unpack, and CanSetParam stays false.
            if(BMSDataItems.Count==0)
                return;
            // The high byte goes to DOT and the low byte to DUT, for example 0x1234 gives DOT 0x12
            // and DUT 0x34.
            var dotDut = (ushort)BMSDataItems[65].Value;
            VolParam.DOT = (byte)(dotDut>>8);
            VolParam.DUT = (byte)(dotDut & 0x00FF);
            var delayVolThr = (ushort)BMSDataItems[40].Value;
            // This word holds four 4-bit delays, highest nibble first, so 0x1234 gives OV_Delay 1,
            // UV_Delay 2, OT_Delay 3 and UT_Delay 4, each in the range 0 to 15.
            VolParam.OV_Delay = (ushort)((delayVolThr >> 12) & 0x000F);//0b1111000000000000
            VolParam.UV_Delay = (ushort)((delayVolThr >> 8) & 0x000F);//0b0000111100000000
            VolParam.OT_Delay = (ushort)((delayVolThr >> 4) & 0x000F);//0b0000000011110000
            VolParam.UT_Delay = (ushort)((delayVolThr & 0x000F));//0b0000000000001111
            var volThr = (ushort)BMSDataItems[67].Value;
            VolParam.OV = (byte)(volThr >> 8);
            VolParam.UV = (byte)(volThr & 0x00FF);
            var tempThr = (ushort)BMSDataItems[66].Value;
            VolParam.COT = (byte)(tempThr >> 8);
            VolParam.CUT = (byte)(tempThr & 0x00FF);
            
            // The current words use the same split, with the first-named field in the high byte
            // and the second in the low byte.
            var scdAndDelay = (ushort)BMSDataItems[39].Value;
            CurrParam.JW_SCD_DEFAULT = (byte)(scdAndDelay >> 8);
            CurrParam.JW_SCD_DELAY_DEFAULT = (byte)(scdAndDelay & 0x00FF);
            var cocAndDelay = (ushort)BMSDataItems[35].Value;
            CurrParam.JW_COC_DEFAULT = (byte)(cocAndDelay >> 8);
            CurrParam.JW_COC_DELAY_DEFAULT = (byte)(cocAndDelay & 0x00FF);
            var docDelays = (ushort)BMSDataItems[38].Value;
            CurrParam.JW_DOC2_DELAY_DEFAULT = (byte)(docDelays >> 8);
            CurrParam.JW_DOC1_DELAY_DEFAULT = (byte)(docDelays & 0x00FF);
            var docThr = (ushort)BMSDataItems[32].Value;
            CurrParam.JW_DOC2_DEFAULT = (byte)(docThr >> 8);
            CurrParam.JW_DOC1_DEFAULT = (byte)(docThr & 0x00FF);
            // SetParam is enabled only once the fields hold values unpacked from real data.
            CanSetParam = true;
        }

        private bool _canSetParam;

        /// <summary>
        /// By Stylet's Can-prefix convention, this guards the SetParam action, so the bound control
        /// is disabled until ReadParam sets it.
        /// </summary>
        public bool CanSetParam
        {
            get => _canSetParam;
            set
            {
                if (_canSetParam == value) return;
                _canSetParam = value;
                NotifyOfPropertyChange();
            }
        }

        public void SetParam()
        {
            // Runs on a thread-pool thread so the device writes do not block the UI. Voltage words
            // are sent before current words.
            Task.Run(() =>
            {
                ShowLoading = true;
                SetVolParam();
                SetCurParam();
                ShowLoading = false;
            });
        }
        private void SetVolParam()
        {
            // Reverses ReadParam's split, so DOT 0x12 and DUT 0x34 pack back to 0x1234.
            var dotDut = (VolParam.DOT) << 8 | (VolParam.DUT);
            // Each delay must stay within 0 to 15 to occupy only its own nibble of the word.
            var delayVolThr = (VolParam.OV_Delay) << 12 | (VolParam.UV_Delay) << 8 | (VolParam.OT_Delay) << 4 | (VolParam.UT_Delay);
            // 过压阈值用MSB，欠压阈值用LSB
            int volThr = (VolParam.OV << 8) | (VolParam.UV);
            //过温阈值用MSB，欠温阈值用LSB
            int tempThr = (VolParam.COT<<8) | VolParam.CUT;
            // The cast to short keeps the low 16 bits unchanged, so 0xABCD is stored as -21555.
            // The item is sent only when IsEquals reports a difference after Value2 is set, so
            // unchanged words are not written.
            BMSDataItems[65].Value2 = (short)dotDut;
            if (BMSDataItems[65].IsEquals==false)
            {
                MainViewModel.SetBMSData(BMSDataItems[65]);
            }
            BMSDataItems[40].Value2 = (short)delayVolThr;
            if (BMSDataItems[40].IsEquals==false)
            {
                MainViewModel.SetBMSData(BMSDataItems[40]);
            }
            BMSDataItems[67].Value2 = (short)volThr;
            if (BMSDataItems[67].IsEquals==false)
            {
                MainViewModel.SetBMSData(BMSDataItems[67]);
            }
            BMSDataItems[66].Value2 = (short)tempThr;
            if (BMSDataItems[66].IsEquals==false)
            {
                MainViewModel.SetBMSData(BMSDataItems[66]);
            }

        }
        /// <summary>
        /// Packs the current settings back into words 39, 35, 38 and 32 with the same high-byte and
        /// low-byte layout, and sends only the changed words.
        /// </summary>
        private void SetCurParam()
        {
            var scdAndDelay = (ushort)CurrParam.JW_SCD_DEFAULT << 8 | (ushort)CurrParam.JW_SCD_DELAY_DEFAULT;
            var cocAndDelay = (ushort)CurrParam.JW_COC_DEFAULT << 8 | (ushort)CurrParam.JW_COC_DELAY_DEFAULT;
            var docDelays = (ushort)CurrParam.JW_DOC2_DELAY_DEFAULT << 8 | (ushort)CurrParam.JW_DOC1_DELAY_DEFAULT;
            var docThr = (ushort)CurrParam.JW_DOC2_DEFAULT << 8 | (ushort)CurrParam.JW_DOC1_DEFAULT;
            BMSDataItems[39].Value2 = (short)scdAndDelay;

            if (BMSDataItems[39].IsEquals == false)
            {
                MainViewModel.SetBMSData(BMSDataItems[39]);
            }
            BMSDataItems[35].Value2 = (short)cocAndDelay;
            if (BMSDataItems[35].IsEquals == false)
            {
                MainViewModel.SetBMSData(BMSDataItems[35]);
            }
            BMSDataItems[38].Value2 = (short)docDelays;
            if (BMSDataItems[38].IsEquals == false)
            {
                MainViewModel.SetBMSData(BMSDataItems[38]);
            }
            BMSDataItems[32].Value2 = (short)docThr;
            if (BMSDataItems[32].IsEquals == false)
            {
                MainViewModel.SetBMSData(BMSDataItems[32]);
            }
        }

        public void LoadParam()
        {
            // Set before the dialog opens, so the busy state covers the whole load, including the
            // time the user spends choosing a file.
            ShowLoading = true;
            var ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Title = "Loading param";
            ofd.Filter = "param|*.json";
            // ShowDialog returns true only when a file was chosen. On cancel, the else branch
            // clears ShowLoading.
            if ((bool)ofd.ShowDialog())
            {
                // The file is read in full and then parsed off the UI thread.
                Task.Run(() =>
                {
                    try
                    {
                        var r = new System.IO.StreamReader(ofd.FileName);
                        var json = r.ReadToEnd();
                        r.Close();
                        // A missing key makes GetValue return null, and ToString then throws inside
                        // the task. The error is shown and ShowLoading is cleared.
                        var jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                        VolParam.DOT =  Convert.ToUInt16(jo.GetValue("DOT").ToString());
                        VolParam.DUT =  Convert.ToUInt16(jo.GetValue("DUT").ToString());
                        VolParam.OV_Delay =  Convert.ToUInt16(jo.GetValue("OV_Delay").ToString());
                        VolParam.UV_Delay =  Convert.ToUInt16(jo.GetValue("UV_Delay").ToString());
                        VolParam.OT_Delay =  Convert.ToUInt16(jo.GetValue("OT_Delay").ToString());
                        VolParam.UT_Delay =  Convert.ToUInt16(jo.GetValue("UT_Delay").ToString());
                        VolParam.OV =  Convert.ToUInt16(jo.GetValue("OV").ToString());
                        VolParam.UV =  Convert.ToUInt16(jo.GetValue("UV").ToString());
                        VolParam.COT =  Convert.ToUInt16(jo.GetValue("COT").ToString());
                        VolParam.CUT =  Convert.ToUInt16(jo.GetValue("CUT").ToString());
                        // Current values are parsed as Int32, while voltage values are parsed as
                        // UInt16. Convert.ToUInt16 throws an OverflowException for negative
                        // numbers or numbers above 65535, and the catch below handles it.
                        CurrParam.JW_SCD_DEFAULT =  Convert.ToInt32(jo.GetValue("JW_SCD_DEFAULT").ToString());
                        CurrParam.JW_SCD_DELAY_DEFAULT =  Convert.ToInt32(jo.GetValue("JW_SCD_DELAY_DEFAULT").ToString());
                        CurrParam.JW_COC_DELAY_DEFAULT =  Convert.ToInt32(jo.GetValue("JW_COC_DELAY_DEFAULT").ToString());
                        CurrParam.JW_DOC2_DELAY_DEFAULT =  Convert.ToInt32(jo.GetValue("JW_DOC2_DELAY_DEFAULT").ToString());
                        CurrParam.JW_DOC1_DELAY_DEFAULT =  Convert.ToInt32(jo.GetValue("JW_DOC1_DELAY_DEFAULT").ToString());
                        CurrParam.JW_DOC2_DEFAULT =  Convert.ToInt32(jo.GetValue("JW_DOC2_DEFAULT").ToString());
                        CurrParam.JW_DOC1_DEFAULT =  Convert.ToInt32(jo.GetValue("JW_DOC1_DEFAULT").ToString());
                        CurrParam.JW_COC_DEFAULT =  Convert.ToInt32(jo.GetValue("JW_COC_DEFAULT").ToString());
                    }
                    catch (Exception ex)
                    {
                        // The error box is marshalled to the UI thread because this code runs
                        // inside a thread-pool task.
                        Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
                    }
                    // Runs after both a successful load and a caught error, so the busy flag is
                    // always cleared.
                    ShowLoading = false;
                });
            }
            else
            {
                ShowLoading = false;
            }
        }

        public void SaveParam()
        {
            ShowLoading = true;
            // The snapshot is built on the calling thread before the dialog opens, so it holds the
            // values as they were when SaveParam was called. The nameof keys match the strings
            // LoadParam reads, so a saved file loads back.
            Newtonsoft.Json.Linq.JObject jo = new Newtonsoft.Json.Linq.JObject();
            jo[nameof(VolParam.DOT)] = VolParam.DOT;
            jo[nameof(VolParam.DUT)] = VolParam.DUT;
            jo[nameof(VolParam.OV_Delay)] = VolParam.OV_Delay;
            jo[nameof(VolParam.UV_Delay)] = VolParam.UV_Delay;
            jo[nameof(VolParam.OT_Delay)] = VolParam.OT_Delay;
            jo[nameof(VolParam.UT_Delay)] = VolParam.UT_Delay;
            jo[nameof(VolParam.OV)] = VolParam.OV;
            jo[nameof(VolParam.UV)] = VolParam.UV;
            jo[nameof(VolParam.COT)] = VolParam.COT;
            jo[nameof(VolParam.CUT)] = VolParam.CUT;
            jo[nameof(CurrParam.JW_SCD_DEFAULT)] = CurrParam.JW_SCD_DEFAULT;
            jo[nameof(CurrParam.JW_SCD_DELAY_DEFAULT)] = CurrParam.JW_SCD_DELAY_DEFAULT;
            jo[nameof(CurrParam.JW_COC_DELAY_DEFAULT)] = CurrParam.JW_COC_DELAY_DEFAULT;
            jo[nameof(CurrParam.JW_DOC2_DELAY_DEFAULT)] = CurrParam.JW_DOC2_DELAY_DEFAULT;
            jo[nameof(CurrParam.JW_DOC1_DELAY_DEFAULT)] = CurrParam.JW_DOC1_DELAY_DEFAULT;
            jo[nameof(CurrParam.JW_DOC2_DEFAULT)] = CurrParam.JW_DOC2_DEFAULT;
            jo[nameof(CurrParam.JW_DOC1_DEFAULT)] = CurrParam.JW_DOC1_DEFAULT;
            jo[nameof(CurrParam.JW_COC_DEFAULT)] = CurrParam.JW_COC_DEFAULT;
            var sfd = new Microsoft.Win32.SaveFileDialog();
            sfd.Title = "Save param";
            sfd.Filter = "param|*.json";
            if ((bool)sfd.ShowDialog())
            {
                Task.Run(() =>
                {
                    try
                    {
                        // The false argument overwrites any existing file instead of appending to
                        // it.
                        using (var w = new System.IO.StreamWriter(sfd.FileName, false))
                        {
                            // JToken.ToString writes indented JSON.
                            w.Write(jo.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
                    }
                    ShowLoading = false;
                });
            }
            else
            {
                ShowLoading = false;
            }
        }

        /// <summary>
        /// Private. Only Handle replaces this collection, through the setter.
        /// </summary>
        BindableCollection<BMSDataItem> BMSDataItems
        {
            get => bMSDataItems;
            set
            {
                if (Equals(BMSDataItems, value)) return;
                bMSDataItems = value;
                NotifyOfPropertyChange();
            }
        }

        public void Handle(BindableCollection<BMSDataItem> message)
        {
            // Only the reference is replaced, so later ReadParam and SetParam calls index into the
            // new collection.
            BMSDataItems = message;
        }
    }
}
