using System;
using System.Windows.Media;

namespace DALTANO
{
    public partial class ValueToBrush
    {
        /// <summary>
        /// 保护/状态位: 0 normal (green), any other value alarm (red).
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Convert.ToDouble(value) == 0 ? Brushes.LimeGreen : Brushes.Red;
        }
    }
}
