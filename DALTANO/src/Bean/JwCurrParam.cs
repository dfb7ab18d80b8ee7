/*
 * Holds current-protection settings for a Jw device as bindable properties. Each JW_*_DEFAULT
 * property takes a raw integer and, when it changes, converts it into a derived property (SCD,
 * SCD_DELAY, COC_DELAY, DOC1_DELAY, DOC2_DELAY, DOC1, DOC2, COC). Every setter returns early on an
 * unchanged value; otherwise it stores the value and raises PropertyChanged through
 * RaisePropertyChanged, so one raw assignment notifies both the raw and the derived name.
 * Conversion only runs from raw to derived: assigning a derived property directly leaves its raw
 * source as it was, and reassigning the same raw value later will not recompute it because of the
 * early return.
 */
using System;
using System.ComponentModel;

namespace DALTANO.Bean
{
    /// <summary>
    /// The field initialisers equal what raw value 0 yields through each conversion (SCD 275,
    /// SCD_DELAY 64, DOC1_DELAY 128, the rest 0), so a new instance is consistent even though
    /// assigning 0 to a raw property is then a no-op.
    /// </summary>
    public class JwCurrParam : INotifyPropertyChanged
    {
        /// <summary>
        /// 短路保护比较的阈值
        /// </summary>
        private double scd = 275;
        public double SCD
        {
            get { return scd; }
            set
            {
                // The double comparison is exact, so only an identical value is skipped.
                if (scd == value) return;
                scd = value;
                RaisePropertyChanged(nameof(SCD));
            }
        }

        /// <summary>
        /// 短路保护比较阈值查询
        /// </summary>
        private int scd_default;
        public int JW_SCD_DEFAULT
        {
            get { return scd_default; }
            set
            {
                if (scd_default == value) return;
                scd_default = value;
                RaisePropertyChanged(nameof(JW_SCD_DEFAULT));
                // Bits 0 to 4 are inverted: a cleared bit contributes its weight below and a set
                // bit contributes nothing.
                int scd1 = (scd_default & 1) == 1 ? 0 : 1;
                int scd2 = ((scd_default >> 1) & 1) == 1 ? 0 : 1;
                int scd3 = ((scd_default >> 2) & 1) == 1 ? 0 : 1;
                int scd4 = ((scd_default >> 3) & 1) == 1 ? 0 : 1;
                int scd5 = ((scd_default >> 4) & 1) == 1 ? 0 : 1;
                // Bit 5 is taken as it is, and bits above 5 never reach the sum.
                int scd6 = ((scd_default >> 5) & 1);
                // Example: raw 0 gives 7.5+15+30+60+120+42.5 = 275, raw 63 (bits 0 to 5 set) gives
                // 240+42.5 = 282.5, and raw 32 gives 275+240 = 515, the largest result.
                SCD = scd6 * 240 + scd5 * 120 + scd4 * 60 + scd3 * 30 + scd2 * 15 + scd1 * 7.5 + 42.5;
            }
        }

        /// <summary>
        /// 短路保护延迟
        /// </summary>
        private int scd_delay = 64;
        public int SCD_DELAY
        {
            get { return scd_delay; }
            set
            {
                if (scd_delay == value) return;
                scd_delay = value;
                RaisePropertyChanged(nameof(SCD_DELAY));
            }
        }

        /// <summary>
        /// 充电过流保护延迟
        /// </summary>
        private int coc_delay;
        public int COC_DELAY
        {
            get { return coc_delay; }
            set
            {
                if (coc_delay == value) return;
                coc_delay = value;
                RaisePropertyChanged(nameof(COC_DELAY));
            }
        }

        /// <summary>
        /// 放电过流2延迟
        /// </summary>
        private int doc2_delay;
        public int DOC2_DELAY
        {
            get { return doc2_delay; }
            set
            {
                if (doc2_delay == value) return;
                doc2_delay = value;
                RaisePropertyChanged(nameof(DOC2_DELAY));
            }
        }

        /// <summary>
        /// 放电过流1延迟
        /// </summary>
        private int doc1_delay = 128;
        public int DOC1_DELAY
        {
            get { return doc1_delay; }
            set
            {
                if (doc1_delay == value) return;
                doc1_delay = value;
                RaisePropertyChanged(nameof(DOC1_DELAY));
            }
        }

        /// <summary>
        /// 放电过流2电压
        /// </summary>
        private double doc2;
        public double DOC2
        {
            get { return doc2; }
            set
            {
                if (doc2 == value) return;
                doc2 = value;
                RaisePropertyChanged(nameof(DOC2));
            }
        }

