/*
 * Sends the text in SendText over the shared MainViewModel.Comm as hex or ASCII bytes, either on
 * request or, with IsAutoReplay on, one line for each received frame that carries data. Received
 * frames are logged through MyReciveData while the view is loaded, and the index field keeps the
 * position in the line list between replies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Comm;
using Comm.Utils;
using ExcelHelper;
using DALTANO.SQL;
using Ginkgo.Views.ReciveView;
using Microsoft.Win32;
using Stylet;
using ZdfFlatUI;
using Action = System.Action;
using Application = System.Windows.Application;
using MessageBox = ZdfFlatUI.ZMessageBox;

namespace DALTANO.Pages
{
    public class DataMonitorViewModel : Screen
    {
        private ReciveViewModel _reciveView;

        public ReciveViewModel _ReciveView
        {
            get => _reciveView;
            set
            {
                if (Equals(_reciveView, value))
                    return;
                _reciveView = value;
                this.OnPropertyChanged(nameof(_ReciveView));
            }
        }

        /// <summary>
        /// When true, Send parses the text as hex; when false it sends the text's ASCII bytes.
        /// </summary>
        private bool _isHex = true;

        public bool IsHex
        {
            get => _isHex;
            set
            {
                if (_isHex == value)
                    return;
                _isHex = value;
                this.OnPropertyChanged(nameof(IsHex));
            }
        }

        private bool _canOnSend = true;

        public bool CanOnSend
        {
            get => _canOnSend;
            set
            {
                if (_canOnSend == value)
                    return;
                _canOnSend = value;
                this.OnPropertyChanged(nameof(CanOnSend));
            }
        }

        private bool _isAutoReplay;

        /// <summary>
        /// Raises change for both names so bindings on IsAutoReplay follow changes made through
        /// this inner property.
        /// </summary>
        private bool isAutoReplay
        {
            get => _isAutoReplay;
            set
            {
                if (_isAutoReplay == value)
                    return;
                _isAutoReplay = value;
                this.OnPropertyChanged(nameof(IsAutoReplay));
                this.OnPropertyChanged(nameof(isAutoReplay));
            }
        }

        /// <summary>
        /// Manual sending is turned off while auto replay is on, by setting CanOnSend to the
        /// opposite value.
        /// </summary>
        public bool IsAutoReplay
        {
            get => isAutoReplay;
            set
            {
                if (IsAutoReplay == value)
                    return;

                isAutoReplay = value;
                CanOnSend = !isAutoReplay;
                this.OnPropertyChanged(nameof(IsAutoReplay));
            }
        }

        public string SendText
        {
            get => sendText;
            set
            {
                if (string.Equals(sendText, value, StringComparison.Ordinal))
                    return;
                sendText = value;
                this.OnPropertyChanged(nameof(SendText));
            }
        }

        /// <summary>
        /// Default text: several lines of hex, separated by CRLF, each sent as one frame in auto
        /// replay.
        /// </summary>
        private string sendText =
            "01030603E803E803E8C19F\r\n0103060064006400641089\r\n010306006F006F006F854D\r\n01030600DE00DE00DE6904\r\n010306014D014D014D5CE4\r\n01030601BC01BC01BCB146\r\n010306022B022B022B345E\r\n010306029A029A029AD817\r\n010306030903090309EDF7\r\n01030603780378037801C3\r\n01030603E703E703E7E599";

        public DataMonitorViewModel(ReciveViewModel reciveView)
        {
            _ReciveView = reciveView;
        }

        /// <summary>
        /// Removing before adding keeps a reloaded view from attaching the handler twice; OnClose
        /// detaches it so a closed page stops logging.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            MainViewModel.Comm.ReciveData -= MyReciveData;
            MainViewModel.Comm.ReciveData += MyReciveData;
        }

        protected override void OnClose()
        {
            base.OnClose();
            MainViewModel.Comm.ReciveData -= MyReciveData;
        }

        /// <summary>
        /// Runs the logging on the UI thread. For each frame both PreAddLog and AddLog are called,
        /// and each frame with data sends one line when auto replay is on, so a batch of three such
        /// frames sends three consecutive lines.
        /// </summary>
        private void MyReciveData(List<BaseData> datas)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(
                    Application.Current.Dispatcher));
                SynchronizationContext.Current?.Post(pl =>
                {
                    for (int i = 0; i < datas.Count; i++)
                    {
                        PreAddLog(datas[i]);
                        _ReciveView.AddLog(datas[i]);
                        if (datas[i].Buff.Count > 0 && IsAutoReplay)
                        {
                            AutoReplay();
                        }
                    }
                }, null);
            });
        }

        int index = 0;

        private void PreAddLog(BaseData data)
        {
            // Only a connection whose runtime type is named exactly CanHelper gets the extra info
            // or error line.
            if (MainViewModel.Comm.GetType().Name.Equals(nameof(CanHelper)))
            {
                if (data.IsErr)
                {
                    _ReciveView.AddErr(data.Data);
                }
                else
                {
                    _ReciveView.AddInfo(data.Data);
                }

            }
        }

        public void OnSend()
        {
            Send(SendText);
        }

        /// <summary>
        /// Sends one line per call, read from SendText at that moment, so edits to the text apply
        /// from the next reply.
        /// </summary>
        private void AutoReplay()
        {
            // Writing SendText back turns the line breaks in the visible text into '|'. If the
            // text is edited to have fewer lines than the index, the list starts again from the
            // first line.
            SendText = SendText.Replace("\r\n", "|");
            var sendList = SendText.Split('|');
            if (index >= sendList.Length)
            {
                index = 0;
            }

            Send(sendList[index]);

            index++;
            if (index == sendList.Length)
            {
                index = 0;
            }
        }

        /// <summary>
        /// The frame carries the DOWN_LOAD code and no address. An exception from conversion or
        /// sending logs its message; a false result from SendData logs the text itself as an error;
        /// a sent frame is logged only when ShowSend is on.
        /// </summary>
        private void Send(string txt)
        {
            try
            {
                BaseData baseData = new BaseData()
                {
                    Code = CommCode.DOWN_LOAD
                };
                byte[] sendBuff;
                if (IsHex)
                {
                    sendBuff = DataConvertUtils.hexStrToByte(txt);
                }
                else
                {
                    sendBuff = Encoding.ASCII.GetBytes(txt);
                }
                baseData.Buff.AddRange(sendBuff);
                if (MainViewModel.Comm.SendData(baseData))
                {
                    if (_ReciveView.ShowSend)
                    {
                        baseData.Type = DataType.Send;
                        _ReciveView.AddLog(baseData);
                    }
                }
                else
                {
                    _ReciveView.AddErr(txt);
                }
            }
            catch (Exception e)
            {
                _ReciveView.AddErr(e.Message);
            }
        }
    }
}
