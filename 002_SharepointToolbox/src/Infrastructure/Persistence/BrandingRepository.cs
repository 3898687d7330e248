using System.IO;
using System.Text;
using System.Text.Json;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Infrastructure.Persistence;

/// <summary>
/// File-backed repository for organization branding settings. Pure file I/O — no SP/PnP imports.
/// </summary>
public class BrandingRepository
{
    private readonly string _filePath;
    /// <summary>
    /// One permit serializes saves within this instance, since concurrent saves would share the
    /// same .tmp path. Loads do not take the lock.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public BrandingRepository(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Loads branding from disk. Returns a default BrandingSettings if the file
    /// is missing — never throws on file-not-found.
    /// </summary>
    public async Task<BrandingSettings> LoadAsync()
    {
        // A file deleted after this check still fails the read below and surfaces as
        // InvalidDataException, not as a default.
        if (!File.Exists(_filePath))
            return new BrandingSettings();

        string json;
        try
        {
            json = await File.ReadAllTextAsync(_filePath, Encoding.UTF8);
        }
        catch (IOException ex)
        {
            // Read and parse failures both become InvalidDataException, so callers handle a single
            // type.
            throw new InvalidDataException($"Failed to read branding file: {_filePath}", ex);
        }

        try
        {
            // Case-insensitive matching reads back the camelCase names SaveAsync writes. A file
            // holding literal null yields defaults.
            return JsonSerializer.Deserialize<BrandingSettings>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new BrandingSettings();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Branding file contains invalid JSON: {_filePath}", ex);
        }
    }

    /// <summary>
    /// Saves branding atomically using the same pattern as ProfileRepository.SaveAsync:
    /// writes to a .tmp file, JSON-validates it, then atomically moves it into place so
    /// a crash mid-write cannot leave a corrupt file at _filePath.
    /// </summary>
    public async Task SaveAsync(BrandingSettings settings)
    {
        await _writeLock.WaitAsync();
        try
        {
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            // The temp file sits beside the target, so the move below stays within one directory.
            var tmpPath = _filePath + ".tmp";

            var dir = Path.GetDirectoryName(_filePath);
            // A bare file name has no directory part and resolves against the working directory.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            await File.WriteAllTextAsync(tmpPath, json, Encoding.UTF8);

            // Round-trip validate before committing — catches serializer/OS issues that would
            // otherwise produce a corrupt branding.json on next LoadAsync.
            JsonDocument.Parse(await File.ReadAllTextAsync(tmpPath, Encoding.UTF8)).Dispose();

            // Reached only if writing and parsing succeeded. On any earlier throw the existing
            // file is untouched, and the leftover .tmp is overwritten by the next save.
            File.Move(tmpPath, _filePath, overwrite: true);
        }
        finally
        {
            // Released in finally so a failed save does not block every later save.
            _writeLock.Release();
        }
    }
}
