using System;
using System.Globalization;
using System.Windows.Data;

namespace NVXTool
{
    /// <summary>
    /// Shows what is bound to true, collapses what is bound to false.
    /// </summary>
    public class BooleanToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool Visible && Visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is System.Windows.Visibility Visibility && Visibility == System.Windows.Visibility.Visible;
        }
    }
}
