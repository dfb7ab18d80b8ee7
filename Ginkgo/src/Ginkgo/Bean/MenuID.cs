namespace Ginkgo.Bean
{
    /// <summary>
    /// 工具栏动作
    /// </summary>
    public enum MenuID
    {
        LanConnect,
        Clear,
    }
}
