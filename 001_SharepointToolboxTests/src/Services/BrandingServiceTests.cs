/*
 * Tests BrandingService against a BrandingRepository over a JSON file in a per-test temporary
 * folder: importing logos from raw bytes, the MSP logo's round trip through a second service on
 * the same file, and the refusal of image data that is neither PNG nor JPEG.
 */
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Services;

namespace SharepointToolbox.Tests.Services;

[Trait("Category", "Unit")]
public class BrandingServiceTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's files apart, and Dispose deletes the folder with
    /// its contents.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "BrandingServiceTests_" + Guid.NewGuid());

    public BrandingServiceTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string WriteFile(string name, params byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task ImportedLogos_AreTypedFromTheirBytes_AndTheMspLogoSurvivesANewRepository()
    {
        var brandingFile = Path.Combine(_dir, "branding.json");
        var service = new BrandingService(new BrandingRepository(brandingFile));
        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2 };

        // The extensions disagree with the contents (PNG bytes in logo.jpg, JPEG bytes in
        // logo.png), so the asserted MIME types can only come from the bytes.
        var pngLogo = await service.ImportLogoAsync(WriteFile("logo.jpg", png));
        var jpegLogo = await service.ImportLogoAsync(WriteFile("logo.png", 0xFF, 0xD8, 0xFF, 0xE0, 7));

        Assert.Equal("image/png", pngLogo.MimeType);
        Assert.Equal(Convert.ToBase64String(png), pngLogo.Base64);
        Assert.Equal("image/jpeg", jpegLogo.MimeType);

        await service.SaveMspLogoAsync(pngLogo);
        var reread = new BrandingService(new BrandingRepository(brandingFile));
        Assert.Equal(pngLogo, await reread.GetMspLogoAsync());

        await reread.ClearMspLogoAsync();
        // GetMspLogoAsync reloads the file on each call, so the first service sees the clear made
        // through the second one.
        Assert.Null(await service.GetMspLogoAsync());
    }

    [Fact]
    public async Task ImportLogoAsync_FileThatIsNeitherPngNorJpeg_FailsWithAMessage()
    {
        // Four bytes are too short for the eight-byte PNG check and start with neither 0x89 nor
        // 0xFF, so the import throws.
        var path = WriteFile("logo.png", (byte)'G', (byte)'I', (byte)'F', (byte)'8');

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => new BrandingService(
            new BrandingRepository(Path.Combine(_dir, "branding.json"))).ImportLogoAsync(path));
        Assert.Contains("PNG or JPEG", ex.Message);
    }
}
