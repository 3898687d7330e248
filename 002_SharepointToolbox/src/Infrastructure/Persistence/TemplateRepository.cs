/*
 * Stores site templates as one indented, camel-cased JSON file per template id in a single
 * directory. Reads go straight to disk. SaveAsync is the only method holding the semaphore: it
 * writes a .tmp file, checks that it parses, then moves it over the target. RenameAsync reloads a
 * template, changes its name and saves it through SaveAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Infrastructure.Persistence;

public class TemplateRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _directoryPath;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public TemplateRepository(string directoryPath)
    {
        _directoryPath = directoryPath;
    }

    /// <summary>Returns all .json files in directory (not .tmp), newest first. Corrupt files are skipped.</summary>
    public async Task<List<SiteTemplate>> GetAllAsync()
    {
        if (!Directory.Exists(_directoryPath))
        {
            return new List<SiteTemplate>();
        }

        var templates = new List<SiteTemplate>();
        // Files ending in .tmp left by SaveAsync do not match this pattern.
        foreach (var file in Directory.GetFiles(_directoryPath, "*.json"))
        {
            // Only JsonException is swallowed; an I/O error on any file ends the whole call.
            try
            {
                var json = await File.ReadAllTextAsync(file, Encoding.UTF8);
                var template = JsonSerializer.Deserialize<SiteTemplate>(json, JsonOptions);
                // A file holding the literal null deserializes to null and is left out.
                if (template != null)
                    templates.Add(template);
            }
            catch (JsonException)
            {
                // Skip corrupt files — caller can still show others.
            }
        }
        return templates.OrderByDescending(t => t.CapturedAt).ToList();
    }

    /// <summary>Returns null if not found.</summary>
    public async Task<SiteTemplate?> GetByIdAsync(string id)
    {
        var filePath = GetFilePath(id);
        if (!File.Exists(filePath))
            return null;

        var json = await File.ReadAllTextAsync(filePath, Encoding.UTF8);
        // Unlike GetAllAsync, a corrupt file here throws JsonException to the caller.
        return JsonSerializer.Deserialize<SiteTemplate>(json, JsonOptions);
    }

    /// <summary>Atomic write: temp file → verify JSON round-trip → rename. Holds _writeLock throughout.</summary>
    public async Task SaveAsync(SiteTemplate template)
    {
        await _writeLock.WaitAsync();
        try
        {
            if (!Directory.Exists(_directoryPath))
                Directory.CreateDirectory(_directoryPath);

            var json = JsonSerializer.Serialize(template, JsonOptions);
            var filePath = GetFilePath(template.Id);
            var tmpPath = filePath + ".tmp";

            await File.WriteAllTextAsync(tmpPath, json, Encoding.UTF8);

            // Verify round-trip before committing
            var verifyJson = await File.ReadAllTextAsync(tmpPath, Encoding.UTF8);
            // If parsing throws, the method exits before the move, leaving the existing file
            // untouched and the .tmp file on disk.
            JsonDocument.Parse(verifyJson).Dispose(); // throws JsonException if corrupt

            // Overwriting replaces the earlier version of the same template id.
            File.Move(tmpPath, filePath, overwrite: true);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>No-op if file does not exist.</summary>
    public Task DeleteAsync(string id)
    {
        var filePath = GetFilePath(id);
        if (File.Exists(filePath))
            File.Delete(filePath);
        return Task.CompletedTask;
    }

    /// <summary>Updates Name only.</summary>
    public async Task RenameAsync(string id, string newName)
    {
        var template = await GetByIdAsync(id);
        // A missing file throws here, while a corrupt one surfaces as JsonException from
        // GetByIdAsync.
        if (template == null)
            throw new InvalidOperationException($"Template not found: {id}");
        template.Name = newName;
        await SaveAsync(template);
    }

    /// <summary>
    /// The id is used unchanged as the file name; for example, id abc maps to abc.json inside the
    /// directory.
    /// </summary>
    private string GetFilePath(string id) => Path.Combine(_directoryPath, id + ".json");
}
