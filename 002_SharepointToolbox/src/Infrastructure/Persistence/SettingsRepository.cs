/*
 * Stores AppSettings as JSON in a single file. LoadAsync returns defaults when the file is missing
 * or holds JSON null, and rethrows read or parse failures as InvalidDataException. SaveAsync
 * writes camelCase JSON to a sibling .tmp file, parses it back, then moves it over the live file.
 * Only saves take the lock.
 */
using System.IO;
using System.Text.Json;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Infrastructure.Persistence;

public class SettingsRepository
{
    private readonly string _filePath;
    /// <summary>
    /// Lets only one SaveAsync per instance run at a time, so two saves never write the same .tmp
    /// path at once.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public SettingsRepository(string filePath)
    {
        _filePath = filePath;
    }

    public async Task<AppSettings> LoadAsync()
    {
        if (!File.Exists(_filePath))
            return new AppSettings();

        string json;
        try
        {
            json = await File.ReadAllTextAsync(_filePath, System.Text.Encoding.UTF8);
        }
        catch (IOException ex)
        {
            throw new InvalidDataException($"Failed to read settings file: {_filePath}", ex);
        }

        try
        {
            // Case-insensitive matching lets the camelCase names written by SaveAsync bind to the
            // properties.
            return JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new AppSettings();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Settings file contains invalid JSON: {_filePath}", ex);
        }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        await _writeLock.WaitAsync();
        try
        {
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            var tmpPath = _filePath + ".tmp";

            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            await File.WriteAllTextAsync(tmpPath, json, System.Text.Encoding.UTF8);

            // Verify written content before replacing the live file
            JsonDocument.Parse(await File.ReadAllTextAsync(tmpPath, System.Text.Encoding.UTF8)).Dispose();

            // If the parse above throws, this move is skipped and the live file stays as it was.
            File.Move(tmpPath, _filePath, overwrite: true);
        }
        finally
        {
            // Released in finally so that a failed save does not block later saves.
            _writeLock.Release();
        }
    }
}
