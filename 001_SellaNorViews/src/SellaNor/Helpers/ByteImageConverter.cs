/*
 * Turns image bytes from a binding into a frozen BitmapImage. Non-byte input, an empty array or
 * data that fails to decode returns null, so the image stays blank.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace SellaNor.Helpers
{
    /// <summary>byte[] (resim baytları) -> BitmapImage. Boşsa null döner (görsel boş kalır).</summary>
    public class ByteImageConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not byte[] bytes || bytes.Length == 0) return null;
            try
            {
                var bmp = new BitmapImage();
                using var ms = new MemoryStream(bytes);
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the bitmap stays intact after
                // the using disposes the MemoryStream on return.
                bmp.CacheOption = BitmapCacheOption.OnLoad; // stream kapanmadan önce belle?a al
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only one-way bindings are supported; converting back throws.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
