namespace SharepointToolbox.Core.Models;

public class TenantProfile
{
    /// <summary>
    /// String properties default to empty rather than null, so callers never need null checks on
    /// them.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string TenantUrl { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Optional per-tenant app registration id.
    /// </summary>
    public string? AppId { get; set; }

    /// <summary>
    /// Optional client branding logo.
    /// </summary>
    public LogoData? ClientLogo { get; set; }
}

public class TransferJob
{
    public string SourceSiteUrl { get; set; } = string.Empty;
    public string SourceLibrary { get; set; } = string.Empty;
    public string SourceFolderPath { get; set; } = string.Empty;
    public string DestinationSiteUrl { get; set; } = string.Empty;
    public string DestinationLibrary { get; set; } = string.Empty;
    public string DestinationFolderPath { get; set; } = string.Empty;
    public TransferMode Mode { get; set; }
    public ConflictPolicy ConflictPolicy { get; set; } = ConflictPolicy.Overwrite;
    /// <summary>
    /// Chooses whether the source folder itself is recreated at the destination or only its
    /// contents are placed there.
    /// </summary>
    public bool IncludeSourceFolder { get; set; }

    /// <summary>File-scoped transfer: source file paths selected by the user; empty when the whole <see cref="SourceFolderPath"/> is transferred.</summary>
    public IReadOnlyList<string> SelectedFilePaths { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Whether folder contents are copied. Defaults to true.
    /// </summary>
    public bool CopyFolderContents { get; set; } = true;
}
