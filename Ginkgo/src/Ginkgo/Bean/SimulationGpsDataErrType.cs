namespace Ginkgo.Bean
{
    /// <summary>
    /// 回放数据的错误类型
    /// </summary>
    public enum SimulationGpsDataErrType
    {
    }
}
