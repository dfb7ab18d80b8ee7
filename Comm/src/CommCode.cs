namespace Comm
{
    /// <summary>
    /// 指令类型: the helpers branch on the upper-case names; the other names are the ones the
    /// screens use for the same codes.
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

        Read = READ,
        Get = READ,
        ReadString = READ_MORE,
        GetParam = READ_MORE,
        字符串读 = READ_MORE,
        多字节读 = READ_MORE,
        Write = WRITE,
        寄存器写 = WRITE,
        单字节写 = WRITE,
        _01H = WRITE,
        mcuWrite = WRITE,
        字符串写 = WRITE_MORE,
        多字节写 = TEST,
        Download = STRING,
        SimInfo = STRING,
        _07H = STRING,
        _06H = DOWN_LOAD,
        mcuDownLoad = DOWN_LOAD,
        Set = SET_LEVEL,
    }
}
