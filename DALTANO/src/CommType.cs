namespace DALTANO
{
    /// <summary>
    /// 通讯方式; the screens test the other names for the same links.
    /// </summary>
    public enum CommType
    {
        SerialPortComm,
        CanComm,
        TcpComm,

        Can = CanComm,
        CAN = CanComm,
        I2C = SerialPortComm,
        Net = SerialPortComm,
    }
}
