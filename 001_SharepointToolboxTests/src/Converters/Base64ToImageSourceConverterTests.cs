/*
 * Checks that Base64ToImageSourceConverter returns null, rather than throwing, for each input it
 * cannot turn into an image: null, an empty string, a non-string value, a string without a base64
 * data-URI marker, and a marker followed by text that is not valid base64. ConvertBack is expected
 * to throw NotImplementedException, so the converter works in one direction only.
 */
using System.Globalization;
using SharepointToolbox.Views.Converters;
using Xunit;

namespace SharepointToolbox.Tests.Converters;

[Trait("Category", "Unit")]
[Trait("Category", "WindowsOnly")] // the converter is a WPF IValueConverter
public class Base64ToImageSourceConverterTests
{
    /// <summary>
    /// xUnit creates the test class anew for each test, so every test gets a fresh converter.
    /// </summary>
    private readonly Base64ToImageSourceConverter _converter = new();

    [Fact]
    public void Convert_NullValue_ReturnsNull()
    {
        var result = _converter.Convert(null, typeof(object), null, CultureInfo.InvariantCulture);
        Assert.Null(result);
    }

    [Fact]
    public void Convert_EmptyString_ReturnsNull()
    {
        var result = _converter.Convert(string.Empty, typeof(object), null, CultureInfo.InvariantCulture);
        Assert.Null(result);
    }

    [Fact]
    public void Convert_NonStringValue_ReturnsNull()
    {
        var result = _converter.Convert(42, typeof(object), null, CultureInfo.InvariantCulture);
        Assert.Null(result);
    }

    [Fact]
    public void Convert_MalformedString_NoBase64Marker_ReturnsNull()
    {
        var result = _converter.Convert("not-a-data-uri", typeof(object), null, CultureInfo.InvariantCulture);
        Assert.Null(result);
    }

    [Fact]
    public void Convert_InvalidBase64AfterMarker_ReturnsNull()
    {
        // The marker is present here, so this case goes further than the previous test, where the
        // marker itself was missing.
        var result = _converter.Convert("data:image/png;base64,!!!invalid!!!", typeof(object), null, CultureInfo.InvariantCulture);
        Assert.Null(result);
    }

    [Fact]
    public void ConvertBack_ThrowsNotImplementedException()
    {
        Assert.Throws<NotImplementedException>(() => _converter.ConvertBack(null, typeof(object), null, CultureInfo.InvariantCulture));
    }
}
