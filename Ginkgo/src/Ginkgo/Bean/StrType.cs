namespace Ginkgo.Bean
{
    /// <summary>
    /// 记录文本的显示形式
    /// </summary>
    public enum StrType
    {
        Ascii,
        Hex,
    }
}
