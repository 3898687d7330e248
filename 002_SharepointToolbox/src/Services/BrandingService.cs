using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;

namespace SharepointToolbox.Services;

/// <summary>
/// Thin service over <see cref="BrandingRepository"/>: reads PNG/JPEG logos into
/// <see cref="LogoData"/> and keeps the MSP logo in branding.json.
/// </summary>
public class BrandingService : IBrandingService
{
    private readonly BrandingRepository _repository;

    public BrandingService(BrandingRepository repository)
    {
        _repository = repository;
    }

    public async Task<LogoData> ImportLogoAsync(string filePath) =>
        await ImportLogoFromBytesAsync(await File.ReadAllBytesAsync(filePath));

    /// <summary>The MIME type comes from the bytes' signature, not from a file extension.</summary>
    public Task<LogoData> ImportLogoFromBytesAsync(byte[] bytes)
    {
        string mimeType;
        if (bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            mimeType = "image/png";
        else if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            mimeType = "image/jpeg";
        else
            throw new InvalidDataException("The logo must be a PNG or JPEG image.");

        return Task.FromResult(new LogoData { Base64 = Convert.ToBase64String(bytes), MimeType = mimeType });
    }

    public Task SaveMspLogoAsync(LogoData logo) => SetMspLogoAsync(logo);

    public Task ClearMspLogoAsync() => SetMspLogoAsync(null);

    public async Task<LogoData?> GetMspLogoAsync() => (await _repository.LoadAsync()).MspLogo;

    /// <summary>Reloads before saving so only the MSP logo changes.</summary>
    private async Task SetMspLogoAsync(LogoData? logo)
    {
        var settings = await _repository.LoadAsync();
        settings.MspLogo = logo;
        await _repository.SaveAsync(settings);
    }
}
