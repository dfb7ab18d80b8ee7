/*
 * Wraps one entry of the receive log: a BaseData payload plus the moment it was logged, whether
 * its text is shown as hex or ASCII, and the brush it is drawn with. Each setter raises a change
 * notification only when the value actually differs, so bound views do not get redundant
 * refreshes. The three static factories stamp the current local time and fill the fields for
 * ordinary data, information and error entries. Error entries are drawn red and the others black.
 */
using System;
using System.Windows.Media;
using Comm;
using GinkgoControl;
using Stylet;

namespace Ginkgo.Bean
{
    public class LogRecord : BaseData
    {
        private SolidColorBrush _txetColor = Brushes.Black;

        public SolidColorBrush TxetColor
        {
            get => _txetColor;
            set
            {
                if (Equals(_txetColor, value)) return;
                _txetColor = value;
                NotifyOfPropertyChange(() => TxetColor);
            }
        }

        private DateTime _time;

        public DateTime Time
        {
            get => _time;
            set
            {
                if (Equals(_time, value)) return;
                _time = value;
                NotifyOfPropertyChange(() => Time);
            }
        }

        private StrType _strType;

        public StrType ST
        {
            get => _strType;
            set
            {
                if (_strType == value) return;
                _strType = value;
                NotifyOfPropertyChange(() => ST);
            }
        }


        /// <summary>
        /// Type, Data and Buff are copied from the source, so Data must already hold the text
        /// rendered in the format that st names. The caller does that conversion before calling.
        /// </summary>
        public static LogRecord CreatRecord(BaseData data, StrType st)
        {
            return new LogRecord
            {
                Time = DateTime.Now,
                Type = data.Type,
                Data = data.Data,
                Buff = data.Buff,
                ST = st,
                TxetColor = Brushes.Black
            };
        }

        public static LogRecord CreateInfoRecord(string info)
        {
            return new LogRecord
            {
                Time = DateTime.Now,
                Data = info,
                IsErr = false,
                ST = StrType.Ascii,
                TxetColor = Brushes.Black,
                Type = DataType.Info
            };
        }

        /// <summary>
        /// Only the message text is set here and no Buff is copied, so Data is all the content an
        /// error entry holds.
        /// </summary>
        public static LogRecord CreateErrRecord(string err)
        {
            return new LogRecord
            {
                Time = DateTime.Now,
                Data = err,
                IsErr = true,
                ST = StrType.Ascii,
                TxetColor = Brushes.Red
            };
        }
    }
}
