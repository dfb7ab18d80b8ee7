/*
 * Value converter declared by its attribute for short-to-Brush bindings; ConvertBack returns null
 * for every input.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace DALTANO
{
    [ValueConversion(typeof(short), typeof(Brush))]
    public partial class ValueToBrush : IValueConverter
    {        
        #region IValueConverter Members

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
