/*
 * Turns the viewer's ImageData into a WPF bitmap, in one direction only.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageIO.Services.ImageProviders;

namespace ImageViewer.UI
{
    /// <summary>
    /// Turns decoded pixels into a bitmap the view can show.
    /// </summary>
    public class ImageDataToBitmapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The stride is Width * 3 because ImageData rows are packed RGB with no padding, so a
            // 3x1 image has a 9-byte row. Any other value, null included, yields no bitmap.
            return value is ImageData image
                ? BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Rgb24, null, image.Pixels, image.Width * 3)
                : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
