using System.IO;
using System.Text;
using System.Text.Json;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Infrastructure.Persistence;

/// <summary>
/// File-backed repository for tenant profiles. Pure file I/O — no SP/PnP imports.
/// </summary>
public class ProfileRepository
{
    private readonly string _filePath;
    /// <summary>
    /// One permit serializes saves within this instance, because concurrent saves would write the
    /// same .tmp path. LoadAsync is not locked.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ProfileRepository(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Loads profiles from disk. Returns an empty list if the file is missing or holds no profiles.
    /// </summary>
    public async Task<IReadOnlyList<TenantProfile>> LoadAsync()
    {
        // If the file disappears after this check, the read below throws and is reported as
        // InvalidDataException.
        if (!File.Exists(_filePath))
            return Array.Empty<TenantProfile>();

        string json;
        try
        {
            json = await File.ReadAllTextAsync(_filePath, Encoding.UTF8);
        }
        catch (IOException ex)
        {
            // Read and parse failures share one exception type for callers.
            throw new InvalidDataException($"Failed to read profiles file: {_filePath}", ex);
        }

        ProfilesRoot? root;
        try
        {
            // Case-insensitive so the camelCase names written by SaveAsync bind to the PascalCase
            // properties.
            root = JsonSerializer.Deserialize<ProfilesRoot>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Profiles file contains invalid JSON: {_filePath}", ex);
        }

        // root is null for a file containing literal null; Profiles is null for "profiles": null.
        // Both give an empty list.
        return root?.Profiles ?? (IReadOnlyList<TenantProfile>)Array.Empty<TenantProfile>();
    }

    /// <summary>
    /// Saves profiles atomically: writes to a .tmp file in the same directory, then
    /// moves it into place. The .tmp file is only removed after a successful move,
    /// so the file is not corrupted if the app crashes mid-write.
    /// </summary>
    public async Task SaveAsync(IReadOnlyList<TenantProfile> profiles)
    {
        await _writeLock.WaitAsync();
        try
        {
            // Copies into a List because ProfilesRoot needs one, giving the serializer a snapshot
            // of the caller's collection.
            var root = new ProfilesRoot { Profiles = profiles.ToList() };
            var json = JsonSerializer.Serialize(root, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            var tmpPath = _filePath + ".tmp";

            // Ensure directory exists
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            await File.WriteAllTextAsync(tmpPath, json, Encoding.UTF8);

            // Verify .tmp is valid JSON before committing — protects against serializer/OS issues
            // that would otherwise produce a corrupt primary file on next LoadAsync.
            JsonDocument.Parse(await File.ReadAllTextAsync(tmpPath, Encoding.UTF8)).Dispose();

            // Only reached after the write and parse succeed. Any earlier throw leaves the
            // previous file in place.
            File.Move(tmpPath, _filePath, overwrite: true);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Wrapper object gives the file the shape { "profiles": [ ... ] } rather than a bare array.
    /// </summary>
    private sealed class ProfilesRoot
    {
        public List<TenantProfile> Profiles { get; set; } = new();
    }
}
