/*
 * Holds protection settings for a Jw AFE as bindable properties, converting raw register readings
 * into the JW_*_DEFAULT integers that are bound. Each raw setting has three layers: a ushort
 * backing field, a private property that stores it and raises change for both its own name and the
 * public name, and a public property whose setter, on a real change, writes the private property
 * and computes the matching JW_*_DEFAULT value. DOT, DUT, COT and CUT turn the reading into a
 * resistance and search one of two NTC tables picked by NTC_TYPE; changing NTC_TYPE reruns those
 * four lookups. Conversion only runs from raw to JW_* and never back.
 */
using System;
using System.ComponentModel;

namespace DALTANO.Bean
{
    /// <summary>
    /// Jw系列的AFE参数结构体
    /// </summary>
    public class JwVolParam : INotifyPropertyChanged
    {
        /// <summary>
        /// Static and not readonly, so these two constants of the resistance formula are shared by
        /// every instance.
        /// </summary>
        private static int NTC_DEFAULT = 1000;
        private static double VOLREF = 3.3;

        /// <summary>
        /// These hold raw register values.
        /// </summary>
        private ushort _dot;
        private ushort _dut;
        private ushort ovdelay;
        private ushort uvdelay;
        private ushort otdelay;
        private ushort utdelay;
        private ushort _ov;
        private ushort _uv;
        private ushort _cot;
        private ushort _cut;

        /// <summary>
        /// High temp OT Setting 相当于PCB碰撞的那段
        /// 1000欧姆的热敏电阻，5k的ADC，NTC反向5.8k
        /// </summary>
        private ushort dot
        {
            get { return _dot; }
            set
            {
                if (_dot == value)
                {
                    return;
                }
                _dot = value;
                // Both names are raised here, and the public DOT setter raises DOT once more
                // afterwards, so a real change notifies DOT twice.
                RaisePropertyChanged(nameof(DOT));
                RaisePropertyChanged(nameof(dot));
            }
        }

        /// <summary>
        /// High temp OT Release Setting
        /// </summary>
        private ushort dut
        {
            get { return _dut; }
            set
            {
                if (_dut == value)
                {
                    return;
                }
                _dut = value;
                RaisePropertyChanged(nameof(DUT));
                RaisePropertyChanged(nameof(dut));
            }
        }

        /// <summary>
        /// Chg OV Delay Setting 充电阶段电压保护延迟设定
        /// </summary>
        private ushort ov_Delay
        {
            get { return ovdelay; }
            set
            {
                if (ovdelay == value)
                {
                    return;
                }
                ovdelay = value;
                RaisePropertyChanged(nameof(OV_Delay));
                RaisePropertyChanged(nameof(ov_Delay));
            }
        }

        /// <summary>
        /// Dsg UV Delay Setting 放电阶段电压保护延迟设定
        /// </summary>
        private ushort uv_Delay
        {
            get { return uvdelay; }
            set
            {
                if (uvdelay == value)
                {
                    return;
                }
                uvdelay = value;
                RaisePropertyChanged(nameof(UV_Delay));
                RaisePropertyChanged(nameof(uv_Delay));
            }
        }

        /// <summary>
        /// Chg OT Delay Setting
        /// </summary>
        private ushort ot_Delay
        {
            get { return otdelay; }
            set
            {
                if (otdelay == value)
                {
                    return;
                }
                otdelay = value;
                RaisePropertyChanged(nameof(OT_Delay));
                RaisePropertyChanged(nameof(ot_Delay));
            }
        }

        /// <summary>
        /// Dsg UT Delay Setting
        /// </summary>
        private ushort ut_Delay
        {
            get { return utdelay; }
            set
            {
                if (utdelay == value)
                {
                    return;
                }
                utdelay = value;
                RaisePropertyChanged(nameof(UT_Delay));
                RaisePropertyChanged(nameof(ut_Delay));
            }
        }

        /// <summary>
        /// Over Current ID/CM Detection Setting
        /// </summary>
        private ushort ov
        {
            get { return _ov; }
            set
            {
                if (_ov == value)
                {
                    return;
                }
                _ov = value;
                RaisePropertyChanged(nameof(OV));
                RaisePropertyChanged(nameof(ov));
            }
        }

