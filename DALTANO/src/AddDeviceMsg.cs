namespace DALTANO
{
    /// <summary>
    /// 添加设备
    /// </summary>
    public class AddDeviceMsg
    {
    }
}
