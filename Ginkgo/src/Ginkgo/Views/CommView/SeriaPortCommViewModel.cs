/*
 * Lists the machine's serial port names and holds the chosen port name and baud rate, from which
 * CreateHelper builds a SerialPortHelper. The port list is filled when the view loads and again
 * whenever OnRefresh is called. The chosen values start as COM1 and 9600 and change only through
 * their setters, which raise a change notification only when the value actually differs.
 */
using Comm;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Stylet;
using Ginkgo.Bean;

namespace Ginkgo.Views.CommView
{
    public class SeriaPortCommViewModel : Screen
    {        
        private BindableCollection<string> portNames = new BindableCollection<string>();
        public BindableCollection<string> PortNames
        {
            get { return portNames; }
            set
            {
                // Compares instances, so assigning the same collection again raises no
                // notification.
                if (Object.Equals(PortNames, value))
                    return;
                portNames = value;
                NotifyOfPropertyChange(() => PortNames);
            }
        }

        private BindableCollection<int> baudRates = new BindableCollection<int>();
        public BindableCollection<int> BaudRates
        {
            get { return baudRates; }
            set
            {
                if (Object.Equals(BaudRates, value))
                    return;
                baudRates = value;
                NotifyOfPropertyChange(() => BaudRates);
            }
        }

        private string curPortName = "COM1";
        /// <summary>
        /// 当前端口名称
        /// </summary>
        public string CurPortName
        {
            get { return curPortName; }
            set
            {
                if (string.Equals(curPortName, value, StringComparison.Ordinal))
                    return;
                curPortName = value;
                NotifyOfPropertyChange(() => CurPortName);
            }
        }
        private int curBaudRate = 9600;
        /// <summary>
        /// 当前比特率
        /// </summary>
        public int CurBaudRate
        {
            get { return curBaudRate; }
            set
            {
                if (curBaudRate == value)
                    return;
                curBaudRate = value;
                NotifyOfPropertyChange(() => CurBaudRate);
            }
        }

       

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // Fills the port list as soon as the view appears, so the user sees ports without
            // pressing refresh.
            OnRefresh();
        }

        /// <summary>
        /// 创建一个通讯助手
        /// </summary>
        /// <returns></returns>
        public SerialPortHelper CreateHelper()
        {
            // Reads the current selections at call time; changing them afterwards does not alter a
            // helper already created.
            return new SerialPortHelper(CurPortName, CurBaudRate);
        }

        /// <summary>
        /// 刷新串口端口
        /// </summary>
        public void OnRefresh()
        {
            string[] ports = SerialPort.GetPortNames();

            // Clears and refills the same collection rather than assigning a new one, so bindings
            // keep their instance and no setter notification is needed.
            PortNames.Clear();
            PortNames.AddRange(ports);
        }
    }
}
