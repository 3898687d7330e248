using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Transfers files between SharePoint document libraries.
/// Source files are enumerated with paged CAML queries (bypasses list view threshold)
/// and each file is copied or moved server-side via MoveCopyUtil.
/// When a server-side copy hits the list view threshold mid-transfer, falls back to
/// per-file stream copy (OpenBinaryStream + FileCreationInformation).
/// </summary>
public class FileTransferService : IFileTransferService
{
    /// <summary>
    /// 5,000 matches the list view threshold; above it on either side, the run is reported as a
    /// large-library transfer.
    /// </summary>
    private const int ListViewThresholdItemCount = 5_000;
    /// <summary>
    /// Page size stays well below the 5,000 threshold so each paged query is under the limit.
    /// </summary>
    private const int LargeLibraryPageSize = 500;

    public async Task<BulkOperationSummary<string>> TransferAsync(
        ClientContext sourceCtx,
        ClientContext destCtx,
        TransferJob job,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Pre-flight: measure library sizes via List.ItemCount (a list metadata field,
        // not list-view-bound, so it does not trip the threshold).
        int srcItemCount = await TryGetListItemCountAsync(sourceCtx, job.SourceLibrary, progress, ct);
        // Either count may be -1 when the read failed; -1 never exceeds the threshold, so an
        // unreadable library is treated as small.
        int dstItemCount = await TryGetListItemCountAsync(destCtx, job.DestinationLibrary, progress, ct);

        Serilog.Log.Information(
            "Transfer pre-flight: source={SrcLib} ({SrcCount} items), dest={DstLib} ({DstCount} items)",
            job.SourceLibrary, srcItemCount, job.DestinationLibrary, dstItemCount);

        // This check only changes the progress message; enumeration is paged and the stream
        // fallback stays available whatever the counts are.
        if (srcItemCount > ListViewThresholdItemCount || dstItemCount > ListViewThresholdItemCount)
        {
            progress.Report(OperationProgress.Indeterminate(
                $"Large library detected (source: {srcItemCount}, dest: {dstItemCount}). " +
                "Using paged enumeration and stream-copy fallback when needed."));
        }

        // Enumerate source files only when folder contents are to be transferred.
        IReadOnlyList<string> files;
        if (job.CopyFolderContents)
        {
            progress.Report(new OperationProgress(0, 0, "Enumerating source files...", IsIndeterminate: false));
            files = await EnumerateFilesAsync(sourceCtx, job, srcItemCount, progress, ct);
        }
        else
        {
            // With CopyFolderContents off, no files are listed, and the run only creates the
            // source folder at the destination when IncludeSourceFolder is set.
            files = [];
        }

        // An empty list still continues when IncludeSourceFolder is set, so the empty folder gets
        // created at the destination.
        if (files.Count == 0 && !job.IncludeSourceFolder)
        {
            progress.Report(new OperationProgress(0, 0, "No files found to transfer.", IsIndeterminate: false));
            return new BulkOperationSummary<string>([]);
        }

        // Resolve the absolute library root path (needed for per-file URL derivation).
        string? srcBasePath = await ResolveLibraryPathAsync(sourceCtx, job.SourceLibrary, job.SourceFolderPath, progress, ct);
        // Both paths are server-relative and have no trailing slash, e.g. "/sites/a/Docs/Reports".
        string? dstBasePath = await ResolveLibraryPathAsync(destCtx, job.DestinationLibrary, job.DestinationFolderPath, progress, ct);
        var srcLibraryRoot = await ResolveLibraryPathAsync(sourceCtx, job.SourceLibrary, string.Empty, progress, ct);

        // Cache of folder paths we already ensured exist in destination — avoids redundant EnsureFolderAsync round-trips.
        var ensuredFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // IncludeSourceFolder: prepend source folder name to destination path.
        if (job.IncludeSourceFolder)
        {
            // Determine the folder name: last segment of SourceFolderPath, or the library title if at root
            var folderName = !string.IsNullOrEmpty(job.SourceFolderPath)
                ? Path.GetFileName(job.SourceFolderPath.TrimEnd('/'))
                : job.SourceLibrary;

            // With a root-level source, the library title becomes the folder name, e.g. "Docs"
            // gives "/sites/b/Shared/Docs".
            if (!string.IsNullOrEmpty(folderName))
            {
                // Extend destination path with the source folder name
                dstBasePath = dstBasePath + "/" + folderName;

                // Create placeholder in destination and cache it
                await EnsureFolderCachedAsync(destCtx, dstBasePath, ensuredFolders, progress, ct);
            }
        }

        return await BulkOperationRunner.RunAsync<string>(
            items: files,
            processItem: async (fileRelUrl, idx, token) =>
            {
                // Compute the path of this file relative to the source folder
                // (strip the source folder prefix from the server-relative URL)
                var relativePart = fileRelUrl;
                // Selected files built from the library root may not lie under srcBasePath; those
                // keep their path below the library root, so their directory part gets recreated
                // under the destination.
                if (fileRelUrl.StartsWith(srcBasePath!, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "/sites/a/Docs/Reports/2025/q1.xlsx" with base
                    // "/sites/a/Docs/Reports" gives "2025/q1.xlsx".
                    relativePart = fileRelUrl.Substring(srcBasePath!.Length).TrimStart('/');
                }
                else if (fileRelUrl.StartsWith(srcLibraryRoot, StringComparison.OrdinalIgnoreCase))
                {
                    relativePart = fileRelUrl.Substring(srcLibraryRoot.Length).TrimStart('/');
                }

                // Destination folder = dstBasePath + relative subpath (without filename)
                var destFolderRelative = dstBasePath!;
                // Path.GetDirectoryName returns backslashes on Windows, so they are turned back
                // into URL slashes.
                var subDir = Path.GetDirectoryName(relativePart)?.Replace('\\', '/');
                if (!string.IsNullOrEmpty(subDir))
                {
                    destFolderRelative = dstBasePath + "/" + subDir;
                    // Ensure the subfolder exists in destination (cached — no redundant round-trip)
                    await EnsureFolderCachedAsync(destCtx, destFolderRelative, ensuredFolders, progress, token);
                }

                // Destination file URL
                var fileName = Path.GetFileName(relativePart);
                // Example: "/sites/b/Shared/Reports" + "2025" + "q1.xlsx" gives
                // "/sites/b/Shared/Reports/2025/q1.xlsx".
                var destFileUrl = destFolderRelative + "/" + fileName;

                await TransferSingleFileAsync(
                    sourceCtx, destCtx,
                    fileRelUrl, destFileUrl,
                    job, progress, token);

                Serilog.Log.Information("Transferred: {Source} -> {Dest}", fileRelUrl, destFileUrl);
            },
            progress: progress,
            ct: ct,
            maxConcurrency: 1);
    }

    // ---------------------------------------------------------------------------
    // Per-file transfer with list-view-threshold fallback
    // ---------------------------------------------------------------------------

    private async Task TransferSingleFileAsync(
        ClientContext sourceCtx,
        ClientContext destCtx,
        string srcFileUrl,
        string dstFileUrl,
        TransferJob job,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        try
        {
            // Server-side copy comes first; the stream path runs only when this throws a threshold
            // error. Other errors reach BulkOperationRunner as a per-item failure.
            await ServerSideTransferAsync(sourceCtx, destCtx, srcFileUrl, dstFileUrl, job, progress, ct);
        }
        catch (ServerException ex) when (IsListViewThresholdException(ex))
        {
            Serilog.Log.Warning(
                "Server-side transfer hit list-view threshold for {File} — falling back to stream copy.",
                srcFileUrl);
            await StreamTransferAsync(sourceCtx, destCtx, srcFileUrl, dstFileUrl, job, progress, ct);
        }
    }

    private async Task ServerSideTransferAsync(
        ClientContext sourceCtx,
        ClientContext destCtx,
        string srcFileUrl,
        string dstFileUrl,
        TransferJob job,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Convert relative URLs to absolute URLs for MoveCopyUtil
        var srcAbsoluteUrl = ToAbsoluteUrl(sourceCtx, srcFileUrl);
        var dstAbsoluteUrl = ToAbsoluteUrl(destCtx, dstFileUrl);

        // FromDecodedUrl takes unencoded URLs, so names with spaces or '#' are passed as they are.
        var srcPath = ResourcePath.FromDecodedUrl(srcAbsoluteUrl);
        var dstPath = ResourcePath.FromDecodedUrl(dstAbsoluteUrl);

        var overwrite = job.ConflictPolicy == ConflictPolicy.Overwrite;

        // Overwrite and KeepBoth are both false under Skip, so the server reports a conflict,
        // which the catch below turns into a skip.
        var opts = new MoveCopyOptions
        {
            KeepBoth = job.ConflictPolicy == ConflictPolicy.Rename,
            ResetAuthorAndCreatedOnCopy = false
        };

        try
        {
            if (job.Mode == TransferMode.Copy)
            {
                MoveCopyUtil.CopyFileByPath(sourceCtx, srcPath, dstPath, overwrite, opts);
                // Both copy and move are queued on the source context and run there, even when the
                // destination is on another site.
                await sourceCtx.ExecuteQueryRetryAsync(progress, ct);
            }
            else
            {
                MoveCopyUtil.MoveFileByPath(sourceCtx, srcPath, dstPath, overwrite, opts);
                await sourceCtx.ExecuteQueryRetryAsync(progress, ct);
            }
        }
        catch (ServerException ex) when (
            job.ConflictPolicy == ConflictPolicy.Skip &&
            ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
        {
            // Skip is spotted by the English "already exists" text; under other server languages
            // the conflict surfaces as a failure.
            Serilog.Log.Warning("Skipped (already exists): {File}", srcFileUrl);
        }
    }

    /// <summary>
    /// Per-file stream copy fallback used when the server-side copy hits the list view threshold.
    /// Read once into memory, then for Move: upload + delete source; for Copy: upload + leave source.
    /// </summary>
    private async Task StreamTransferAsync(
        ClientContext sourceCtx,
        ClientContext destCtx,
        string srcFileUrl,
        string dstFileUrl,
        TransferJob job,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Conflicts are resolved before the download, so a skipped file is never read.
        var effectiveDestUrl = await ResolveDestinationOnConflictAsync(destCtx, dstFileUrl, job, progress, ct);
        if (effectiveDestUrl is null)
        {
            Serilog.Log.Warning("Skipped (already exists, stream fallback): {File}", srcFileUrl);
            return;
        }

        var overwrite = job.ConflictPolicy == ConflictPolicy.Overwrite;

        ct.ThrowIfCancellationRequested();

        var file = sourceCtx.Web.GetFileByServerRelativeUrl(srcFileUrl);
        var streamResult = file.OpenBinaryStream();
        await sourceCtx.ExecuteQueryRetryAsync(progress, ct);

        using var source = streamResult.Value;
        using var buffer = new MemoryStream();
        // The whole file sits in memory before the upload, so peak memory grows with file size.
        await source.CopyToAsync(buffer, 81920, ct);
        // Rewind, or Files.Add would upload from the end of the stream and send nothing.
        buffer.Position = 0;

        var lastSlash = effectiveDestUrl.LastIndexOf('/');
        // effectiveDestUrl always holds a '/' because it is built from a folder path plus a file
        // name.
        var parentFolderUrl = effectiveDestUrl[..lastSlash];
        var fileNameOnly = effectiveDestUrl[(lastSlash + 1)..];

        var destFolder = destCtx.Web.GetFolderByServerRelativeUrl(parentFolderUrl);
        var createInfo = new FileCreationInformation
        {
            Url = fileNameOnly,
            Overwrite = overwrite,
            ContentStream = buffer
        };
        destFolder.Files.Add(createInfo);
        await destCtx.ExecuteQueryRetryAsync(progress, ct);

        if (job.Mode == TransferMode.Move)
        {
            // The source is deleted only after the upload has run, so a failed upload leaves the
            // source in place.
            sourceCtx.Web.GetFileByServerRelativeUrl(srcFileUrl).DeleteObject();
            await sourceCtx.ExecuteQueryRetryAsync(progress, ct);
        }
    }

    /// <summary>
    /// Resolves the destination file URL based on the transfer conflict policy.
    /// Returns the URL that should be written (may be unchanged, renamed, or unchanged-for-overwrite),
    /// or null if the file should be skipped because it already exists and the policy is Skip.
    /// </summary>
    private static async Task<string?> ResolveDestinationOnConflictAsync(
        ClientContext destCtx,
        string dstFileUrl,
        TransferJob job,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Overwrite needs no existence check; the URL is used as it is.
        if (job.ConflictPolicy == ConflictPolicy.Overwrite)
            return dstFileUrl; // Files.Add overwrite=true handles it.

        var exists = await FileExistsAsync(destCtx, dstFileUrl, progress, ct);
        if (!exists)
            return dstFileUrl;

        if (job.ConflictPolicy == ConflictPolicy.Skip)
            return null;

        // Rename: walk " (N)" suffixes until one is free, capped at 999 attempts.
        var lastSlash = dstFileUrl.LastIndexOf('/');
        var folderUrl = dstFileUrl[..lastSlash];
        var fileName = dstFileUrl[(lastSlash + 1)..];
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);

        // Each candidate costs one round-trip, so at most 999 checks, e.g. "report (1).docx", then
        // "report (2).docx".
        for (var n = 1; n <= 999; n++)
        {
            var candidate = $"{folderUrl}/{stem} ({n}){ext}";
            if (!await FileExistsAsync(destCtx, candidate, progress, ct))
                return candidate;
        }

        // Thrown to BulkOperationRunner, which records the file as failed.
        throw new InvalidOperationException(
            $"Could not find an unused destination filename for {dstFileUrl} after 999 attempts.");
    }

    private static async Task<bool> FileExistsAsync(
        ClientContext ctx,
        string fileServerRelativeUrl,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Every exception, not only 404, counts as "does not exist", so a network error can lead
        // to a name being reused.
        try
        {
            var file = ctx.Web.GetFileByServerRelativeUrl(fileServerRelativeUrl);
            ctx.Load(file, f => f.Exists);
            await ctx.ExecuteQueryRetryAsync(progress, ct);
            return file.Exists;
        }
        catch
        {
            // A file that doesn't exist surfaces as a ServerException with 404 — treat as "not exists".
            return false;
        }
    }

    /// <summary>
    /// Matched on message text in English, French, German and Spanish; other server languages do
    /// not trigger the stream fallback.
    /// </summary>
    internal static bool IsListViewThresholdException(Exception ex)
    {
        var msg = ex.Message ?? string.Empty;
        return msg.Contains("list view threshold", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("seuil d'affichage", StringComparison.OrdinalIgnoreCase)
            || (msg.Contains("seuil d", StringComparison.OrdinalIgnoreCase) && msg.Contains("liste", StringComparison.OrdinalIgnoreCase))
            || msg.Contains("Listenansichtsschwellenwert", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("umbral de vista de lista", StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------------------
    // Enumeration — path selection
    // ---------------------------------------------------------------------------

    private async Task<IReadOnlyList<string>> EnumerateFilesAsync(
        ClientContext ctx,
        TransferJob job,
        int sourceItemCount,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var list = ctx.Web.Lists.GetByTitle(job.SourceLibrary);
        var rootFolder = list.RootFolder;
        ctx.Load(rootFolder, f => f.ServerRelativeUrl);
        await ctx.ExecuteQueryRetryAsync(progress, ct);
        var libraryRoot = rootFolder.ServerRelativeUrl.TrimEnd('/');

        // User-driven selection: caller already resolved the exact file paths to copy.
        if (job.SelectedFilePaths.Count > 0)
        {
            // Selected paths are taken as relative to the library root, not to SourceFolderPath,
            // and are not checked against the server.
            return job.SelectedFilePaths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => libraryRoot + "/" + p.TrimStart('/'))
                .ToList();
        }

        var baseFolderUrl = libraryRoot;
        if (!string.IsNullOrEmpty(job.SourceFolderPath))
        {
            baseFolderUrl = baseFolderUrl + "/" + job.SourceFolderPath.TrimStart('/');
        }

        var files = new List<string>();

        // Paged enumeration keeps each query under the threshold, even when the library is very
        // large.
        await foreach (var item in SharePointPaginationHelper.GetItemsInFolderAsync(
            ctx,
            list,
            folderServerRelativeUrl: baseFolderUrl,
            recursive: true,
            viewFields: ["FSObjType", "FileRef", "FileDirRef"],
            ct: ct))
        {
            ct.ThrowIfCancellationRequested();

            var fsObjType = item["FSObjType"]?.ToString();
            // FSObjType "0" is a file; folders are skipped because they are created from each
            // file's path.
            if (fsObjType != "0") continue;

            var fileUrl = item["FileRef"]?.ToString();
            if (string.IsNullOrEmpty(fileUrl)) continue;

            // Skip files inside system folders (e.g. "_catalogs", "Forms") below the base folder.
            var fileDirRef = item["FileDirRef"]?.ToString() ?? string.Empty;
            // Only the segments below the base folder are checked, so a base path that itself
            // holds "_" or "Forms" still gets listed.
            if (HasSystemFolderSegment(fileDirRef, baseFolderUrl)) continue;

            files.Add(fileUrl);
        }

        return files;
    }

    /// <summary>
    /// True when any folder segment below <paramref name="baseFolderUrl"/> starts with "_"
    /// or is named "Forms".
    /// </summary>
    private static bool HasSystemFolderSegment(string fileDirRef, string baseFolderUrl)
    {
        if (string.IsNullOrEmpty(fileDirRef))
            return false;

        var normalizedBase = baseFolderUrl.TrimEnd('/');
        if (!fileDirRef.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
            return false;

        // Example: "/sites/a/Docs/Forms" with base "/sites/a/Docs" gives "Forms", so the item is
        // skipped.
        var relative = fileDirRef.Substring(normalizedBase.Length).Trim('/');
        if (string.IsNullOrEmpty(relative))
            return false;

        foreach (var segment in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // The match is by name only, so a user folder whose name starts with "_" is skipped
            // too.
            if (segment.StartsWith("_", StringComparison.Ordinal) ||
                segment.Equals("Forms", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    // ---------------------------------------------------------------------------
    // Item count helpers
    // ---------------------------------------------------------------------------

    private async Task<int> TryGetListItemCountAsync(
        ClientContext ctx,
        string libraryTitle,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        try
        {
            var list = ctx.Web.Lists.GetByTitle(libraryTitle);
            ctx.Load(list, l => l.ItemCount);
            await ctx.ExecuteQueryRetryAsync(progress, ct);
            return list.ItemCount;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(
                "Failed to read ItemCount for {Library}: {Error}", libraryTitle, ex.Message);
            // -1 means unknown; the caller only logs it and compares it with the threshold.
            return -1; // Unknown
        }
    }

    /// <summary>
    /// Ensures the folder exists in the destination once per transfer run,
    /// using <paramref name="cache"/> to skip folders already ensured.
    /// </summary>
    private async Task EnsureFolderCachedAsync(
        ClientContext ctx,
        string folderServerRelativeUrl,
        HashSet<string> cache,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var normalized = folderServerRelativeUrl.TrimEnd('/');
        // Added to the cache before the create runs, so a failed create is not retried later in
        // the same run.
        if (!cache.Add(normalized))
            return; // Already ensured this folder in this transfer run — skip.

        await EnsureFolderAsync(ctx, normalized, progress, ct);
    }

    private async Task EnsureFolderAsync(
        ClientContext ctx,
        string folderServerRelativeUrl,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        folderServerRelativeUrl = folderServerRelativeUrl.TrimEnd('/');

        // Check whether the folder already exists
        try
        {
            // Every exception here is treated as "missing" and creation goes on; a real failure
            // shows up at the create below.
            var existing = ctx.Web.GetFolderByServerRelativeUrl(folderServerRelativeUrl);
            ctx.Load(existing, f => f.Exists);
            await ctx.ExecuteQueryRetryAsync(progress, ct);
            if (existing.Exists) return;
        }
        catch
        {
            // Folder doesn't exist — proceed to create it
        }

        // Split into parent + leaf
        var lastSlash = folderServerRelativeUrl.LastIndexOf('/');
        // Stops the recursion at the server-relative root, e.g. "/sites".
        if (lastSlash <= 0) return; // Root cannot be created

        var parentUrl = folderServerRelativeUrl[..lastSlash];
        var leafName = folderServerRelativeUrl[(lastSlash + 1)..];

        if (string.IsNullOrEmpty(leafName)) return;

        // Guarantee the full parent chain exists before creating the leaf.
        await EnsureFolderAsync(ctx, parentUrl, progress, ct);

        var parentFolder = ctx.Web.GetFolderByServerRelativeUrl(parentUrl);
        parentFolder.Folders.Add(leafName);

        try
        {
            await ctx.ExecuteQueryRetryAsync(progress, ct);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(
                "EnsureFolder failed at {Parent}/{Leaf}: {Error}",
                parentUrl, leafName, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Converts a potentially relative URL (e.g. /sites/a/Docs/file.docx) to an absolute URL
    /// (e.g. https://tenant.sharepoint.com/sites/a/Docs/file.docx).
    /// </summary>
    private static string ToAbsoluteUrl(ClientContext ctx, string pathOrUrl)
    {
        if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return pathOrUrl;

        var uri = new Uri(ctx.Url);
        // Only the scheme and host of ctx.Url are kept; the site path must already be in
        // pathOrUrl.
        return $"{uri.Scheme}://{uri.Host}{(pathOrUrl.StartsWith("/") ? "" : "/")}{pathOrUrl}";
    }

    private static async Task<string> ResolveLibraryPathAsync(
        ClientContext ctx,
        string libraryTitle,
        string relativeFolderPath,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var list = ctx.Web.Lists.GetByTitle(libraryTitle);
        ctx.Load(list, l => l.RootFolder.ServerRelativeUrl);
        await ctx.ExecuteQueryRetryAsync(progress, ct);

        var basePath = list.RootFolder.ServerRelativeUrl.TrimEnd('/');
        if (!string.IsNullOrEmpty(relativeFolderPath))
            basePath = basePath + "/" + relativeFolderPath.TrimStart('/');

        // No trailing slash, which the prefix stripping in TransferAsync relies on.
        return basePath;
    }
}
