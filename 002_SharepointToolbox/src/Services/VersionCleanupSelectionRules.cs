using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Retention rules of the version cleanup: which files are cleaned and which of their older
/// versions are deleted. The current version is not part of a file's version history, so it is
/// never selected.
/// </summary>
public static class VersionCleanupSelectionRules
{
    // Pages and OneNote notebooks are edited through their own apps rather than uploaded as
    // documents, so their version history is left alone.
    private static readonly HashSet<string> UnsupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".aspx", ".one", ".onetoc2"
    };

    /// <summary>
    /// A name without an extension is not supported; that includes the empty file name of a
    /// folder row, which the RecursiveAll item query returns along with the files.
    /// </summary>
    public static bool IsSupportedFileType(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        return extension.Length > 1 && !UnsupportedExtensions.Contains(extension);
    }

    /// <summary>
    /// Keeps the <see cref="VersionCleanupOptions.KeepLast"/> newest versions and, with
    /// <see cref="VersionCleanupOptions.KeepFirst"/>, the oldest one; returns the rest, newest first.
    /// </summary>
    public static IEnumerable<FileVersion> SelectForDeletion(List<FileVersion> versionsNewestFirst, VersionCleanupOptions options)
    {
        var candidates = versionsNewestFirst.Skip(options.KeepLast);
        // The oldest version is the last of the list, so it is the last candidate when it is one.
        return options.KeepFirst ? candidates.SkipLast(1) : candidates;
    }
}
