namespace GinkgoControl.Bean
{
    /// <summary>
    /// 状态消息的类型
    /// </summary>
    public enum SendDataMsgType
    {
        INFO,
        ERROR,
    }
}
