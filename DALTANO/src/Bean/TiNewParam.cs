/*
 * Stores raw protection register codes for two chip families and keeps a scaled value beside each
 * one. Each public code setter returns early on an unchanged value; otherwise it stores the code
 * and recomputes its paired *_DEFAULT property. The derived properties also have public setters,
 * and the next changed code overwrites a direct write. Two private lookups place a reading within
 * a descending NTC table and return the interval index shifted down by 50.
 */
using PropertyChanged;

namespace DALTANO.Bean
{
    [AddINotifyPropertyChangedInterface]
    public class TiNewParam
    {
        ////////////////////////////// TI952 Register Bit ///////////////////////////
        static int NTC_DEFAULT = 1000;
        static double VOLREF = 3.3;
        /// <summary>
        /// Must stay strictly descending: FindIndexNtc103AT maps each interval between neighbouring
        /// entries to one result.
        /// </summary>
        static ushort[] NTC103AT = { 44156,43156,42156,41156,40156,39156,38156,37156,36156,35156,33156,31094,29147,27322,25617,24028,22548,21170,19887,18690,17574,16532,15559,14648,13795,12996,12248,
        11546,10887,10270,9689,9145,8634,8154,7704,7280,6883,6509,6157,5827,5517,5225,4950,4691,4448,4219,4002,3799,3607,3426,3255,3094,2942,2798,2662,2534,2412,2297,2188,2085,1988,1895,1807,
        1724,1645,1571,1499,1432,1368,1307,1249,1194,1142,1092,1045,1000,957,916,877,840,805,771,739,709,680,652,625,600,576,553,531,510,490,471,452,435,418,402,387,372,358,345,332,320,308,297,
        286,276,266,256,247,238,230,222,214,206,199,192,186,180,173,168,162,157,151,146,141,137,132,128,124,120,116,112,109,105,102,99,96,93,90,87,85,82,80,77,75,73,70,68,66,64,62,61,59,57,
        56,54,53,51,50 };
        /// <summary>
        /// Searched by FindIndexNtc3435 and bound by the same descending-order rule as NTC103AT.
        /// </summary>
        static ushort[] NTC3435 = { 32950,30970,29124,27404,25799,24770,23335,21995,20743,19572,18850,17796,16810,15885,15019,14410,13633,12904,12219,11576,11130,10550,10005,9492,9009,8643,8208,
        7798,7412,7048,6777,6447,6136,5842,5564,5341,5090,4852,4627,4414,4247,4053,3870,3696,3532,3390,3241,3099,2964,2836,2728,2611,2501,2395,2295,2205,2114,2027,1944,1866,1796,1724,1655,
        1590,1527,1469,1412,1357,1305,1256,1209,1163,1120,1078,1038,1000,963,928,894,862,831,801,772,745,719,694,670,646,624,603,583,562,543,525,508,491,474,459,444,430,416,402,389,
        377,365,354,342,331,321,311,302,292,283,275,267,259,251,243,236,229,223,216,210,204,198,192,186,181,176,171,167,162,157,153,149,145,141,137,133,130,127,123,120,117,114,
        111,108,105,102,100,97,95,92,90,88,86,83,81,79,78,76 };
        // ADJ1 -- REG_CDn_DELAY_SCALE -- CHG_OC_DELAY
        ushort ocd_Delay { get; set; }
        // ADJ2 -- REG_CD_THRESH -- CHG_OC_THRESH
        ushort ocd { get; set; }
        // ADJ1 -- REG_CDn_DELAY_SCALE -- DSG_OC_DELAY
        ushort occ_Delay { get; set; }
        //  ADJ3 -- REG_CD_THRESH --  DSG_OC_THRESH
        ushort occ { get; set; }
        // ADJ4 -short delay time 31.25us
        ushort scd_Delay { get; set; }
        // ADJ5
        ushort scd { get; set; }
        public ushort OCD_Delay
        {
            get => ocd_Delay;
            set
            {
                // Skipping equal values also means a first assignment of 0 leaves
                // TI_OCD_DELAY_DEFAULT at 0, not the 10 the formula would give.
                if (ocd_Delay == value)
                    return;
                ocd_Delay = value;
                // Code 3 gives (3 + 1) * 10 = 40.
                TI_OCD_DELAY_DEFAULT = (ocd_Delay + 1) * 10;
            }
        }
        public ushort OCD
        {
            get => ocd;
            set
            {
                if (ocd == value)
                    return;
                ocd = value;
                // Same +1 offset and times-10 scaling as OCD_Delay: code 5 gives 60.
                TI_OCD_DEFAULT = (ocd + 1) * 10;
            }
        }
        public ushort OCC_Delay
        {
            get => occ_Delay;
            set
            {
                if (occ_Delay == value)
                    return;
                occ_Delay = value;
                TI_OCC_DELAY_DEFAULT = (occ_Delay + 1) * 10;
            }
        }

