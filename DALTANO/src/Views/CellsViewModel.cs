/*
 * Shows one battery pack's cell voltages, identity and location data, fed by two messages from the
 * event aggregator. Handle(UpdateCellViewMsg) copies location, signal and a possibly shortened
 * BMS_NUM, then loads the first dataSize voltages into Cells. It derives max, min, spread and
 * average, checks them against the optional limits, and finally calls SetData.
 * Handle(UpdateCellViewMsg2) updates PACK_SN and SoftVersion whenever a non-empty value arrives. A
 * tripped limit state stays false until InitState clears it to null.
 */
using System;
using DALTANO.Bean;
using Stylet;
using StyletIoC;

namespace DALTANO.Views
{
    public partial class CellsViewModel : Screen, IHandle<UpdateCellViewMsg>,IHandle<UpdateCellViewMsg2>
    {

        private BindableCollection<Cell> _cells = new BindableCollection<Cell>();
        /// <summary>
        /// Largest and smallest of the latest message's valid voltages. Both reset to 0 on every
        /// message that carries data.
        /// </summary>
        private double max = 0.0;
        private double min = 0.0;

        private double _MaxVoltage = 0.0;


        /// <summary>
        /// Number of characters of BMS_NUM to display. Handle truncates only while this value is
        /// below 24.
        /// </summary>
        private int _BMS_NUM_LENGTH = 16;

        /// <summary>
        /// A value of 0 or less turns the over-voltage check in Handle off.
        /// </summary>
        private double _MaxVoltageLimit = 0.0;

        /// <summary>
        /// Null means not tripped since the last InitState. Handle only ever sets this to false and
        /// never back again.
        /// </summary>
        private bool? _MaxVoltageLimitState = null;

        private double _MinVoltage = 0.0;

        /// <summary>
        /// A value of 0 or less turns the under-voltage check in Handle off.
        /// </summary>
        private double _MinVoltageLimit = 0.0;

        private bool? _MinVoltageLimitState = null;

        private double _Difference = 0.0;

        private double _AveVoltage = 0.0;

        private double _Charge = 0.0;

        private double _Discharge = 0.0;
        private double _Lat = 0.0;
        private double _Lon = 0.0;
        private string _BMS_NUM = null;
        private short _SNR = 0;
        private System.Windows.Size mRenderSize;

        /// <summary>
        /// Kept after the constructor subscribes this instance to both message types.
        /// </summary>
        private IEventAggregator eventAggregator;


        private string _PACK_SN = null;
        private string _SoftVersion = null;

        public BindableCollection<Cell> Cells
        {
            get { return _cells; }
            set
            {
                if (Equals(Cells, value))
                    return;

                _cells = value;
                NotifyOfPropertyChange(() => Cells);
            }
        }
        public double MaxVoltage
        {
            get { return _MaxVoltage; }
            set
            {
                if (_MaxVoltage == value)
                    return;

                _MaxVoltage = value;
                NotifyOfPropertyChange(() => MaxVoltage);
            }
        }

        public double MaxVoltageLimit
        {
            get { return _MaxVoltageLimit; }
            set
            {
                if (_MaxVoltageLimit == value)
                    return;

                _MaxVoltageLimit = value;
                NotifyOfPropertyChange(() => MaxVoltageLimit);
            }
        }

        public bool? MaxVoltageLimitState
        {
            get { return _MaxVoltageLimitState; }
            set
            {
                if (Equals(MaxVoltageLimitState, value))
                    return;

                _MaxVoltageLimitState = value;
                NotifyOfPropertyChange(() => MaxVoltageLimitState);
            }
        }

        public double MinVoltage
        {
            get { return _MinVoltage; }
            set
            {
                if (_MinVoltage == value)
                    return;

                _MinVoltage = value;
                NotifyOfPropertyChange(() => MinVoltage);
            }
        }

        public double MinVoltageLimit
        {
            get { return _MinVoltageLimit; }
            set
            {
                if (_MinVoltageLimit == value)
                    return;

                _MinVoltageLimit = value;
                NotifyOfPropertyChange(() => MinVoltageLimit);
            }
        }

