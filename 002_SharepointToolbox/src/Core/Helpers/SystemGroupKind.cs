namespace SharepointToolbox.Core.Helpers;

/// <summary>
/// Classification of a principal as a SharePoint system-managed group.
/// </summary>
public enum SystemGroupKind
{
    /// <summary>Not a system group — normal user or regular member group.</summary>
    None,

    /// <summary>Bare "Limited Access System Group" (no GUID suffix).</summary>
    LimitedAccessBare,

    /// <summary>Limited Access System Group For Web &lt;GUID&gt;.</summary>
    LimitedAccessWeb,

    /// <summary>Limited Access System Group For List &lt;GUID&gt;.</summary>
    LimitedAccessList,

    /// <summary>SharingLinks.{guid}.OrganizationView/Edit/... — per-link container.</summary>
    SharingLink,
}
