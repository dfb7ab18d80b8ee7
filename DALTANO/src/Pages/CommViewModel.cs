using System.IO.Ports;
using Comm;
using Stylet;

namespace DALTANO.Pages
{
    /// <summary>
    /// View model of the link settings dialog. MainViewModel shows it with ShowDialog and, when it
    /// closes with true, reads the selected tab's settings and the BMS settings to open the link.
    /// </summary>
    public class CommViewModel : Screen
    {
        /// <summary>
        /// CAN设备类型, indexed by the device type code: 0 is the two-channel adapter (CanDevice
        /// opens it as type 4 through controlcan.dll); other codes go unchanged to controlcan2.dll.
        /// </summary>
        public static string[] DeviceTypes { get; } = new string[] { "CANalyst-II", "PCI5121", "PCI9810", "USBCAN1", "USBCAN2" };

        /// <summary>
        /// 串口波特率
        /// </summary>
        public int[] BaudRates { get; } = new int[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

        /// <summary>
        /// 校验位, indexed by CurParity.
        /// </summary>
        public string[] Parities { get; } = new string[] { "None", "Odd", "Even" };

        /// <summary>
        /// CAN设备索引
        /// </summary>
        public uint[] DevIndexes { get; } = new uint[] { 0, 1, 2, 3 };

        /// <summary>
        /// CAN通道
        /// </summary>
        public uint[] CanIndexes { get; } = new uint[] { 0, 1 };

        /// <summary>
        /// CAN波特率: the 14 names CanUtil.SetTiming accepts.
        /// </summary>
        public string[] CanBaudRates { get; } = CanUtil.BaudRateNames;

        /// <summary>
        /// 串口列表, filled by OnRefresh.
        /// </summary>
        public BindableCollection<string> PortNames { get; } = new BindableCollection<string>();

        /// <summary>
        /// 当前通讯方式: 0 串口, 1 CAN, other values TCP.
        /// </summary>
        public int ActivedTabIndex { get; set; }

        /// <summary>
        /// 当前串口名称; "COM1" need not be among the listed ports.
        /// </summary>
        public string CurPortName1 { get; set; } = "COM1";

        /// <summary>
        /// 当前串口波特率
        /// </summary>
        public int CurBaudRate1 { get; set; } = 9600;

        /// <summary>
        /// 当前校验位: index into Parities (0 None, 1 Odd, 2 Even), cast to Parity.
        /// </summary>
        public int CurParity { get; set; }

        /// <summary>
        /// 当前CAN设备类型: index into DeviceTypes (0 is the two-channel adapter).
        /// </summary>
        public uint CurDeviceType { get; set; }

        /// <summary>
        /// 当前CAN设备索引
        /// </summary>
        public uint CurDevIndex { get; set; }

        /// <summary>
        /// 当前CAN通道
        /// </summary>
        public uint CurCanIndex { get; set; }

        /// <summary>
        /// 当前CAN波特率; one of CanBaudRates, the names CanUtil.SetTiming accepts.
        /// </summary>
        public string CurBaudRate { get; set; } = "250Kbps";

        /// <summary>
        /// 客户端信息, shown as the link name.
        /// </summary>
        public string ClientInfo { get; set; } = "TCP";

        /// <summary>
        /// 当前服务器IP
        /// </summary>
        public string CurServerIP { get; set; } = "127.0.0.1";

        /// <summary>
        /// 当前服务器端口
        /// </summary>
        public int CurServerPort { get; set; } = 5000;

        /// <summary>
        /// 认证信息, sent in the TCP heartbeat.
        /// </summary>
        public string Auth { get; set; } = "";

        /// <summary>
        /// BMS地址
        /// </summary>
        public int BMSID { get; set; } = 1;

        /// <summary>
        /// 电池串数
        /// </summary>
        public int CellCount { get; set; } = 16;

        /// <summary>
        /// 数据项个数; 0 lets the screens take it from the parameter table.
        /// </summary>
        public int DataItemCount { get; set; }

        public CommViewModel()
        {
            OnRefresh();
        }

        /// <summary>
        /// 刷新串口端口
        /// </summary>
        public void OnRefresh()
        {
            // The same collection is cleared and refilled so bindings keep pointing at it.
            PortNames.Clear();
            PortNames.AddRange(SerialPort.GetPortNames());
        }

        /// <summary>
        /// 确定: closes the dialog with true, so MainViewModel opens the link.
        /// </summary>
        public void OnOK()
        {
            RequestClose(true);
        }

        /// <summary>
        /// 取消: closes the dialog with false; the current link is kept.
        /// </summary>
        public void OnCancel()
        {
            RequestClose(false);
        }
    }
}
