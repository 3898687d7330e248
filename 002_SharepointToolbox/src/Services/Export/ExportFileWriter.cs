/*
 * Writes export text to disk as UTF-8, with a byte order mark for CSV and without one for HTML.
 * Whole strings go through File.WriteAllTextAsync. StringBuilder content goes through
 * WriteChunksAsync, which writes the builder's internal chunks one by one instead of first joining
 * them into a single string.
 */
using System.IO;
using System.Text;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Bounded-memory export writer. Streams StringBuilder chunks directly to disk
/// through a 64KB FileStream + StreamWriter pipeline, avoiding a second-pass
/// allocation of the full export text via builder.ToString().
/// </summary>
internal static class ExportFileWriter
{
    private static readonly UTF8Encoding Utf8WithBom = new(true);
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static Task WriteCsvAsync(string filePath, string csv, CancellationToken ct)
        => File.WriteAllTextAsync(filePath, csv, Utf8WithBom, ct);

    public static Task WriteHtmlAsync(string filePath, string html, CancellationToken ct)
        => File.WriteAllTextAsync(filePath, html, Utf8NoBom, ct);

    public static Task WriteCsvChunksAsync(string filePath, StringBuilder builder, CancellationToken ct)
        => WriteChunksAsync(filePath, builder, Utf8WithBom, ct);

    public static Task WriteHtmlChunksAsync(string filePath, StringBuilder builder, CancellationToken ct)
        => WriteChunksAsync(filePath, builder, Utf8NoBom, ct);

    private static async Task WriteChunksAsync(
        string filePath,
        StringBuilder builder,
        Encoding encoding,
        CancellationToken ct)
    {
        // FileMode.Create replaces any existing file, and FileShare.None keeps other handles from
        // opening it during the write.
        await using var fs = new FileStream(
            filePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 65536,
            options: FileOptions.Asynchronous | FileOptions.SequentialScan);

        await using var sw = new StreamWriter(fs, encoding, bufferSize: 65536);

        // The builder must not change while its chunks are enumerated. Cancellation is checked
        // between chunks, so a cancel can leave a partly written file.
        foreach (ReadOnlyMemory<char> chunk in builder.GetChunks())
        {
            ct.ThrowIfCancellationRequested();
            await sw.WriteAsync(chunk, ct);
        }

        // The flush runs before the await-using disposals, which close the writer first and then
        // the stream.
        await sw.FlushAsync(ct);
    }
}
