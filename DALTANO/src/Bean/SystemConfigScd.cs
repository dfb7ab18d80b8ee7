/*
 * Splits a 16-bit integer into four 4-bit fields and packs them back, exposing each field as a
 * property that raises PropertyChanged only when its value changes. 解析 fills the properties from
 * an integer, lowest nibble first, and GetValue rebuilds the integer from them. While every
 * property stays within 0–15 the two are inverses: 0x1234 parses to Bit0_3=4, Bit4_7=3, Bit8_11=2,
 * Bit12_15=1 and packs back to 0x1234.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace DALTANO.Bean
{
    public class SystemConfigScd: INotifyPropertyChanged
    {
        /// <summary>
        /// Each backing field holds one nibble, so GetValue returns the original integer only when
        /// it is within 0–15.
        /// </summary>
        private int bit0_3;
        private int bit4_7;
        private int bit8_11;
        private int bit12_15;

        /// <summary>
        /// The attribute targets the event's compiler-generated backing field, so field-based
        /// serialization leaves subscribers out.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public int Bit0_3
        {
            get
            {
                return this.bit0_3;
            }
            set
            {
                // An equal value returns early, so rewriting the same nibble raises no event.
                if (this.bit0_3 == value)
                    return;
                this.bit0_3 = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Bit0_3)));
            }
        }
        public int Bit4_7 {
            get
            {
                return this.bit4_7;
            }
            set
            {
                if (this.bit4_7 == value)
                    return;
                this.bit4_7 = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Bit4_7)));
            }
        }
        public int Bit8_11 {
            get
            {
                return this.bit8_11;
            }
            set
            {
                if (this.bit8_11 == value)
                    return;
                this.bit8_11 = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Bit8_11)));
            }
        }
        public int Bit12_15 {
            get
            {
                return this.bit12_15;
            }
            set
            {
                if (this.bit12_15 == value)
                    return;
                this.bit12_15 = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Bit12_15)));
            }
        }

        public void 解析(int value)
        {
            // Digits are padded to 16 and reversed so index i holds bit i. A negative input yields
            // 32 digits and input above 0xFFFF yields more than 16, but only the first 16 (bits
            // 0–15) are read.
            var full = new string(Convert.ToString(value, 2).PadLeft(16, '0').ToArray().Reverse().ToArray());
            var subStr = full.Substring(0, 4);
            // Each slice is reversed back to most-significant-first for base-2 parsing; for
            // 0x1234, bits 0–3 read "0010" and reverse to "0100", which is 4.
            Bit0_3 = Convert.ToInt32(new string(subStr.ToArray().Reverse().ToArray()), 2);

            subStr = full.Substring(4, 4);
            Bit4_7 = Convert.ToInt32(new string(subStr.ToArray().Reverse().ToArray()), 2);

            subStr = full.Substring(8, 4);
            Bit8_11 = Convert.ToInt32(new string(subStr.ToArray().Reverse().ToArray()), 2);

            subStr = full.Substring(12, 4);
            Bit12_15 = Convert.ToInt32(new string(subStr.ToArray().Reverse().ToArray()), 2);
        }

        public int GetValue()
        {
            // The fields are not masked, so a property above 15 overlaps the next field's bits.
            return Bit12_15 << 12 | Bit8_11 << 8 | Bit4_7 << 4 | Bit0_3;
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // The local copy keeps an unsubscribe on another thread from nulling the delegate
            // between the check and the call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, eventArgs);
        }
    }
}
