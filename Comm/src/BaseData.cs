/*
 * Holds one communication record as bindable state. The status code, raw bytes, text content,
 * error flag and data type raise PropertyChanged only when their setters receive a different
 * value, while the public fields change without notice. DataHex is a read-only hex view of the
 * bytes, so replacing Buff also announces DataHex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Comm
{
    public class BaseData : INotifyPropertyChanged
    {
        public uint   lmAddr;

        public int    code;
        private CommCode _code;
        private List<byte> _buff = new List<byte>();
        private string _data = string.Empty;
        public int    rAddr;
        public int    data;
        private bool _isErr;
        private DataType _type = DataType.I;

        /// <summary>
        /// The field target keeps the compiler-generated delegate field out of binary
        /// serialization, so subscribers are not serialized with the record.
        /// </summary>
        [field:NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 状态码
        /// </summary>
        public CommCode Code
        {
            get { return _code; }
            set
            {
                if (_code == value) return;
                _code = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 数据Buff
        /// </summary>
        public List<byte> Buff
        {
            get { return _buff; }
            set
            {
                // Lists compare by reference here, so adding to or clearing the current list
                // raises nothing, and DataHex bindings stay stale until a different list instance
                // is assigned.
                if (Equals(Buff, value)) return;
                _buff = value;
                OnPropertyChanged(nameof(DataHex));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 数据内容
        /// </summary>
        public string Data
        {
            get { return _data; }
            set
            {
                // With ordinal comparison, values that differ only in letter case still count as a
                // change.
                if (string.Equals(_data, value, StringComparison.Ordinal)) return;
                _data = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilt from a fresh array copy of Buff on every read; it has no setter and is only
        /// announced from the Buff setter.
        /// </summary>
        public string DataHex => DataConvertUtils.byteToHexStr(Buff.ToArray());

        /// <summary>
        /// 是否是错误类型的数据
        /// </summary>
        public bool IsErr
        {
            get { return _isErr; }
            set
            {
                if (_isErr == value) return;
                _isErr = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 数据类型
        /// </summary>
        public DataType Type
        {
            get { return _type; }
            set
            {
                if (_type == value) return;
                _type = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the change of the property the expression names, e.g. () => Data.
        /// </summary>
        protected void NotifyOfPropertyChange<T>(Expression<Func<T>> property)
        {
            // The expression body must be a plain member access such as () => Data; any other
            // shape fails this cast with InvalidCastException.
            OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }
}