        /// <summary>
        /// Under Current IDM
        /// </summary>
        private ushort uv
        {
            get { return _uv; }
            set
            {
                if (_uv == value)
                {
                    return;
                }
                _uv = value;
                RaisePropertyChanged(nameof(UV));
                RaisePropertyChanged(nameof(uv));
            }
        }

        /// <summary>
        /// Low temp OT Setting
        /// 相当于环境高温那段，NTC正相关0.1k的ADC
        /// </summary>
        private ushort cot
        {
            get { return _cot; }
            set
            {
                if (_cot == value)
                {
                    return;
                }
                _cot = value;
                RaisePropertyChanged(nameof(COT));
                RaisePropertyChanged(nameof(cot));
            }
        }

        /// <summary>
        /// Low temp OT Release Setting
        /// </summary>
        private ushort cut
        {
            get { return _cut; }
            set
            {
                if (_cut == value)
                {
                    return;
                }
                _cut = value;
                RaisePropertyChanged(nameof(CUT));
                RaisePropertyChanged(nameof(cut));
            }
        }



        /// <summary>
        /// High temp OT Setting 相当于PCB碰撞的那段
        /// 1000欧姆的热敏电阻，5k的ADC，NTC反向5.8k
        /// </summary>
        public ushort DOT
        {
            get { return dot; }
            set
            {
                // The comparison and the store both go through the private dot property, and
                // JW_DOT_DEFAULT is recomputed only on an actual change.
                if (dot != value)
                {
                    dot = value;
                    // dot * 5 * 64 is int arithmetic (at most 65535 * 320, within int) and only
                    // then divided by 16384.0 in double. Example: raw 100 gives 32000 / 16384 ≈
                    // 1.953, so rt = 3300 / 1.953 - 1000 ≈ 689.6.
                    double rt = NTC_DEFAULT * VOLREF / (dot * 5 * 64 / 16384.0) - NTC_DEFAULT;
                    // Raw 0 divides by 0.0, making rt +Infinity, which clamps to -50 (the field's
                    // initial value); a large raw value such as 2000 makes rt negative (about
                    // -915.5), which clamps to the high end of the table.
                    JW_DOT_DEFAULT = FindIndex(rt);
                }
                // Raised even when the value is unchanged, so every assignment notifies listeners
                // of DOT.
                RaisePropertyChanged(nameof(DOT));
            }
        }

        /// <summary>
        /// High temp OT Release Setting
        /// </summary>
        public ushort DUT
        {
            get { return dut; }
            set
            {
                if (dut != value)
                {
                    dut = value;
                    // Same conversion and clamping as DOT.
                    double rt = NTC_DEFAULT * VOLREF / (dut * 5 * 64 / 16384.0) - NTC_DEFAULT;
                    JW_DUT_DEFAULT = FindIndex(rt);
                }
                RaisePropertyChanged(nameof(DUT));
            }
        }

        /// <summary>
        /// Chg OV Delay Setting 充电阶段电压保护延迟设定
        /// </summary>
        public ushort OV_Delay
        {
            get { return ov_Delay; }
            set
            {
                if (ov_Delay != value)
                {
                    ov_Delay = value;
                    // ov_Delay * 512 is int arithmetic: raw 3 gives 1536, and 65535 * 512 still
                    // fits in int.
                    JW_OV_DELAY_DEFAULT = ov_Delay * 512;
                }
                RaisePropertyChanged(nameof(OV_Delay));
            }
        }

        /// <summary>
        /// Dsg UV Delay Setting 放电阶段电压保护延迟设定
        /// </summary>
        public ushort UV_Delay
        {
            get { return uv_Delay; }
            set
            {
                if (uv_Delay != value)
                {
                    uv_Delay = value;
                    // Same * 512 scale as OV_Delay.
                    JW_UV_DELAY_DEFAULT = uv_Delay * 512;
                }
                RaisePropertyChanged(nameof(UV_Delay));
            }
        }

        /// <summary>
        /// Chg OT Delay Setting
        /// </summary>
        public ushort OT_Delay
        {
            get { return ot_Delay; }
            set
            {
                if (ot_Delay != value)
                {
                    ot_Delay = value;
                    // Same * 512 scale as OV_Delay.
                    JW_OT_DELAY_DEFAULT = ot_Delay * 512;
                }
                RaisePropertyChanged(nameof(OT_Delay));
            }
        }

