namespace DALTANO
{
    /// <summary>
    /// 停止采集; Stop = false asks for collection to start again.
    /// </summary>
    public class StopMsg
    {
        public bool Stop { get; set; } = true;
    }
}
