/*
 * Values 0, 1, 2 line up with CommViewModel.ActivedTabIndex: serial, CAN, TCP.
 */
namespace DALTANO
{
    /// <summary>
    /// 通讯方式
    /// </summary>
    public enum CommType
    {
        SerialPortComm,
        CanComm,
        TcpComm,
    }
}
