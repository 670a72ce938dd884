using System;
using System.Globalization;
using System.Windows.Data;

namespace NVXTool
{
    /// <summary>
    /// Every value of the bound enum with its description, for a combo box (Key = value, Value = text).
    /// </summary>
    public class EnumToListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Enum Member ? StaticUtils.GetAllValuesAndDescriptions(Member.GetType()) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
