/*
 * Gives true only for an int equal to the parameter converted by Convert.ToInt32; any non-int
 * value gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NVXTool
{
    /// <summary>
    /// True when the bound number equals the converter parameter.
    /// </summary>
    public class IntegerToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A string parameter such as "2" is converted to 2, so a bound 2 gives true.
            return value is int Number && Number == System.Convert.ToInt32(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
