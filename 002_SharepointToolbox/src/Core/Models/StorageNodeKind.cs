/*
 * Node kinds: libraries, preservation holds, list attachments, recycle bin and subsites.
 */
namespace SharepointToolbox.Core.Models;

public enum StorageNodeKind
{
    Library,
    HiddenLibrary,
    PreservationHold,
    ListAttachments,
    RecycleBin,
    Subsite,
}
