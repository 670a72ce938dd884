/*
 * Builds WPF Binding objects in code on a given source object and property path. Each call returns
 * a new Binding: two-way, one-way, or one-way through an IValueConverter with an optional
 * converter parameter.
 */
using System.Windows.Data;

namespace NVXTool
{
    /// <summary>
    /// Bindings made in code, each to an explicit source object.
    /// </summary>
    public static class BindingHelper
    {
        public static Binding CreateTwoWayBinding(object Source, string Path)
        {
            return new Binding(Path) { Source = Source, Mode = BindingMode.TwoWay };
        }

        public static Binding CreateOneWayBinding(object Source, string Path)
        {
            return new Binding(Path) { Source = Source, Mode = BindingMode.OneWay };
        }

        public static Binding CreateOneWayBindingWithConverter(object Source, string Path, IValueConverter Converter, object ConverterParameter = null)
        {
            return new Binding(Path) { Source = Source, Mode = BindingMode.OneWay, Converter = Converter, ConverterParameter = ConverterParameter };
        }
    }
}
