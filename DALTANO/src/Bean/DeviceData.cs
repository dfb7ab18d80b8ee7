/*
 * Change-notifying record of one device ID entry: enabled and checked flags, a label, and the ID
 * held both as a string and as a number.
 */
using PropertyChanged;

namespace DALTANO.Bean
{
    [AddINotifyPropertyChangedInterface]
    public class DeviceData
    {
        // 是否使能
        public bool IsEnabled { get; set; }
        // 是否被选中
        public bool IsChecked { get; set; }
        // DeviceID标签
        public string Label { get; set; }
        // DeviceID字符串
        public string Data { get; set; }
        // DeviceID数字
        public int Num { get; set; }
    }
}
