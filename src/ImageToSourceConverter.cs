using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace NVXTool
{
    /// <summary>
    /// Shows a System.Drawing image (the device preview), or the cached image a hash names, in a WPF Image.
    /// </summary>
    public class ImageToSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A hash names a picture in the image cache.
            if (value is string Hash) value = NvxImageStore.GetFromCache(Hash);
            if (!(value is System.Drawing.Image Image)) return null;
            var Stream = new MemoryStream();
            Image.Save(Stream, System.Drawing.Imaging.ImageFormat.Png);
            Stream.Position = 0;
            var Source = new BitmapImage();
            Source.BeginInit();
            Source.CacheOption = BitmapCacheOption.OnLoad;
            Source.StreamSource = Stream;
            Source.EndInit();
            return Source;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
