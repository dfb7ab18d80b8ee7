/*
 * Replays a file line by line over the event aggregator. SelectedFile lets the user pick a file
 * and loads it on a background task into SendDatas, then sets DataCount and resets ProgressValue.
 * UploadData toggles a DispatcherTimer, and each tick publishes the line at ProgressValue wrapped
 * as "BMS:" + line + "$" under this view's ControlID. Advancing the position is left to
 * UpdateProgressValue, which stops the timer once every line has been sent. IsUploading and
 * DataCount raise notifications for the dependent CanSelectedFile, EditEnable and CanUploadData
 * properties, so bound controls enable and disable with them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Microsoft.Win32;

using Stylet;

using Ginkgo.Bean;

namespace Ginkgo.Views.SendView
{
    public class SimulationDataViewModel : Screen
    {
        private string _controlID;

        public string ControlID
        {
            get { return _controlID; }
            set
            {
                if (string.Equals(_controlID, value, StringComparison.Ordinal)) return;
                _controlID = value;
                OnPropertyChanged("ControlID");
            }
        }

        private IEventAggregator eventAggregator;
        private DispatcherTimer timer;

        public SimulationDataViewModel(IEventAggregator eventAggregator)
        {
            // A random, hyphen-free GUID, distinct per instance, identifies the messages this view
            // publishes.
            this.ControlID = Guid.NewGuid().ToString("N");
            this.eventAggregator = eventAggregator;
            timer = new DispatcherTimer();
            // Each tick publishes one line. The timer is started and stopped only by UploadData
            // and UpdateProgressValue.
            timer.Tick += new EventHandler(timer_Tick);
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        public void SendData()
        {
            // Publishes a message with empty text under this view's ID.
            Ginkgo.Bean.SendData msg = new Ginkgo.Bean.SendData(this.ControlID, "");
            this.eventAggregator.Publish(msg);
        }

        private string _dataFile;

        public string DataFile
        {
            get { return _dataFile; }
            set
            {
                if (string.Equals(_dataFile, value, StringComparison.Ordinal)) return;
                _dataFile = value;
                OnPropertyChanged("DataFile");
            }
        }

        private Visibility _showLoading = Visibility.Hidden;
        public Visibility ShowLoading
        {
            get { return _showLoading; }
            set
            {
                if (_showLoading == value) return;
                _showLoading = value;
                OnPropertyChanged("ShowLoading");
            }
        }

        private BindableCollection<SimulationGpsData> _sendDatas = new BindableCollection<SimulationGpsData>();

        public BindableCollection<SimulationGpsData> SendDatas
        {
            get { return _sendDatas; }
            set
            {
                if (Equals(SendDatas, value)) return;
                _sendDatas = value;
                OnPropertyChanged("SendDatas");
            }
        }

        /// <summary>
        /// 是否可以选择文件
        /// </summary>
        public bool CanSelectedFile
        {
            get
            {
                return !IsUploading;
            }
        }


        /// <summary>
        /// 选择数据文件
        /// </summary>
        public void SelectedFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "数据文件|*.dat|所有文件|*.*"; ;
            // ShowDialog returns a nullable bool, which is true only when the user confirmed a
            // file.
            if (dialog.ShowDialog().Value == true)
            {
                DataFile = dialog.FileName;
                // The file is read off the UI thread so a large file does not freeze the window.
                // ShowLoading stays visible while it runs.
                Task.Run(() =>
                {
                    FileToDatas();
                });

            }
        }

        /// <summary>
        /// 把数据文件转换为一个包含要发送的数据的集合
        /// </summary>
        private void FileToDatas()
        {
            this.ShowLoading = Visibility.Visible;
            System.IO.StreamReader stream = null;
            try
            {
                stream = new System.IO.StreamReader(this.DataFile);
                // Lines from any earlier file are dropped, so the collection ends up holding only
                // this file's lines.
                SendDatas.Clear();
                while (true)
                {
                    // ReadLine returns null only at the end of the stream. A blank line yields ""
                    // and still becomes a record, so a three-line file whose last line is blank
                    // gives three records.
                    string data = stream.ReadLine();
                    if (data == null) break;
                    SimulationGpsData sd = new SimulationGpsData();
                    sd.Data = data;
                    SendDatas.Add(sd);
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be read leaves no lines to replay.
                SendDatas.Clear();
                Execute.OnUIThread(() => MessageBox.Show(ex.Message));
            }
            finally
            {
                // Closing in finally releases the file whether reading succeeded or threw. The
                // stream is null only when opening the file itself failed.
                stream?.Close();
            }
            // Setting the count also refreshes CanUploadData; an empty file leaves upload
            // disabled. A new file is replayed from its first line.
            this.DataCount = SendDatas.Count;
            this.ProgressValue = 0;
            this.ShowLoading = Visibility.Hidden;
        }

        /// <summary>
        /// UploadData reads this as seconds, so the default of 20 sends one line every 20 seconds.
        /// </summary>
        private int _interval = 20;

        public int Interval
        {
            get { return _interval; }
            set
            {
                if (_interval == value) return;
                _interval = value;
                OnPropertyChanged("Interval");
            }
        }

        public bool EditEnable
        {
            get
            {
                return !this.IsUploading;
            }
        }

        private bool _isUploading;

        public bool IsUploading
        {
            get { return _isUploading; }
            set
            {
                if (_isUploading == value) return;
                _isUploading = value;
                // The getters of CanSelectedFile and EditEnable just read IsUploading, so they
                // must be announced here for bound controls to update.
                OnPropertyChanged("CanSelectedFile");
                OnPropertyChanged("EditEnable");
                OnPropertyChanged("IsUploading");
            }
        }

        private int _dataCount;

        public int DataCount
        {
            get { return _dataCount; }
            set
            {
                if (_dataCount == value) return;
                _dataCount = value;
                // Stylet ties a Can-prefixed property to the action of the same name. Announcing
                // CanUploadData on every count change is what enables or disables the UploadData
                // button.
                OnPropertyChanged("CanUploadData");
                OnPropertyChanged("DataCount");
            }
        }

        private int _progressValue;

        public int ProgressValue
        {
            get { return _progressValue; }
            set
            {
                if (_progressValue == value) return;
                _progressValue = value;
                OnPropertyChanged("ProgressValue");
            }
        }

        /// <summary>
        /// True exactly when at least one line is loaded.
        /// </summary>
        public bool CanUploadData
        {
            get
            {
                if (this.DataCount > 0) return true;
                return false;
            }
        }


        /// <summary>
        /// Works as a start/stop toggle. Stopping a running replay keeps its position, so the next
        /// start resumes at the same line.
        /// </summary>
        public void UploadData()
        {
            if (IsUploading)
            {
                this.timer.Stop();
            }
            else
            {
                // Interval is reread on every start, so a value edited while stopped takes effect.
                timer.Interval = TimeSpan.FromSeconds(this.Interval);
                // A finished replay starts again from the first line.
                if (ProgressValue >= DataCount) ProgressValue = 0;
                this.timer.Start();
            }
            this.IsUploading = !IsUploading;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // ProgressValue indexes the next line to send. It stays below DataCount while the
            // timer runs because UpdateProgressValue stops the timer when the index reaches the
            // count. With 3 lines, ticks send indexes 0, 1 and 2 as the index moves to 1, 2 and 3,
            // and at 3 the replay stops.
            string data = "BMS:" + this.SendDatas[ProgressValue].Data + "$";
            Ginkgo.Bean.SendData msg = new Ginkgo.Bean.SendData(this.ControlID, data);
            eventAggregator.Publish(msg);
        }

        /// <summary>
        /// Moves to the next line. Reaching DataCount ends the replay and clears IsUploading, which
        /// re-enables file selection and editing.
        /// </summary>
        public void UpdateProgressValue()
        {
            ProgressValue++;
            if (ProgressValue >= DataCount)
            {
                IsUploading = false;
                this.timer.Stop();
            }
        }
    }
}
