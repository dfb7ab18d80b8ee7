/*
 * Shows pack status from BMSDataItem snapshots delivered as UpdatePackeViewMsg: scaled capacity,
 * SOC, SOH, cycle count, voltage, current, six temperatures, and two 16-bit protection words split
 * into one item per bit. InitView must run first. It seeds the six temperature slots, then on a
 * background task loads the two per-bit item lists from mark.json and status.json and picks their
 * display keys by language. Handle then overwrites values in place. It needs at least sixteen
 * items in each list and six entries in T.
 */
using System;
using System.Threading.Tasks;
using DALTANO.Bean;
using Newtonsoft.Json;
using Stylet;

namespace DALTANO.Views
{
    public class PackeViewModel:Screen, IHandle<UpdatePackeViewMsg>
    {

        private double nominalCapacity;

        public double NominalCapacity
        {
            get => nominalCapacity;
            set
            {
                if (nominalCapacity == value) return;
                nominalCapacity = value;
                NotifyOfPropertyChange();
            }
        }
        private int sOC;

        public int SOC
        {
            get => sOC;
            set
            {
                if (sOC == value) return;
                sOC = value;
                NotifyOfPropertyChange();
            }
        }
        private double sOH;

        public double SOH
        {
            get => sOH;
            set
            {
                if (sOH == value) return;
                sOH = value;
                NotifyOfPropertyChange();
            }
        }
        private int circle;

        public int Circle
        {
            get => circle;
            set
            {
                if (circle == value) return;
                circle = value;
                NotifyOfPropertyChange();
            }
        }
        private double voltage;

        public double Voltage
        {
            get => voltage;
            set
            {
                if (voltage == value) return;
                voltage = value;
                NotifyOfPropertyChange();
            }
        }
        private double current;

        public double Current
        {
            get => current;
            set
            {
                if (current == value) return;
                current = value;
                NotifyOfPropertyChange();
            }
        }
        /// <summary>
        /// Six temperature strings shown in order, holding "-- " when no reading is present.
        /// </summary>
        private BindableCollection<string> t = new BindableCollection<string>();

        public BindableCollection<string> T
        {
            get => t;
            set
            {
                if (Equals(T, value)) return;
                t = value;
                NotifyOfPropertyChange();
            }
        }
        private BindableCollection<BMSDataItem> bMSDataItems_Mark1 = new BindableCollection<BMSDataItem>();

        public BindableCollection<BMSDataItem> BMSDataItems_Mark1
        {
            get => bMSDataItems_Mark1;
            set
            {
                if (Equals(BMSDataItems_Mark1, value)) return;
                bMSDataItems_Mark1 = value;
                NotifyOfPropertyChange();
            }
        }
        private BindableCollection<BMSDataItem> bMSDataItems_Mark2 = new BindableCollection<BMSDataItem>();

        public BindableCollection<BMSDataItem> BMSDataItems_Mark2
        {
            get => bMSDataItems_Mark2;
            set
            {
                if (Equals(BMSDataItems_Mark2, value)) return;
                bMSDataItems_Mark2 = value;
                NotifyOfPropertyChange();
            }
        }
        private IEventAggregator eventAggregator;

        public PackeViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);
        }

        public void InitView()
        {
            // Handle assigns by index, so these six placeholders must exist before the first
            // message arrives.
            for (int i = 0; i < 6; i++)
                T.Add("-- ");
            Task.Run(() =>
            {
                LoadConfig();
            });
        }

        public void LoadConfig()
        {
            // The relative path is resolved against the process's current directory.
            var reader = new System.IO.StreamReader("mark.json");

            var json = reader.ReadToEnd();
            reader.Close();
            BMSDataItems_Mark1 = JsonConvert.DeserializeObject<BindableCollection<BMSDataItem>>(json);
            var readerStat = new System.IO.StreamReader("status.json");

            var jsonStat = readerStat.ReadToEnd();
            readerStat.Close();
            BMSDataItems_Mark2 = JsonConvert.DeserializeObject<BindableCollection<BMSDataItem>>(jsonStat);
            SetLanguage();
        }

        public void SetLanguage()
        {
            // Copies KeyCh or KeyEn into Key for the first sixteen items of both lists, which
            // matches the sixteen bits parsed per word.
            if (MainViewModel.LangIsDef)
            {
                for (int i = 0; i < 16; i++)
                {
                    BMSDataItems_Mark1[i].Key = BMSDataItems_Mark1[i].KeyCh;
                    BMSDataItems_Mark2[i].Key = BMSDataItems_Mark2[i].KeyCh;
                }
            }
            else
            {
                for (int i = 0; i < 16; i++)
                {
                    BMSDataItems_Mark1[i].Key = BMSDataItems_Mark1[i].KeyEn;
                    BMSDataItems_Mark2[i].Key = BMSDataItems_Mark2[i].KeyEn;
                }
            }
        }
        public void Handle(UpdatePackeViewMsg msg)
        {
            // Words 8 and 9 are split into one 0 or 1 value per item before the scalar fields are
            // updated.
            ParseProtectionMark((short)msg.data[8].Value, (short)msg.data[9].Value);//解析保护标志位
            SOC = (int)msg.data[5].Value;
            // Raw values are in tenths. For example, 523 times 0.1 evaluates to
            // 52.300000000000004, and rounding to one decimal gives 52.3.
            NominalCapacity = Math.Round(msg.data[1].Value * 0.1, 1, MidpointRounding.AwayFromZero);
            SOH = msg.data[6].Value * 0.1;
            Circle = (int)msg.data[7].Value;
            Voltage = Math.Round(msg.data[3].Value * 0.1, 1, MidpointRounding.AwayFromZero);
            Current = Math.Round(msg.data[4].Value*0.1, 1, MidpointRounding.AwayFromZero);
            for (int i = 0; i < 6; i++)
            {
                var temperature = (int)msg.data[22 + i].Value;
                // A raw value of 1000 marks a missing sensor and is shown as "-- ". Other values
                // are truncated to int and shown as text.
                if(temperature!=1000)
                    T[i] = (temperature) + "";
                else
                {
                    T[i]="-- ";
                }
                
            }
        }

        /// <summary>
        /// Bit strings are most-significant-bit first, so item 0 receives bit 15. For example,
        /// mark1 = 5 gives "0000000000000101", which sets items 13 and 15 to 1. Returns false
        /// instead of throwing when a list is too short or was never loaded.
        /// </summary>
        bool ParseProtectionMark(short mark1, short mark2)
        {
            try
            {
                // For a negative short, Convert.ToString gives the full 16-bit two's-complement
                // pattern, so the padding only affects non-negative values.
                var mark = Convert.ToString(mark1, 2).PadLeft(16, '0');
                for (int i = 0; i < mark.Length; i++)
                {
                    short markOneBit = short.Parse(mark.Substring(i, 1));
                    BMSDataItems_Mark1[i].Value = (markOneBit);
                }

                var mark2Str = Convert.ToString(mark2, 2).PadLeft(16, '0');
                for (int i = 0; i < 16; i++)
                {
                    BMSDataItems_Mark2[i].Value = (short.Parse(mark2Str.Substring(i, 1)));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Carries a snapshot of BMSDataItems that PackeViewModel.Handle reads by index: 1, 3 to 9, and
    /// 22 to 27.
    /// </summary>
    public class UpdatePackeViewMsg
    {
        public BindableCollection<BMSDataItem> data { get; set; }
    }
}
