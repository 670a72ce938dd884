using System;
using System.Globalization;
using System.Windows.Data;

namespace NVXTool
{
    /// <summary>
    /// The element of a string list that the converter parameter indexes; empty past its end.
    /// </summary>
    public class StringListElementConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is System.Collections.Generic.IList<string> List && System.Convert.ToInt32(parameter) < List.Count ? List[System.Convert.ToInt32(parameter)] : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
