using System.Text.Json.Serialization;

namespace SeldaRia.Core.Sync;

/// <summary>
/// One thing sync can do about a single local path, planned from the local file vs the cloud entry:
/// upload it, download it, compare it, flag a conflict, send it to a trash, link two folders, or
/// <see cref="Forget"/> a path that's gone from both sides.
/// </summary>
public enum SyncActionKind
{
    /// <summary>A local file shares a name with a cloud folder (or the reverse); can't be reconciled without the user's say-so.</summary>
    TypeClash,
    /// <summary>The cloud folder is there but this computer doesn't have it yet.</summary>
    CreateLocalFolder,
    /// <summary>A local folder has no cloud counterpart; it is mirrored in the cloud.</summary>
    CreateRemoteFolder,
    /// <summary>Both sides already have this folder independently; keep one link to the existing cloud folder rather than minting a second one.</summary>
    LinkFolder,
    /// <summary>A local file the cloud doesn't know about yet — upload it.</summary>
    Upload,
    /// <summary>A cloud file this computer doesn't have yet — download it.</summary>
    Download,
    /// <summary>A file present on both sides that may have changed — compare before anything transfers.</summary>
    Compare,
    /// <summary>Both sides changed; needs a user choice before anything transfers.</summary>
    Conflict,
    /// <summary>The local folder is gone but the cloud folder is still there; the cloud copy goes to the server trash.</summary>
    TrashRemote,
    /// <summary>The cloud folder is gone but this computer's folder is still there; this computer's folder goes into the local SeldaRia trash folder.</summary>
    TrashLocal,
    /// <summary>A row that's gone from both sides — drop the sync bookkeeping so a later run doesn't keep trying.</summary>
    Forget,
    /// <summary>Nothing transfers; the view is refreshed.</summary>
    Refresh,
}
