/*
 * Common contract for the serial, CAN and TCP links: open and close, send a BaseData or send and
 * wait for its reply, receive unrequested frames through ReciveData, and read four record kinds by
 * slave address.
 */
namespace Comm
{
    /// <summary>
    /// 通讯接口: what the screens use of a serial, CAN or TCP link.
    /// </summary>
    public interface IComm
    {
        bool FLAG_BMS_DATA { get; set; }
        bool AllowAutoReadData { get; set; }
        bool IsConnected { get; set; }
        string Err { get; set; }
        string m_sn { get; set; }

        bool Connection();
        bool Disconnection();
        bool SendData(BaseData data);
        BaseData SendAndRead(BaseData data, int WaitTime);

        event ReadDataDelegate ReciveData;

        string 读告警_保护数据(int lmAddr, int delay, int timeOut);
        string 读充电数据(int lmAddr, int delay, int timeOut);
        string 读充放电运行数据(int lmAddr, int delay, int timeOut);
        string 读充放电运行数据2(int lmAddr, int delay, int timeOut);
    }
}