        /// <summary>
        /// Dsg UT Delay Setting
        /// </summary>
        public ushort UT_Delay
        {
            get { return ut_Delay; }
            set
            {
                if (ut_Delay != value)
                {
                    ut_Delay = value;
                    // Same * 512 scale as OV_Delay.
                    JW_UT_DELAY_DEFAULT = ut_Delay * 512;
                }
                RaisePropertyChanged(nameof(UT_Delay));
            }
        }

        /// <summary>
        /// Over Current ID/CM Detection Setting
        /// </summary>
        public ushort OV
        {
            get { return ov; }
            set
            {
                if (ov != value)
                {
                    ov = value;
                    // ov * 64 * 5 is int, then divided by the double 16.384, and the cast
                    // truncates toward zero: raw 100 gives 32000 / 16.384 = 1953.125, stored as
                    // 1953.
                    JW_OV_DEFAULT = (int)(ov * 64 * 5 / 16.384);
                }
                RaisePropertyChanged(nameof(OV));
            }
        }

        /// <summary>
        /// Under Current IDM
        /// </summary>
        public ushort UV
        {
            get { return uv; }
            set
            {
                if (uv != value)
                {
                    uv = value;
                    // Same scale and truncation as OV.
                    JW_UV_DEFAULT = (int)(uv * 64 * 5 / 16.384);
                }
                RaisePropertyChanged(nameof(UV));
            }
        }

        /// <summary>
        /// Low temp OT Setting
        /// 相当于环境高温那段，NTC正相关0.1k的ADC
        /// </summary>
        public ushort COT
        {
            get { return cot; }
            set
            {
                if (cot != value)
                {
                    cot = value;
                    // Same conversion and clamping as DOT.
                    double rt = NTC_DEFAULT * VOLREF / (cot * 5 * 64 / 16384.0) - NTC_DEFAULT;
                    JW_COT_DEFAULT = FindIndex(rt);
                }
                RaisePropertyChanged(nameof(COT));
            }
        }

        /// <summary>
        /// Low temp OT Release Setting
        /// </summary>
        public ushort CUT
        {
            get { return cut; }
            set
            {
                if (cut != value)
                {
                    cut = value;
                    // Same conversion and clamping as DOT.
                    double rt = NTC_DEFAULT * VOLREF / (cut * 5 * 64 / 16384.0) - NTC_DEFAULT;
                    JW_CUT_DEFAULT = FindIndex(rt);
                }
                RaisePropertyChanged(nameof(CUT));
            }
        }


