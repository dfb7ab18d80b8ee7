namespace Comm
{
    /// <summary>
    /// 指令类型
    /// </summary>
    public enum CommCode
    {
        /// <summary>
        /// 原始字节: Buff is sent as it is.
        /// </summary>
        DOWN_LOAD = 0,
        READ,
        WRITE,
        TEST,
        READ_MORE,
        WRITE_MORE,
        /// <summary>
        /// 字符串: the text in Data is sent as ASCII.
        /// </summary>
        STRING,
        SET_LEVEL,
    }
}
