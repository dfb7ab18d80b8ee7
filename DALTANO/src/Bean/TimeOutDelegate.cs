namespace DALTANO.Bean
{
    #region 中位机测试状态回调
    /// <summary>
    /// 上位机状态
    /// </summary>
    public delegate void TimeOutDelegate(SerialNumberItem data);

    #endregion
}
