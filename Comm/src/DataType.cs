namespace Comm
{
    /// <summary>
    /// 数据类型: a label of what a BaseData holds; no helper branches on it.
    /// </summary>
    public enum DataType
    {
        I,
        R,
        W,
        Int16,
        Int,
        Char,
        SN,
        Ascll,
        TEXT,
        Send,
        Info,
        Default,
        Set,
        常规,
    }
}