        public ushort OCC
        {
            get => occ;
            set
            {
                if (occ == value)
                    return;
                occ = value;
                // Uses steps of 5 instead of 10: code 3 gives (3 + 1) * 5 = 20.
                TI_OCC_DEFAULT = (occ + 1) * 5;
            }
        }
        // ADJ4 -short delay time 31.25us
        public ushort SCD_Delay
        {
            get => scd_Delay;
            set
            {
                if (scd_Delay == value)
                    return;
                scd_Delay = value;
                // No +1 offset here, so code 0 means 0; the result is a double, so code 3 keeps
                // 93.75.
                TI_SCD_DELAY_DEFAULT = scd_Delay * 31.25;
            }
        }
        // ADJ5
        public ushort SCD
        {
            get => scd;
            set
            {
                if (scd == value)
                    return;
                scd = value;
                // Steps of 20 with the +1 offset: code 2 gives 60.
                TI_SCD_DEFAULT = (scd + 1) * 20;
            }
        }

        /// <summary>
        /// The six derived values start at 0 and change only through their code setters or a direct
        /// write.
        /// </summary>
        public int TI_OCD_DEFAULT { get; set; }
        public int TI_OCD_DELAY_DEFAULT { get; set; }
        public int TI_OCC_DEFAULT { get; set; }
        public int TI_OCC_DELAY_DEFAULT { get; set; }
        public double TI_SCD_DELAY_DEFAULT { get; set; }
        public int TI_SCD_DEFAULT { get; set; }

        ////////////////////////////// TI9954 Register Bit ///////////////////////////
        // ADJ1 -- REG_CDn_DELAY_SCALE -- CHG_OC_DELAY
        ushort ocd_TI_Delay { get; set; }
        // ADJ2 -- REG_CD_THRESH -- CHG_OC_THRESH
        ushort ocd_TI { get; set; } = 2;
        // ADJ4 -short delay time 31.25us
        ushort scd_TI_Delay { get; set; }
        // ADJ5
        ushort scd_TI { get; set; }

        public ushort OCD_TI_Delay
        {
            get => ocd_TI_Delay;
            set
            {
                if (ocd_TI_Delay == value)
                    return;
                ocd_TI_Delay = value;
                // Linear map with offset 6.7 kept as a double: code 2 gives about 13.3, and code 0
                // gives 6.7 once reached from another code.
                TI952_OCD_DELAY_DEFAULT = ocd_TI_Delay * 3.3 + 6.7;
            }
        }
        public double TI952_OCD_DELAY_DEFAULT { get; set; }
        /// <summary>
        /// The backing code starts at 2 but TI952_OCD_DEFAULT starts at 0, and assigning 2 hits the
        /// equality guard, so the pair only agrees after a different code is set.
        /// </summary>
        public ushort OCD_TI
        {
            get => ocd_TI;
            set
            {
                if (ocd_TI == value)
                    return;
                ocd_TI = value;
                // Code 2 gives 4, and code 5 gives 10.
                TI952_OCD_DEFAULT = ocd_TI * 2;
            }
        }
        public int TI952_OCD_DEFAULT { get; set; }
        public ushort SCD_TI_Delay
        {
            get => scd_TI_Delay;
            set
            {
                if (scd_TI_Delay == value)
                    return;
                scd_TI_Delay = value;
                // Integer arithmetic: code 0 gives -15, code 1 gives 0, and code 3 gives 30.
                TI952_SCD_DELAY_DEFAULT = scd_TI_Delay * 15 - 15;
            }
        }
        public ushort SCD_TI
        {
            get => scd_TI;
            set
            {
                if (scd_TI == value)
                    return;
                scd_TI = value;
                // Copied straight across without scaling.
                TI952_SCD_DEFAULT = scd_TI;
            }
        }

        public int TI952_SCD_DELAY_DEFAULT { get; set; }

        public int TI952_SCD_DEFAULT { get; set; }

        /// <summary>
        /// Finds the i where NTC103AT[i] &gt; value &gt;= NTC103AT[i + 1] and returns i - 50, so
        /// the first interval maps to -50 and each later one adds 1.
        /// </summary>
        private int FindIndexNtc103AT(double value)
        {
            // Readings above the first entry clamp to -50, the same result as the first interval.
            if (value > 44156)
                return -50;

            // Readings below the last entry return Length - 50, which is 2 more than the last
            // interval's Length - 52.
            if (value < 50)
                return NTC103AT.Length - 50;

            for(int i = 0;i < NTC103AT.Length; i++)
            {
                // For 43500, the test 44156 > 43500 >= 43156 holds at i = 0 and gives -50; 43156
                // itself fails there and matches at i = 1, giving -49.
                if (value < NTC103AT[i] && value >= NTC103AT[i+1])
                    return i-50;
            }

            return -50;
        }

        /// <summary>
        /// Same interval search as FindIndexNtc103AT, run over NTC3435, with that table's first and
        /// last entries as the clamp limits.
        /// </summary>
        private int FindIndexNtc3435(double value)
        {
            if (value > 32950)
                return -50;

            // Keeps the final loop pass from reading past the end, as in FindIndexNtc103AT.
            if (value < 76)
                return NTC3435.Length - 50;

            for (int i = 0; i < NTC3435.Length; i++)
            {
                // For 30000, the test 30970 > 30000 >= 29124 holds at i = 1, giving -49.
                if (value < NTC3435[i] && value >= NTC3435[i + 1])
                    return i - 50;
            }

            return -50;
        }
    }
}
