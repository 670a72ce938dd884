/*
 * Negates the flag in both directions. A value that is not a bool, null included, counts as false
 * and so comes out true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NVXTool
{
    /// <summary>
    /// The opposite of the bound flag, both ways.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool Flag && Flag);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool Flag && Flag);
        }
    }
}
