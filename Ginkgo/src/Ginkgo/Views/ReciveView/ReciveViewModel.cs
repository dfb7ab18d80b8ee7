/*
 * Backs the receive log view, turning incoming data, info and error entries into LogRecord items
 * in a bindable collection, newest first. AddLog renders a data packet's buffer as hex or ASCII
 * according to ReciveTextIsHex before logging it. DataToHex and DataToAscii later re-render the
 * selected record from its stored buffer. ShowTime and ShowSend are plain display flags for the
 * view.
 */
using System.Windows.Controls;
using System.Text;

using Stylet;

using Ginkgo.Bean;
using Comm;

namespace Ginkgo.Views.ReciveView
{
    public class ReciveViewModel : Screen
    {
        private BindableCollection<LogRecord> _records = new BindableCollection<LogRecord>();

        public BindableCollection<LogRecord> Records
        {
            get { return _records; }
            set
            {
                if (Equals(Records, value)) return;
                _records = value;
                OnPropertyChanged("Records");
            }
        }

        private LogRecord _curRecord;

        public LogRecord CurRecord
        {
            get { return _curRecord; }
            set
            {
                if (Equals(_curRecord, value)) return;
                _curRecord = value;
                OnPropertyChanged("CurRecord");
            }
        }

        private bool _showTime = true;

        public bool ShowTime
        {
            get { return _showTime; }
            set
            {
                if (_showTime == value) return;
                _showTime = value;
                OnPropertyChanged("ShowTime");
            }
        }

        private bool _showSend;

        public bool ShowSend
        {
            get { return _showSend; }
            set
            {
                if (_showSend == value) return;
                _showSend = value;
                OnPropertyChanged("ShowSend");
            }
        }

        private bool _reciveTextIsHex;

        public bool ReciveTextIsHex
        {
            get { return _reciveTextIsHex; }
            set
            {
                if (_reciveTextIsHex == value) return;
                _reciveTextIsHex = value;
                OnPropertyChanged("ReciveTextIsHex");
            }
        }

        private ListView _list;

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // Finds the list control by its XAML name once the view exists. The cast assumes the
            // attached view is a ReciveView.
            _list = (base.View as ReciveView).FindName("_Records") as ListView;
        }

        /// <summary>
        /// Inserting at index 0 keeps the newest record at the top of the list.
        /// </summary>
        public void AddRecords(LogRecord lr)
        {
            this.Records.Insert(0, lr);
        }

        public void Clear()
        {
            this.Records.Clear();
        }

        public void DataToHex()
        {
            // Without a selected record nothing changes. Error and info records keep their text
            // as is, since they have no buffer to render; an already hex record is left alone.
            if (CurRecord == null || CurRecord.ST == StrType.Hex || CurRecord.IsErr || CurRecord.Type == DataType.Info) return;
            CurRecord.Data = DataConvertUtils.byteToHexStr(CurRecord.Buff.ToArray());
            CurRecord.ST = StrType.Hex;
        }

        /// <summary>
        /// Info records are created as Ascii and DataToHex never converts them, so the Ascii check
        /// already skips them. Decoding uses Encoding.ASCII, so any byte above 127 comes out as
        /// '?'.
        /// </summary>
        public void DataToAscii()
        {
            if (CurRecord == null || CurRecord.ST == StrType.Ascii || CurRecord.IsErr) return;
            CurRecord.Data = Encoding.ASCII.GetString(CurRecord.Buff.ToArray());
            CurRecord.ST = StrType.Ascii;
        }

        /// <summary>
        /// Error packets are logged with their existing text. For any other packet, Data is
        /// overwritten on the caller's own object before the record copies it. For example, a
        /// buffer of 0x41, 0x42 in ASCII mode becomes "AB".
        /// </summary>
        public void AddLog(BaseData data)
        {
            if (data.IsErr)
            {
                this.AddRecords(LogRecord.CreateErrRecord(data.Data));
                return;
            }
            if (this.ReciveTextIsHex)
            {
                data.Data = DataConvertUtils.byteToHexStr(data.Buff.ToArray());
            }
            else
            {
                data.Data = Encoding.ASCII.GetString(data.Buff.ToArray());
            }
            // The same flag that chose the conversion is read again, so the record's StrType
            // always matches the text it holds.
            StrType st = this.ReciveTextIsHex ? StrType.Hex : StrType.Ascii;

            this.AddRecords(LogRecord.CreatRecord(data, st));
        }

        public void AddInfo(string info)
        {
            this.AddRecords(LogRecord.CreateInfoRecord(info));
        }

        public void AddErr(string err)
        {
            this.AddRecords(LogRecord.CreateErrRecord(err));
        }

        /// <summary>
        /// Add appends at the end instead of the top, so these entries sit below everything later
        /// inserted through AddRecords.
        /// </summary>
        public void AddPreInfoLog(string info)
        {
            this.Records.Add(LogRecord.CreateInfoRecord(info));
        }

        public void AddPreErrLog(string info)
        {
            this.Records.Add(LogRecord.CreateErrRecord(info));
        }

        public void Scroll()
        {
        }
    }
}