        /// <summary>
        /// 高温OT保护的各个参数
        /// </summary>
        private int jw_DOT_DEFAULT = -50;
        /// <summary>
        /// Written by the DOT setter and by NTC_TYPE; assigning it directly does not touch DOT, and
        /// -50 is what a raw reading of 0 produces.
        /// </summary>
        public int JW_DOT_DEFAULT
        {
            get { return jw_DOT_DEFAULT; }
            set
            {
                if (jw_DOT_DEFAULT == value) return;
                jw_DOT_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_DOT_DEFAULT));
            }
        }

        /// <summary>
        /// Starts at -50 for the same reason as jw_DOT_DEFAULT.
        /// </summary>
        private int jw_DUT_DEFAULT = -50;
        public int JW_DUT_DEFAULT
        {
            get { return jw_DUT_DEFAULT; }
            set
            {
                if (jw_DUT_DEFAULT == value) return;
                jw_DUT_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_DUT_DEFAULT));
            }
        }


        /// <summary>
        /// Only written by the OV_Delay setter, as raw * 512.
        /// </summary>
        private int jw_OV_DELAY_DEFAULT;
        public int JW_OV_DELAY_DEFAULT
        {
            get { return jw_OV_DELAY_DEFAULT; }
            set
            {
                if (jw_OV_DELAY_DEFAULT == value) return;
                jw_OV_DELAY_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_OV_DELAY_DEFAULT));
            }
        }

        private int jw_UV_DELAY_DEFAULT;
        public int JW_UV_DELAY_DEFAULT
        {
            get { return jw_UV_DELAY_DEFAULT; }
            set
            {
                if (jw_UV_DELAY_DEFAULT == value) return;
                jw_UV_DELAY_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_UV_DELAY_DEFAULT));
            }
        }

        private int jw_OT_DELAY_DEFAULT;
        public int JW_OT_DELAY_DEFAULT
        {
            get { return jw_OT_DELAY_DEFAULT; }
            set
            {
                if (jw_OT_DELAY_DEFAULT == value) return;
                jw_OT_DELAY_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_OT_DELAY_DEFAULT));
            }
        }


        private int jw_UT_DELAY_DEFAULT;
        public int JW_UT_DELAY_DEFAULT
        {
            get { return jw_UT_DELAY_DEFAULT; }
            set
            {
                if (jw_UT_DELAY_DEFAULT == value) return;
                jw_UT_DELAY_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_UT_DELAY_DEFAULT));
            }
        }



        /// <summary>
        /// Only written by the OV setter, as a truncated scaled value.
        /// </summary>
        private int jw_OV_DEFAULT;
        public int JW_OV_DEFAULT
        {
            get { return jw_OV_DEFAULT; }
            set
            {
                if (jw_OV_DEFAULT == value) return;
                jw_OV_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_OV_DEFAULT));
            }
        }

        private int jw_UV_DEFAULT;
        public int JW_UV_DEFAULT
        {
            get { return jw_UV_DEFAULT; }
            set
            {
                if (jw_UV_DEFAULT == value) return;
                jw_UV_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_UV_DEFAULT));
            }
        }



        /// <summary>
        /// Starts at -50 for the same reason as jw_DOT_DEFAULT.
        /// </summary>
        private int jw_COT_DEFAULT = -50;
        public int JW_COT_DEFAULT
        {
            get { return jw_COT_DEFAULT; }
            set
            {
                if (jw_COT_DEFAULT == value) return;
                jw_COT_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_COT_DEFAULT));
            }
        }

        private int jw_CUT_DEFAULT = -50;
        public int JW_CUT_DEFAULT
        {
            get { return jw_CUT_DEFAULT; }
            set
            {
                if (jw_CUT_DEFAULT == value) return;
                jw_CUT_DEFAULT = value;
                RaisePropertyChanged(nameof(JW_CUT_DEFAULT));
            }
        }


        /// <summary>
        /// NTC数值表
        /// </summary>
        static ushort[] NTC103AT = new ushort[] { 44156, 43156, 42156, 41156, 40156, 39156, 38156, 37156, 36156, 35156, 33156, 31094, 29147, 27322, 25617, 24028, 22548, 21170, 19887, 18690, 17574, 16532, 15559, 14648, 13795, 12996, 12248, 11546, 10887, 10270, 9689, 9145, 8634, 8154, 7704, 7280, 6883, 6509, 6157, 5827, 5517, 5225, 4950, 4691, 4448, 4219, 4002, 3799, 3607, 3426, 3255, 3094, 2942, 2798, 2662, 2534, 2412, 2297, 2188, 2085, 1988, 1895, 1807, 1724, 1645, 1571, 1499, 1432, 1368, 1307, 1249, 1194, 1142, 1092, 1045, 1000, 957, 916, 877, 840, 805, 771, 739, 709, 680, 652, 625, 600, 576, 553, 531, 510, 490, 471, 452, 435, 418, 402, 387, 372, 358, 345, 332, 320, 308, 297, 286, 276, 266, 256, 247, 238, 230, 222, 214, 206, 199, 192, 186, 180, 173, 168, 162, 157, 151, 146, 141, 137, 132, 128, 124, 120, 116, 112, 109, 105, 102, 99, 96, 93, 90, 87, 85, 82, 80, 77, 75, 73, 70, 68, 66, 64, 62, 61, 59, 57, 56, 54, 53, 51, 50 };
        /// <summary>
        /// Decreasing resistance values searched by FindIndexNtc3435, indexed the same way as
        /// NTC103AT.
        /// </summary>
        static ushort[] NTC3435 = new ushort[] { 32950,30970,29124,27404,25799,24770,23335,21995,20743,19572,18850,17796,16810,15885,15019,14410,13633,12904,12219,11576,11130,10550,10005,9492,9009,8643,8208,7798,7412,7048,6777,6447,6136,5842,5564,5341,5090,4852,4627,4414,4247,4053,3870,3696,3532,3390,3241,3099,2964,2836,2728,2611,2501,2395,2295,2205,2114,2027,1944,1866,1796,1724,1655,1590,1527,1469,1412,1357,1305,1256,1209,1163,1120,1078,1038,1000,963,928,894,862,831,801,772,745,719,694,670,646,624,603,583,562,543,525,508,491,474,459,444,430,416,402,389,377,365,354,342,331,321,311,302,292,283,275,267,259,251,243,236,229,223,216,210,204,198,192,186,181,176,171,167,162,157,153,149,145,141,137,133,130,127,123,120,117,114,111,108,105,102,100,97,95,92,90,88,86,83,81,79,78,76 };

        private int FindIndex(double value)
        {
            // NTC_TYPE 0 selects NTC103AT, and any other value, negatives included, selects
            // NTC3435.
            if (NTC_TYPE == 0)
            {
                return FindIndexNtc103AT(value);
            }
            else
            {
                return FindIndexNtc3435(value);
            }
        }

        /// <summary>
        /// 查询阻值所在的区间段
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int FindIndexNtc103AT(double value)
        {
            // A resistance above the first entry, including the +Infinity from a raw reading of 0,
            // returns -50, the same value the first interval gives.
            if (value > 44156)
            {
                return -50;
            }
            else if (value < 50)
            {
                // A resistance below the last entry, including a negative rt, returns Length - 50.
                return NTC103AT.Length - 50;
            }
            for (int i = 0; i < NTC103AT.Length; i++)
            {
                // Finds i with table[i] > value >= table[i+1], so each interval includes its lower
                // bound: 689.6 falls between 709 and 680 (i = 83) and returns 33, and exactly 1000
                // matches i = 74 (1045 > 1000 >= 1000) and returns 24.
                if (value < NTC103AT[i] && value >= NTC103AT[i + 1])
                {
                    return i - 50;
                }
            }
            return -50;
        }
        /// <summary>
        /// The same resistance usually lands at a different index here: 689.6 falls between 694 and
        /// 670 (i = 85) and returns 35, where FindIndexNtc103AT gives 33.
        /// </summary>
        private int FindIndexNtc3435(double value)
        {
            // This uses the same clamps and interval rule as FindIndexNtc103AT, against NTC3435's
            // first and last entries.
            if (value > 32950)
            {
                return -50;
            }
            else if (value < 76)
            {
                return NTC3435.Length - 50;
            }
            for (int i = 0; i < NTC3435.Length; i++)
            {
                if (value < NTC3435[i] && value >= NTC3435[i + 1])
                {
                    return i - 50;
                }
            }
            return -50;
        }

        /// <summary>
        /// NonSerialized keeps the event's subscribers out of binary serialisation.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // The local copy keeps a concurrent unsubscribe from leaving a null delegate between
            // the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Defaults to 0, so NTC103AT is used until NTC_TYPE is set.
        /// </summary>
        private int ntc_type;

        public int NTC_TYPE
        {
            get
            {
                return ntc_type;
            }
            set
            {
                if (ntc_type == value)
                {
                    return;
                }
                ntc_type = value;
                RaisePropertyChanged(nameof(NTC_TYPE));
                // The four NTC-based results depend on which table is selected, so they are
                // recomputed from the stored raw readings; otherwise they would keep indices from
                // the previous table. Only the private getters are read, so no raw value changes
                // and no raw notification fires.
                double rt = NTC_DEFAULT * VOLREF / (dot * 5 * 64 / 16384.0) - NTC_DEFAULT;
                JW_DOT_DEFAULT = FindIndex(rt);
                rt = NTC_DEFAULT * VOLREF / (dut * 5 * 64 / 16384.0) - NTC_DEFAULT;
                JW_DUT_DEFAULT = FindIndex(rt);
                rt = NTC_DEFAULT * VOLREF / (cot * 5 * 64 / 16384.0) - NTC_DEFAULT;
                JW_COT_DEFAULT = FindIndex(rt);
                rt = NTC_DEFAULT * VOLREF / (cut * 5 * 64 / 16384.0) - NTC_DEFAULT;
                JW_CUT_DEFAULT = FindIndex(rt);
            }
        }

    }
}
