/*
 * Unpacks a 16-bit configuration word into bound properties and packs them back. Each of the three
 * classes splits the word into its own set of bit fields: single bits plus two-bit groups, two-
 * and four-bit groups, or four nibbles. 解析 turns the integer into a binary string and reverses it
 * so that string index i holds bit i, then assigns each slice to a property; GetValue shifts the
 * properties back into place and ORs them together. Every property setter skips equal values and
 * otherwise raises PropertyChanged with the property's name, so parsing a new word notifies only
 * the fields that changed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
#pragma warning disable 618

namespace DALTANO.Bean
{
    /// <summary>
    ///  热压机系统配置
    /// </summary>
    public class SystemConfigCtrl : INotifyPropertyChanged
    {
        #region 属性
        /// <summary>
        /// Single-bit fields hold 0 or 1; 解析 only ever writes those, and GetValue depends on them
        /// staying there, since a value of 2 would shift into the next bit up.
        /// </summary>
        public int Bit0
        {
            get => _Bit0;
            set
            {
                if (_Bit0 == value) return;
                _Bit0 = value;
                RaisePropertyChanged(() => this.Bit0);
            }
        }

        public int Bit1
        {
            get => _Bit1;
            set
            {
                if (_Bit1 == value) return;
                _Bit1 = value;
                RaisePropertyChanged(() => this.Bit1);
            }
        }

        public int Bit2
        {
            get => _Bit2;
            set
            {
                if (_Bit2 == value) return;
                _Bit2 = value;
                RaisePropertyChanged(() => this.Bit2);
            }
        }

        public int Bit3
        {
            get => _Bit3;
            set
            {
                if (_Bit3 == value) return;
                _Bit3 = value;
                RaisePropertyChanged(() => this.Bit3);
            }
        }

        public int Bit4
        {
            get => _Bit4;
            set
            {
                if (_Bit4 == value) return;
                _Bit4 = value;
                RaisePropertyChanged(() => this.Bit4);
            }
        }

        public int Bit5
        {
            get => _Bit5;
            set
            {
                if (_Bit5 == value) return;
                _Bit5 = value;
                RaisePropertyChanged(() => this.Bit5);
            }
        }

        /// <summary>
        /// Two-bit field holding bits 6 and 7 as a number from 0 to 3, with bit 7 as the high bit;
        /// a word with both bits set gives 3.
        /// </summary>
        public int Bit6_7
        {
            get => _Bit6_7;
            set
            {
                if (_Bit6_7 == value) return;
                _Bit6_7 = value;
                RaisePropertyChanged(() => this.Bit6_7);
            }
        }

        /// <summary>
        /// Same two-bit layout for bits 8 and 9, bit 9 being the high bit.
        /// </summary>
        public int Bit8_9
        {
            get => _Bit8_9;
            set
            {
                if (_Bit8_9 == value) return;
                _Bit8_9 = value;
                RaisePropertyChanged(() => this.Bit8_9);
            }
        }

        public int Bit10
        {
            get => _Bit10;
            set
            {
                if (_Bit10 == value) return;
                _Bit10 = value;
                RaisePropertyChanged(() => this.Bit10);
            }
        }

        public int Bit11
        {
            get => _Bit11;
            set
            {
                if (_Bit11 == value) return;
                _Bit11 = value;
                RaisePropertyChanged(() => this.Bit11);
            }
        }

        public int Bit12
        {
            get => _Bit12;
            set
            {
                if (_Bit12 == value) return;
                _Bit12 = value;
                RaisePropertyChanged(() => this.Bit12);
            }
        }

        /// <summary>
        /// Bits 13 and 14 have no property here, so 解析 drops them and GetValue always returns them
        /// as 0.
        /// </summary>
        public int Bit15
        {
            get => _Bit15;
            set
            {
                if (_Bit15 == value) return;
                _Bit15 = value;
                RaisePropertyChanged(() => this.Bit15);
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// Reads the low 16 bits of value into the properties in bit order, raising PropertyChanged
        /// for each field whose value differs. Example: 0x0341 (833) has bits 0, 6, 8 and 9 set,
        /// giving Bit0 = 1, Bit6_7 = 1, Bit8_9 = 3 and 0 for the rest.
        /// </summary>
        public void 解析(int value)
        {
            // PadLeft ensures at least 16 characters, so Substring(15, 1) stays in range for small
            // values; a negative value already yields 32 characters and is left unpadded.
            string str = Convert.ToString(value, 2).PadLeft(16, '0');//2进制转换为字符串，并补足为16位
            // After reversal index 0 is the least significant bit, which is why each property is
            // read at the index equal to its bit number; bits above 15 land past index 15 and are
            // ignored.
            str = new string(str.Reverse().ToArray());//将字符串反转以解析业务配置
            Bit0 = Convert.ToInt32(str.Substring(0, 1));
            Bit1 = Convert.ToInt32(str.Substring(1, 1));
            Bit2 = Convert.ToInt32(str.Substring(2, 1));
            Bit3 = Convert.ToInt32(str.Substring(3, 1));
            Bit4 = Convert.ToInt32(str.Substring(4, 1));
            Bit5 = Convert.ToInt32(str.Substring(5, 1));

            //先取出并反转之后再赋值。。。。
            string slice = str.Substring(6, 2);
            // The slice is in low-to-high order, so reversing it puts bit 7 first before parsing
            // as base 2: bit 6 alone reads "10", becomes "01" and gives 1, while bit 7 alone gives
            // 2.
            Bit6_7 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            slice = str.Substring(8, 2);
            Bit8_9 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            Bit10 = Convert.ToInt32(str.Substring(10, 1));
            Bit11 = Convert.ToInt32(str.Substring(11, 1));
            Bit12 = Convert.ToInt32(str.Substring(12, 1));
            Bit15 = Convert.ToInt32(str.Substring(15, 1));
        }

        /// <summary>
        /// Shifts each field to its lowest bit and ORs the results; shift binds tighter than |, so
        /// no parentheses are needed. A round trip through 解析 returns the same word except bits 13,
        /// 14 and above 15, which come back 0. A field out of range overlaps its neighbour, e.g.
        /// Bit6_7 = 4 sets bit 8.
        /// </summary>
        public int GetValue()
        {
            return
                this.Bit15 << 15 |
                this.Bit12 << 12 |
                this.Bit11 << 11 |
                this.Bit10 << 10 |
                this.Bit8_9 << 8 |
                this.Bit6_7 << 6 |
                this.Bit5 << 5 |
                this.Bit4 << 4 |
                this.Bit3 << 3 |
                this.Bit2 << 2 |
                this.Bit1 << 1 | this.Bit0;
        }
        #endregion

        #region 事件
        /// <summary>
        /// Targets the event's backing delegate field, so subscribers are left out if the object is
        /// serialized.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }

        /// <summary>
        /// Takes the name from the lambda body, which must be a plain member access such as ()
        /// =&gt; this.Bit0; any other expression shape fails the cast.
        /// </summary>
        private void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(((MemberExpression)propertyExpression.Body).Member.Name));
        }
        #endregion

        #region 字段
        private int _Bit0;

        private int _Bit1;

        private int _Bit2;

        private int _Bit3;

        private int _Bit4;

        private int _Bit5;

        private int _Bit6_7;

        private int _Bit8_9;

        private int _Bit10;

        private int _Bit11;

        private int _Bit12;

        private int _Bit15;
        #endregion
    }

    /// <summary>
    /// Splits the word into four two-bit fields for bits 0 to 7 and two four-bit fields for bits 8
    /// to 15, covering all 16 bits with no gaps.
    /// </summary>
    public class SystemConfigOther : INotifyPropertyChanged
    {
        #region 属性
        /// <summary>
        /// Two-bit properties hold 0 to 3 and four-bit ones 0 to 15; a larger value overlaps the
        /// next field when GetValue packs it.
        /// </summary>
        public int Bit0_1
        {
            get => _Bit0_1;

            set
            {
                if (_Bit0_1 == value) return;
                _Bit0_1 = value;
                RaisePropertyChanged(() => this.Bit0_1);
            }
        }

        public int Bit2_3
        {
            get => _Bit2_3;

            set
            {
                if (_Bit2_3 == value) return;
                _Bit2_3 = value;
                RaisePropertyChanged(() => this.Bit2_3);
            }
        }

        public int Bit4_5
        {
            get => _Bit4_5;

            set
            {
                if (_Bit4_5 == value) return;
                _Bit4_5 = value;
                RaisePropertyChanged(() => this.Bit4_5);
            }
        }

        public int Bit6_7
        {
            get => _Bit6_7;

            set
            {
                if (_Bit6_7 == value) return;
                _Bit6_7 = value;
                RaisePropertyChanged(() => this.Bit6_7);
            }
        }

        public int Bit8_11
        {
            get => _Bit8_11;

            set
            {
                if (_Bit8_11 == value) return;
                _Bit8_11 = value;
                RaisePropertyChanged(() => this.Bit8_11);
            }
        }

        public int Bit12_15
        {
            get => _Bit12_15;

            set
            {
                if (_Bit12_15 == value) return;
                _Bit12_15 = value;
                RaisePropertyChanged(() => this.Bit12_15);
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// Because the six fields cover every bit, 解析 followed by GetValue returns the low 16 bits
        /// unchanged: 0xF0C5 gives Bit0_1 = 1, Bit2_3 = 1, Bit4_5 = 0, Bit6_7 = 3, Bit8_11 = 0,
        /// Bit12_15 = 15 and packs back to 0xF0C5.
        /// </summary>
        public int GetValue()
        {
            return
                this.Bit12_15 << 12 |
                this.Bit8_11 << 8 |
                this.Bit6_7 << 6 |
                this.Bit4_5 << 4 |
                this.Bit2_3 << 2 |
                this.Bit0_1;
        }

        /// <summary>
        /// Each slice comes out in low-to-high order and is reversed back so the field's highest
        /// bit is parsed first.
        /// </summary>
        public void 解析(int value)
        {
            //左补齐16位
            string str = new string(Convert.ToString(value, 2).PadLeft(16, '0').Reverse().ToArray());

            string slice = str.Substring(0, 2);
            Bit0_1 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            slice = str.Substring(2, 2);
            Bit2_3 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            slice = str.Substring(4, 2);
            Bit4_5 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            slice = str.Substring(6, 2);
            Bit6_7 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            // For 0x0A00, indices 8 to 11 read "0101", which reverses to "1010" and gives 10.
            slice = str.Substring(8, 4);
            Bit8_11 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            slice = str.Substring(12, 4);
            Bit12_15 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);
        }
        #endregion

        #region 事件
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }

        private void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(((MemberExpression)propertyExpression.Body).Member.Name));
        }
        #endregion

        #region 字段
        private int _Bit0_1;

        private int _Bit2_3;

        private int _Bit4_5;

        private int _Bit6_7;

        private int _Bit8_11;

        private int _Bit12_15;
        #endregion
    }

    /// <summary>
    /// Splits the word into four nibbles, so each property is one hexadecimal digit of the value,
    /// lowest digit first.
    /// </summary>
    public class SystemConfigDoc : INotifyPropertyChanged
    {
        #region 属性
        public int Bit0_3
        {
            get => _Bit0_3;

            set
            {
                if (_Bit0_3 == value) return;
                _Bit0_3 = value;
                RaisePropertyChanged(() => this.Bit0_3);
            }
        }

        public int Bit4_7
        {
            get => _Bit4_7;

            set
            {
                if (_Bit4_7 == value) return;
                _Bit4_7 = value;
                RaisePropertyChanged(() => this.Bit4_7);
            }
        }

        public int Bit8_11
        {
            get => _Bit8_11;

            set
            {
                if (_Bit8_11 == value) return;
                _Bit8_11 = value;
                RaisePropertyChanged(() => this.Bit8_11);
            }
        }

        public int Bit12_15
        {
            get => _Bit12_15;

            set
            {
                if (_Bit12_15 == value) return;
                _Bit12_15 = value;
                RaisePropertyChanged(() => this.Bit12_15);
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// For example 0x1234 yields Bit0_3 = 4, Bit4_7 = 3, Bit8_11 = 2 and Bit12_15 = 1; the
        /// lowest nibble is assigned first, so PropertyChanged events arrive in that order.
        /// </summary>
        public void 解析(int value)
        {
            //左补齐16位
            string str = new string(Convert.ToString(value, 2).PadLeft(16, '0').Reverse().ToArray());

            string slice = str.Substring(0, 4);
            Bit0_3 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            slice = str.Substring(4, 4);
            Bit4_7 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            slice = str.Substring(8, 4);
            Bit8_11 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);

            slice = str.Substring(12, 4);
            Bit12_15 = Convert.ToInt32(new string(slice.Reverse().ToArray()), 2);
        }

        /// <summary>
        /// With every property in 0 to 15 this is the exact inverse of 解析 for the low 16 bits.
        /// </summary>
        public int GetValue()
        {
            return
                this.Bit12_15 << 12 |
                this.Bit8_11 << 8 |
                this.Bit4_7 << 4 |
                this.Bit0_3;
        }
        #endregion

        #region 事件
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }

        private void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(((MemberExpression)propertyExpression.Body).Member.Name));
        }
        #endregion

        #region 字段
        private int _Bit0_3;

        private int _Bit4_7;

        private int _Bit8_11;

        private int _Bit12_15;
        #endregion
    }
}