        /// <summary>
        /// 放电过流1电压
        /// </summary>
        private double doc1;
        public double DOC1
        {
            get { return doc1; }
            set
            {
                if (doc1 == value) return;
                doc1 = value;
                RaisePropertyChanged(nameof(DOC1));
            }
        }

        /// <summary>
        /// 充电过流电压
        /// </summary>
        private double coc;
        public double COC
        {
            get { return coc; }
            set
            {
                if (coc == value) return;
                coc = value;
                RaisePropertyChanged(nameof(COC));
            }
        }

        /// <summary>
        /// 短路保护延迟默认值查询
        /// </summary>
        private int scd_delay_default;
        public int JW_SCD_DELAY_DEFAULT
        {
            get { return scd_delay_default; }
            set
            {
                if (scd_delay_default == value) return;
                scd_delay_default = value;
                RaisePropertyChanged(nameof(JW_SCD_DELAY_DEFAULT));
                // Raw 0 maps to 64 and raw 3 to 256; with the +1 a non-negative raw value never
                // yields a zero delay.
                SCD_DELAY = (scd_delay_default + 1) * 64;
            }
        }

        /// <summary>
        /// 充电过流延迟默认值查询
        /// </summary>
        private int coc_delay_default;
        public int JW_COC_DELAY_DEFAULT
        {
            get { return coc_delay_default; }
            set
            {
                if (coc_delay_default == value) return;
                coc_delay_default = value;
                RaisePropertyChanged(nameof(JW_COC_DELAY_DEFAULT));
                // Unlike SCD_DELAY there is no +1, so raw 0 gives a zero delay and raw 5 gives
                // 320.
                COC_DELAY = coc_delay_default * 64;
            }
        }

        /// <summary>
        /// 放电过流2延迟
        /// </summary>
        private int doc2_delay_default;
        public int JW_DOC2_DELAY_DEFAULT
        {
            get { return doc2_delay_default; }
            set
            {
                if (doc2_delay_default == value) return;
                doc2_delay_default = value;
                RaisePropertyChanged(nameof(JW_DOC2_DELAY_DEFAULT));
                // Raw 10 gives 40.
                DOC2_DELAY = doc2_delay_default * 4;
            }
        }

        /// <summary>
        /// 放电过流1延迟
        /// </summary>
        private int doc1_delay_default;
        public int JW_DOC1_DELAY_DEFAULT
        {
            get { return doc1_delay_default; }
            set
            {
                if (doc1_delay_default == value) return;
                doc1_delay_default = value;
                RaisePropertyChanged(nameof(JW_DOC1_DELAY_DEFAULT));
                // Raw 0 gives 128 and raw 2 gives 640.
                DOC1_DELAY = doc1_delay_default * 256 + 128;
            }
        }

        /// <summary>
        /// 过放2电压查询
        /// </summary>
        private int doc2_default;
        public int JW_DOC2_DEFAULT
        {
            get { return doc2_default; }
            set
            {
                if (doc2_default == value) return;
                doc2_default = value;
                RaisePropertyChanged(nameof(JW_DOC2_DEFAULT));
                // Each raw step is worth 0.4 / 512 * 1000 = 0.78125, computed in double with no
                // integer truncation: raw 256 gives 200 and raw 512 gives 400.
                DOC2 =  doc2_default * 0.4 / 512 * 1000;
            }
        }

        /// <summary>
        /// 过放1电压查询
        /// </summary>
        private int doc1_default;
        public int JW_DOC1_DEFAULT
        {
            get { return doc1_default; }
            set
            {
                if (doc1_default == value) return;
                doc1_default = value;
                RaisePropertyChanged(nameof(JW_DOC1_DEFAULT));
                // Same scale as DOC2.
                DOC1 =  doc1_default * 0.4 / 512 * 1000;
            }
        }

        /// <summary>
        /// 过充查询
        /// </summary>
        private int coc_default;
        public int JW_COC_DEFAULT
        {
            get { return coc_default; }
            set
            {
                if (coc_default == value) return;
                coc_default = value;
                RaisePropertyChanged(nameof(JW_COC_DEFAULT));
                // Same 0.78125-per-step scale as DOC1 and DOC2 but negated, so raw 256 gives -200.
                COC = -(coc_default * 0.4 / 512) * 1000;
            }
        }




        /// <summary>
        /// NonSerialized on the event's backing field keeps subscribers out of binary serialisation
        /// of the object.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means an unsubscribe on another thread between
            // the null check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
