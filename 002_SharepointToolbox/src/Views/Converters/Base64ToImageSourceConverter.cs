using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SharepointToolbox.Views.Converters;

/// <summary>
/// Turns a logo preview data URI ("data:image/png;base64,...") into an image. Anything else,
/// including bytes that do not decode, binds as no image instead of failing the binding.
/// </summary>
[ValueConversion(typeof(string), typeof(ImageSource))]
public class Base64ToImageSourceConverter : IValueConverter
{
    private const string Marker = ";base64,";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string uri || uri.Length == 0) return null;
        var index = uri.IndexOf(Marker, StringComparison.Ordinal);
        if (index < 0) return null;

        try
        {
            var bytes = System.Convert.FromBase64String(uri[(index + Marker.Length)..]);
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream now, so the image does not keep the stream open.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The preview is display-only, so binding back always throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
