/*
 * Connects a receive view and an update view to a communication port. Outgoing text commands are
 * ASCII-encoded and sent through IComm, and incoming data is logged and then parsed. Replies are
 * processed on the UI dispatcher, split into BUPDATE frames, checked with a CRC, and routed by
 * their two-character command code to the update view; "sn:" replies refill the serial-number view
 * instead. Event-aggregator messages request sends or log lines, filtered by the update view's
 * ControlID. SetComm must be called before anything can be sent or received; until then 发送数据
 * reports that the port is not connected.
 */
using Comm;
using Ginkgo.Bean;
using Ginkgo.Views.ReciveView;
using GinkgoControl.Bean;
using GinkgoControl.Views.SearchView;
using DALTANO.Views;
using Stylet;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using static GinkgoControl.Bean.SendDataMsg;

namespace DALTANO.Pages
{
    /// <summary>
    /// Handles three event-aggregator message types. The constructor subscribes this instance, so
    /// the Handle methods run when those messages are published.
    /// </summary>
    public class TCPViewModel : Screen, IHandle<SendData>, IHandle<SendDataMsg>, IHandle<SerialNumberChangedMsg>
    {
        private ReciveViewModel _reciveView;

        public ReciveViewModel _ReciveView
        {
            get => _reciveView;
            set
            {
                if (Equals(_reciveView, value))
                {
                    return;
                }
                _reciveView = value;
                OnPropertyChanged(nameof(_ReciveView));
            }
        }

        private SerialNumberViewModel _snView;

        public SerialNumberViewModel _SnView
        {
            get => _snView;
            set
            {
                if (Equals(_snView, value))
                {
                    return;
                }
                _snView = value;
                OnPropertyChanged(nameof(_SnView));
            }
        }

        private RemoteUpdateViewModel _sendView;

        public RemoteUpdateViewModel _SendView
        {
            get => _sendView;
            set
            {
                if (Equals(_sendView, value))
                {
                    return;
                }
                _sendView = value;
                OnPropertyChanged(nameof(_SendView));
            }
        }

        private IComm _Comm;

        public IComm Comm
        {
            get => _Comm;
            set
            {
                if (Equals(_Comm, value))
                {
                    return;
                }
                _Comm = value;
                OnPropertyChanged(nameof(Comm));
            }
        }

        /// <summary>
        /// Handle(SendData) sends only while this is true; a reply containing "auth ok" sets it to
        /// true.
        /// </summary>
        public bool AuthOk = true;
        /// <summary>
        /// The key placed into the Auth and HEART packets.
        /// </summary>
        string auth;