        public bool? MinVoltageLimitState
        {
            get { return _MinVoltageLimitState; }
            set
            {
                if (Equals(MinVoltageLimitState, value))
                    return;

                _MinVoltageLimitState = value;
                NotifyOfPropertyChange(() => MinVoltageLimitState);
            }
        }
        public double Difference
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

        public double AveVoltage
        {
            get { return _AveVoltage; }
            set
            {
                if (_AveVoltage == value)
                    return;

                _AveVoltage = value;
                NotifyOfPropertyChange(() => AveVoltage);
            }
        }
        public double Charge
        {
            get { return _Charge; }
            set
            {
                if (_Charge == value)
                    return;

                _Charge = value;
                NotifyOfPropertyChange(() => Charge);
            }
        }

        public double Discharge
        {
            get { return _Discharge; }
            set
            {
                if (_Discharge == value)
                    return;

                _Discharge = value;
                NotifyOfPropertyChange(() => Discharge);
            }
        }
        public double Lat
        {
            get { return _Lat; }
            set
            {
                if (_Lat == value)
                    return;

                _Lat = value;
                NotifyOfPropertyChange(() => Lat);
            }
        }
        public double Lon
        {
            get { return _Lon; }
            set
            {
                if (_Lon == value)
                    return;

                _Lon = value;
                NotifyOfPropertyChange(() => Lon);
            }
        }
        public string BMS_NUM
        {
            get { return _BMS_NUM; }
            set {
                if (_BMS_NUM == value)
                {

                    return;
                }


                _BMS_NUM = value;
                NotifyOfPropertyChange(() => BMS_NUM);
            }
        }
        public short SNR
        {
            get { return _SNR; }
            set
            {
                if (_SNR == value)
                    return;

                _SNR = value;
                NotifyOfPropertyChange(() => SNR);
            }
        }

        public int BMS_NUM_LENGTH
        {
            get { return _BMS_NUM_LENGTH; }
            set
            {
                if (_BMS_NUM_LENGTH == value )
                {

                    return;
                }
                _BMS_NUM_LENGTH = value;

                NotifyOfPropertyChange(() => BMS_NUM_LENGTH);
            }
        }

        


        /// <summary>
        /// Setting this triggers no recalculation. Handle copies its height into each cell's
        /// MaxHeight.
        /// </summary>
        public System.Windows.Size MRenderSize
        {
            get { return mRenderSize; }
            set
            {
                if (mRenderSize == value)
                    return;

                mRenderSize = value;
                NotifyOfPropertyChange(() => MRenderSize);
            }
        }
        
        public string PACK_SN
        {
            get { return _PACK_SN; }
            set {

                if (_PACK_SN == value)
                {
                    return;
                }

                _PACK_SN = value;

                NotifyOfPropertyChange(() => PACK_SN);

            }
        }
        public string SoftVersion
        {
            get { return _SoftVersion; }
            set
            {

                if (_SoftVersion == value)
                {
                    return;
                }

                _SoftVersion = value;

                NotifyOfPropertyChange(() => SoftVersion);

            }
        }


        /// <summary>
        /// Subscribing here makes both Handle overloads receive their messages.
        /// </summary>
        public CellsViewModel(IEventAggregator eventAggregator) {
            this.eventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);
        }


