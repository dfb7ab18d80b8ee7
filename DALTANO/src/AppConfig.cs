namespace DALTANO
{
    /// <summary>
    /// 全局配置
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// 发送后等待应答的时间 (ms)
        /// </summary>
        public static int WaitTime { get; set; } = 300;

        /// <summary>
        /// 采集间隔 (ms)
        /// </summary>
        public static int Interval { get; set; } = 1000;

        /// <summary>
        /// 电池包序列号
        /// </summary>
        public static string PACK_SN { get; set; } = "";
    }
}
