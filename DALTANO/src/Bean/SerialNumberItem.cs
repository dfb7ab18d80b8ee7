/*
 * Holds the data kept for one serial number and runs a timeout timer for it. Every property setter
 * compares with the stored value, strings ordinally, and raises PropertyChanged only on a change.
 * A DispatcherTimer, set up in the constructor with a 30-second interval, raises TimeOut and
 * counts it in TimeOutCount on each tick; once five timeouts are counted, the next tick sets CanDo
 * to false and stops the timer. Callers start or restart the countdown with StartTimer and end it
 * with StopTimer.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Windows.Threading;
#pragma warning disable 618
#pragma warning disable 649 

namespace DALTANO.Bean
{
    /// <summary>
    /// New instances start with Id 1, CanDo true and both counters at 0.
    /// </summary>
    public class SerialNumberItem : INotifyPropertyChanged
    {
        #region 字段
        /// <summary>
        /// SN
        /// </summary>
        private string _SerialNumber;
        /// <summary>
        /// 产品工序
        /// </summary>
        private Step _Step;
        /// <summary>
        /// 当前A0标准
        /// </summary>
        private string _A0;
        /// <summary>
        /// 当前工站
        /// </summary>
        private string _State;
        /// <summary>
        /// A1内容
        /// </summary>
        private string _A1;
        /// <summary>
        /// A2内容
        /// </summary>
        private string _A2;
        /// <summary>
        /// 站位Id
        /// </summary>
        private int _Id = 1;
        /// <summary>
        /// A3内容
        /// </summary>
        private string _A3;
        /// <summary>
        /// 能否执行
        /// </summary>
        private bool _CanDo = true;
        /// <summary>
        /// 超时次数
        /// </summary>
        private int _TimeOutCount;
        /// <summary>
        /// 失败次数
        /// </summary>
        private int _FailCount;
        /// <summary>
        /// 备注
        /// </summary>
        private string _Remark;
        #endregion

        #region 属性
        /// <summary>
        /// SN
        /// </summary>
        public string SerialNumber
        {
            get => _SerialNumber;
            set
            {
                // Ordinal comparison means strings differing only in case still count as a change;
                // two nulls compare equal and raise nothing.
                if (string.Equals(_SerialNumber, value, StringComparison.Ordinal)) return;
                _SerialNumber = value;
                RaisePropertyChanged(() => this.SerialNumber);
            }
        }

        /// <summary>
        /// 产品工序
        /// </summary>
        public Step Step
        {
            get => _Step;
            set
            {
                if (_Step == value) return;
                _Step = value;
                RaisePropertyChanged(() => this.Step);
            }
        }

        /// <summary>
        /// 当前A0标准
        /// </summary>
        public string A0
        {
            get => _A0;
            set
            {
                if (string.Equals(_A0, value, StringComparison.Ordinal)) return;
                _A0 = value;
                RaisePropertyChanged(() => this.A0);
            }
        }

        /// <summary>
        /// 当前工站
        /// </summary>
        public string State
        {
            get => _State;
            set
            {
                if (string.Equals(_State, value, StringComparison.Ordinal)) return;
                _State = value;
                RaisePropertyChanged(() => this.State);
            }
        }

        /// <summary>
        /// A1内容
        /// </summary>
        public string A1
        {
            get => _A1;
            set
            {
                if (string.Equals(_A1, value, StringComparison.Ordinal)) return;
                _A1 = value;
                RaisePropertyChanged(() => this.A1);
            }
        }

        /// <summary>
        /// A2内容
        /// </summary>
        public string A2
        {
            get => _A2;
            set
            {
                if (string.Equals(_A2, value, StringComparison.Ordinal)) return;
                _A2 = value;
                RaisePropertyChanged(() => this.A2);
            }
        }

        /// <summary>
        /// 站位Id
        /// </summary>
        public int Id
        {
            get => _Id;
            set
            {
                if (_Id == value) return;
                _Id = value;
                RaisePropertyChanged(() => this.Id);
            }
        }

        /// <summary>
        /// A3内容
        /// </summary>
        public string A3
        {
            get => _A3;
            set
            {
                if (string.Equals(_A3, value, StringComparison.Ordinal)) return;
                _A3 = value;
                RaisePropertyChanged(() => this.A3);
            }
        }

        /// <summary>
        /// 能否执行
        /// </summary>
        public bool CanDo
        {
            get => _CanDo;
            set
            {
                if (_CanDo == value) return;
                _CanDo = value;
                RaisePropertyChanged(() => this.CanDo);
            }
        }

        /// <summary>
        /// 超时次数
        /// </summary>
        public int TimeOutCount
        {
            get => _TimeOutCount;
            set
            {
                if (_TimeOutCount == value) return;
                _TimeOutCount = value;
                RaisePropertyChanged(() => this.TimeOutCount);
            }
        }

        /// <summary>
        /// 失败次数
        /// </summary>
        public int FailCount
        {
            get => _FailCount;
            set
            {
                if (_FailCount == value) return;
                _FailCount = value;
                RaisePropertyChanged(() => this.FailCount);
            }
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark
        {
            get => _Remark;
            set
            {
                if (string.Equals(_Remark, value, StringComparison.Ordinal)) return;
                _Remark = value;
                RaisePropertyChanged(() => this.Remark);
            }
        }
        #endregion

        #region 事件
        /// <summary>
        /// Raised from the tick handler with this item as argument, on the dispatcher of the thread
        /// that constructed the item, since the timer is created in a field initializer.
        /// </summary>
        public event TimeOutDelegate TimeOut;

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

        #region 构造
        /// <summary>
        /// Setting SerialNumber through the property raises PropertyChanged before any handler can
        /// be attached. The tick handler is attached only here, so restarting the timer never adds
        /// a second handler; Tag copies the serial number given now and does not follow later
        /// changes to SerialNumber.
        /// </summary>
        public SerialNumberItem(string sn)
        {
            this.SerialNumber = sn;
            _outTimer.Tick += new EventHandler(_outTimer_Tick);
            _outTimer.Interval = new TimeSpan(0, 0, 30);
            _outTimer.Tag = sn;
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// With the default 30-second interval and counts starting at 0, ticks at 30 to 150 seconds
        /// raise TimeOut with TimeOutCount 1 to 5, and the tick at 180 seconds sees 5, sets CanDo
        /// false and stops. StartTimer does not reset TimeOutCount, so the limit counts across
        /// restarts unless a caller sets it back.
        /// </summary>
        private void _outTimer_Tick(object sender, EventArgs e)
        {
            if (this.TimeOutCount >= 5)
            {
                this.CanDo = false;
                StopTimer();
            }
            else
            {
                TimeOutCount++;
                // The count is raised before TimeOut fires, so handlers see the number of timeouts
                // including this one.
                TimeOut(this);
            }
        }
        #endregion

        #region PLC获取相关参数
        /// <summary>
        /// 定时器
        /// </summary>
        private DispatcherTimer _outTimer = new DispatcherTimer();

        /// <summary>
        /// Interval is in seconds and stays in effect for later calls to the parameterless
        /// StartTimer.
        /// </summary>
        public void StartTimer(int Interval)
        {
            _outTimer.Interval = new TimeSpan(0, 0, Interval);
            this.StartTimer();
        }
        /// <summary>
        /// 开启等待PC响应超时计时器
        /// </summary>
        public void StartTimer()
        {
            // Stopping a running timer first makes the full interval count from this call rather
            // than from the earlier start.
            if (_outTimer.IsEnabled)
            {
                _outTimer.Stop();
            }
            _outTimer.Start();
        }
        /// <summary>
        /// 关闭等待PC响应超时计时器
        /// </summary>
        public void StopTimer()
        {
            // Stopping leaves TimeOutCount and CanDo as they are, so a later start continues the
            // same count.
            _outTimer.Stop();
        }
        #endregion
    }
}