        //处理单体数据
        public void Handle(UpdateCellViewMsg msg)
        {
            
            // Reads the view's size on each message through the view's own thread, so View must be
            // set before the first message arrives.
            MRenderSize = View.Dispatcher.Invoke(() => View.RenderSize);
            // Location and signal are copied before the null-data check, so they update even when
            // a message carries no voltages.
            Lat = msg.Lat;
            Lon = msg.Lon;
            SNR = msg.SNR;
            // With the default length 16, a 20-character number shows only its first 16
            // characters. A limit of 24 or more, a null number, or one no longer than the limit is
            // passed through whole.
            if (BMS_NUM_LENGTH < 24 && msg.BMS_NUM != null && msg.BMS_NUM.Length > BMS_NUM_LENGTH)
            {
                BMS_NUM = msg.BMS_NUM.Substring(0, BMS_NUM_LENGTH);
            }
            else
            {
                BMS_NUM = msg.BMS_NUM;
            }
            if (msg.data == null)
                return ;
            // Zeroed so values from the previous message cannot leak in. With dataSize 0 they stay
            // 0.
            max = 0;
            min = 0;
            double sum = 0;
            // A changed cell count rebuilds the collection. An unchanged count updates the
            // existing Cell objects in place, so data must hold at least dataSize entries in both
            // paths.
            if (Cells.Count != msg.dataSize)
            {
                Cells.Clear();
                for (int i = 0; i < msg.dataSize; i++)
                {
                    short cell = msg.data[i];
                    Cell c = new Cell();
                    c.CellIndex = (i + 1);
                    c.Voltage = cell;
                    c.MaxHeight = MRenderSize.Height;
                    Cells.Add(c);
                    // The first entry seeds both extremes. For example, 3300, 3350, 3280 gives max
                    // 3350 and min 3280.
                    if (i == 0)
                    {
                        max = cell;
                        min = cell;

                    }else {
                        if (cell > max)
                        {
                            max = cell;
                        }
                        if (cell < min)
                        {
                            min = cell;

                        }
                    }
                    sum += cell;
                }
            }
            else {
                for (int i = 0; i < msg.dataSize; i++)
                {
                    short cell = msg.data[i];
                    Cells[i].Voltage = cell;
                    Cells[i].MaxHeight = MRenderSize.Height;

                    if (i == 0)
                    {
                        max = cell;
                        min = cell;

                    }
                    else
                    {
                        if (cell > max)
                        {
                            max = cell;
                        }
                        if (cell < min)
                        {
                            min = cell;

                        }
                    }
                    sum += cell;
                }
            }
            // Continuing that example, Difference is 70.
            MaxVoltage = max;
            MinVoltage = min;
            Difference = (max - min);
            // Continuing the example, 9930 / 3 = 3310. A dataSize of 0 makes this 0/0, which gives
            // NaN.
            AveVoltage = Math.Round(sum/msg.dataSize,4);
            // Latches on a single reading. With limit 3650, a max of 3660 sets false, and later
            // lower readings leave it false.
            if (MaxVoltageLimit > 0 && MaxVoltageLimit <= MaxVoltage)
            {
                MaxVoltageLimitState = false;
            }
            // Trips when the lowest cell is at or below the limit, so a min exactly equal to the
            // limit already counts.
            if (MinVoltageLimit > 0 && MinVoltage <= MinVoltageLimit) {
                MinVoltageLimitState = false; 
            }
            // Runs last, after max, min and all the summary properties are updated.
            SetData();
        }

        /// <summary>
        /// A null or empty value leaves the previously shown serial or version in place.
        /// </summary>
        public void Handle(UpdateCellViewMsg2 msg)
        {
            if (msg.PACK_SN != null && msg.PACK_SN != "")
            {
                PACK_SN = msg.PACK_SN;
            }
            if (msg.SoftVersion != null && msg.SoftVersion != "")
            {
                SoftVersion = msg.SoftVersion;
            }
        }

        /// <summary>
        /// Returns both limit indicators to their untripped null state. It is the only path back
        /// from false.
        /// </summary>
        public void InitState() {
            MaxVoltageLimitState = null;
            MinVoltageLimitState = null;
        }
    }

    /// <summary>
    /// Carries one reading from the pack. Handle uses data, dataSize, Lat, Lon, BMS_NUM and SNR.
    /// </summary>
    public class UpdateCellViewMsg
    {
        /// <summary>
        /// Raw cell voltages. Handlers read only indices 0 to dataSize-1, and null means no voltage
        /// update.
        /// </summary>
        public short[] data {
            set;get;
        }
        public double Lat
        {
            set;
            get;
        }
        public double Lon
        {
            set;
            get;
        }
        public string BMS_NUM {
            set;
            get;
        }
        public short SNR
        {
            set;
            get;
        }

        public string PackSN
        {
            set;get;
        }

        public double SurplusSOH
        {
            set; get;
        }

        /// <summary>
        /// Number of valid entries at the start of data, which sets how many Cell objects are
        /// built.
        /// </summary>
        public int dataSize {
            set;get;
        }
    }

    /// <summary>
    /// Carries identity text applied by the second Handle. Empty fields are ignored there.
    /// </summary>
    public class UpdateCellViewMsg2
    {
        public string PACK_SN
        {
            set;
            get;
        }
        public string SoftVersion
        {
            set;
            get;
        }
    }
}