        public TCPViewModel(ReciveViewModel reciveView, SerialNumberViewModel snView, RemoteUpdateViewModel sendView
            , IEventAggregator eventAggregator)
        {
            _ReciveView = reciveView;
            _SendView = sendView;
            _SnView = snView;
            eventAggregator.Subscribe(this);
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription when SetComm is called
        /// again with the same comm.
        /// </summary>
        public void SetComm(IComm comm)
        {
            this.Comm = comm;
            this.Comm.ReciveData -= MyReciveData;
            this.Comm.ReciveData += MyReciveData;
        }

        protected override void OnClose()
        {
            // Detaches the receive handler so the comm no longer calls into this closed screen.
            base.OnClose();

            if (Comm != null)
            {
                Comm.ReciveData -= MyReciveData;
            }
        }

        public void RefreshSN()
        {
            // Requests the online device list; a reply containing "sn:" is handled by 接收到SN.
            发送数据("online_devices:$");
        }
        public void Handle(SerialNumberChangedMsg msg)
        {
            // Serial numbers published by other components are added to the update view's list.
            _SendView.AddSerialNumber(msg.SerialNumber);
        }
        public void AddSN()
        {
            // Uses the text typed in the serial-number view's search box as a serial number.
            _SendView.AddSerialNumber(_SnView.SearchText);
        }
        #region 认证数据包

        //发送认证包
        void 发送认证包()
        {
            // Returns silently when there is no port or it is disconnected, unlike 发送数据, which
            // logs that case.
            if (Comm == null || !Comm.IsConnected)
            {
                return;
            }
            try
            {
                // The packet is "Auth:", then the key, then a "$" terminator, the same terminator
                // the other commands use.
                发送数据(String.Format("Auth:{0}$", auth));
            }
            catch (Exception e)
            {
                _ReciveView.AddErr("[发送认证包]" + e.Message);
            }
        }
        /// <summary>
        /// The sender/EventArgs signature lets this overload be attached to an EventHandler-style
        /// event, such as a timer tick.
        /// </summary>
        private void 发送心跳包(object sender, EventArgs e)
        {
            发送心跳包();
        }
        //发送心跳包
        void 发送心跳包()
        {
            if (Comm == null || !Comm.IsConnected)
            {
                return;
            }
            try
            {
                // The heartbeat uses the same key and terminator as the auth packet.
                发送数据(String.Format("HEART:{0}$", auth));
            }
            catch (Exception e)
            {
                _ReciveView.AddErr("[发送心跳包]" + e.Message);
            }
        }

        #endregion

        #region 发送数据
        //接收到数据
        private void MyReciveData(List<BaseData> datas)
        {
            //异步处理
            ThreadPool.QueueUserWorkItem((d) =>
            {
                // The thread-pool thread installs a context for the application's dispatcher, and
                // Post queues the processing onto the UI thread, where the views can be updated.
                SynchronizationContext.SetSynchronizationContext(new
                DispatcherSynchronizationContext(Application.Current.Dispatcher));
                SynchronizationContext.Current.Post(pl =>
                {
                    try
                    {
                        //同步
                        for (int i = 0; i < datas.Count; i++)
                        {
                            // Error entries carry their text in Data. Other entries are logged,
                            // and their bytes are decoded as ASCII and parsed. An exception stops
                            // the rest of the batch and is reported once.
                            if (datas[i].IsErr)
                            {
                                _ReciveView.AddErr(datas[i].Data);
                            }
                            else
                            {
                                //显示
                                _ReciveView.AddLog(datas[i]);
                                解析返回结果(Encoding.ASCII.GetString(datas[i].Buff.ToArray()));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _ReciveView.AddErr("[MyReciveData]" + e.Message);
                    }
                }, null);
            });
        }

        /// <summary>
        /// 判断CRC
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        bool Crc校验(string data)
        {
            // The first 24 characters are ASCII, including the "BUPDATE:" prefix and the
            // 16-character serial number. The rest is hex text. The CRC covers the ASCII bytes
            // followed by the decoded hex bytes. Data shorter than 24 characters fails the check.
            if (data.Length < 24)
            {
                return false;
            }
            // For example, "BUPDATE:" plus a 16-character serial plus 12 hex characters gives 24
            // ASCII bytes and 6 decoded bytes, 30 bytes in all.
            string left = data.Substring(0, 24);
            string right = data.Substring(24);

            byte[] lefts = Encoding.ASCII.GetBytes(left);
            byte[] rights = DataConvertUtils.hexStrToByte(right);

            byte[] total = new byte[lefts.Length + rights.Length];
            lefts.CopyTo(total, 0);
            rights.CopyTo(total, lefts.Length);

            if (Crc16.Crc(total))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 解析返回结果
        /// </summary>
        /// <param name="data"></param>
        void 解析返回结果(string data)
        {
            if (data.Length < 0)
            {
                return;
            }
            // CR and LF are removed wherever they appear, so line breaks inside a reply do not
            // split its fields.
            data = data.Replace("\r", "");
            data = data.Replace("\n", "");
            // The checks run in this order, so text holding both a BUPDATE marker and "sn:" is
            // treated only as BUPDATE frames.
            if (data.IndexOf("BUPDATE") >= 0)
            {
                // Several frames can arrive together: "BUPDATE:aBUPDATE:b" yields "a" and "b".
                // Empty pieces are dropped, any text before the first marker is kept as its own
                // piece, and at most 1000 pieces are produced.
                string[] list = data.Split(new string[] { "BUPDATE:" }, 1000, StringSplitOptions.RemoveEmptyEntries);

                foreach (var item in list)
                {
                    解析_BUPDATE(item);
                }
            }
            else if (data.IndexOf("sn:") >= 0)
            {
                接收到SN(data);
            }
            else if (data.IndexOf("auth ok") >= 0)
            {
                AuthOk = true;
            }
            else
            {
                _ReciveView.AddErr("[未识别的数据]" + data);
            }
        }
        //解析_BUPDATE;
        void 解析_BUPDATE(string data)
        {
            // The split removed the marker, so it is put back before the CRC check.
            if (!Crc校验("BUPDATE:" + data))
            {
                _ReciveView.AddErr("CRC 校验有误");
                return;
            }
            // Passing the CRC check guarantees at least 16 characters, which form the serial. The
            // command code is the next two characters; a frame with fewer than two characters
            // after the serial throws, and MyReciveData reports the error.
            string sn = data.Substring(0, 16);
            string commandText = data.Substring(16);

            string command = commandText.Substring(0, 2);
            if (command == "A0")
            {
                接收到A0(commandText, sn, command);
            }
            else if (command == "A1")
            {
                接收到A1(commandText, sn, command);
            }
            else if (command == "A2")
            {
                接收到A2(commandText, sn, command);
            }
            else if (command == "A3")
            {
                接收到A3(commandText, sn, command);
            }
            else
            {
                _ReciveView.AddErr("未识别的命令");
            }
            // Runs for every frame that passes the CRC check, whether its command is recognized or
            // not.
            _SendView.IsCompleted();
        }
        //接收到A0
        void 接收到A0(string data, string sn, string command)
        {
            // Offsets count from the start of the command text, so code and state come after the
            // two command characters and four more. For example, "A0xxxx0501" gives code "05" and
            // state "01".
            string code = data.Substring(6, 2);
            string state = data.Substring(8, 2);

            _ReciveView.AddInfo("SN=" + sn + " CMD=" + command + " Code=" + code + " State=" + state);
            _SendView.接收到A0(sn, code, state);
        }
        //接收到A1
        void 接收到A1(string data, string sn, string command)
        {
            string code = data.Substring(6, 2);
            _ReciveView.AddInfo("SN=" + sn + " CMD=" + command + " Code=" + code);
            _SendView.接收到A1(sn, code);

        }
        //接收到A2
        void 接收到A2(string data, string sn, string command)
        {
            string code = data.Substring(6, 2);
            // The ID is characters 8–9 followed by the code; characters 8–9 of "01" with code "2C"
            // give "012C".
            string id = data.Substring(8, 2) + code;
            string value = data.Substring(10, 2);

            _ReciveView.AddInfo("SN=" + sn + " CMD=" + command + " ID=" + id + " Code=" + value);

            // Parsed as hex, so "012C" becomes 300. Non-hex text makes int.Parse throw, and
            // MyReciveData reports it.
            int intId = int.Parse(id, System.Globalization.NumberStyles.AllowHexSpecifier);

            _SendView.接收到A2(sn, value, intId);
        }
        //接收到A3
        void 接收到A3(string data, string sn, string command)
        {
            string code = data.Substring(6, 2);

            _ReciveView.AddInfo("SN=" + sn + " CMD=" + command + " Code=" + code);
            _SendView.接收到A3(sn, code);
        }
        //收到SN
        void 接收到SN(string data)
        {
            // An empty message leaves the list untouched; otherwise the list is cleared and
            // rebuilt.
            if (data.Length > 0)
            {
                _SnView.ClearData();
                // Every "sn:" is removed, the rest is split on ';', and empty pieces are skipped,
                // so "sn:ABC;DEF;" adds ABC and DEF.
                data = data.Replace("sn:", "");

                string[] sns = data.Split(new char[] { ';' });
                foreach (var item in sns)
                {
                    if (item.Length == 0)
                    {
                        continue;
                    }
                    _SnView.AddSerialNumber(item);
                }
            }
        }
        //发送数据
        public void 发送数据(string str)
        {
            // A missing or disconnected port is logged, and nothing is sent.
            if (Comm == null || !Comm.IsConnected)
            {
                _ReciveView.AddErr("Communication port not connected");
                return;
            }
            try
            {
                //发送数据
                BaseData baseData = new BaseData()
                {
                    Type = DataType.TEXT
                };
                // Encoding.ASCII writes '?' for any character outside ASCII.
                baseData.Buff.AddRange(Encoding.ASCII.GetBytes(str));
                // Failures are reported in the receive view and never thrown. A successful send is
                // logged only when ShowSend is on.
                //成功
                if (Comm.SendData(baseData))
                {
                    //记录日志
                    if (_ReciveView.ShowSend)
                    {
                        _ReciveView.AddLog(baseData);
                    }
                }
                else
                {
                    _ReciveView.AddErr("发送失败==>" + str);
                }
            }
            catch (Exception e)
            {
                _ReciveView.AddErr(e.Message);
            }
        }
        #endregion

        #region 添加一条数据到发送列表

        public void Handle(SendData msg)
        {
            // Acts only on messages whose ControlID matches the update view's ControlID.
            if (!msg.ControlID.Equals(_SendView.ControlID))
            {
                return;
            }
            if (!AuthOk)
            {
                _ReciveView.AddErr("auth failed!");
                return;
            }
            // The send runs on a task, so the code that published the message does not wait for
            // the port write.
            Task.Run(() =>
            {
                发送数据(msg.SendText);
            });
        }

        public void Handle(SendDataMsg msg)
        {
            if (!msg.ControlID.Equals(_SendView.ControlID))
            {
                return;
            }
            // Message types other than ERROR and INFO are ignored.
            if (msg.Type == SendDataMsgType.ERROR)
            {
                _ReciveView.AddErr(msg.Msg);
            }
            else if (msg.Type == SendDataMsgType.INFO)
            {
                _ReciveView.AddInfo(msg.Msg);
            }
        }

        #endregion
    }
}
