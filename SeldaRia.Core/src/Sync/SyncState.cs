using System.Text.Json.Serialization;
using SeldaRia.Core.Api;

namespace SeldaRia.Core.Sync;

/// <summary>A file or folder under the local root, as the scan saw it.</summary>
/// <param name="Path">Relative to the root, with '/'.</param>
/// <param name="MTime">Last write time in UTC ticks.</param>
/// <param name="FileId">The file system's id for it (NTFS file index, inode); 0 when unknown.</param>
public sealed record LocalItem(string Path, bool IsFolder, long Size, long MTime, ulong FileId);

/// <summary>A node under the remote root, at its relative path.</summary>
public sealed record RemoteItem(string Path, Node Node)
{
    public string Id => Node.Id;
    public bool IsFolder => Node.IsFolder;
}

/// <summary>What both sides looked like when a path was last in sync.</summary>
public sealed record SyncRecord
{
    public string Path { get; init; } = "";
    public bool IsFolder { get; init; }
    public string RemoteId { get; init; } = "";
    public long Size { get; init; }
    public long MTime { get; init; }
    public ulong FileId { get; init; }
    public string? Hash { get; init; }
    public long RemoteSize { get; init; }
    public DateTimeOffset RemoteUpdatedAt { get; init; }
    [JsonIgnore] public string Key => SyncPath.Key(Path);
}

/// <summary>One local folder paired with one SeldaRia folder.</summary>
public sealed record SyncPair
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string LocalPath { get; init; } = "";
    public string RemoteFolderId { get; init; } = "";
    public string RemoteFolderName { get; init; } = "";
    public SyncMode Mode { get; init; }
    public bool MirrorDeletions { get; init; }
    public List<string> IgnorePatterns { get; init; } = [];
    public bool InitialSyncDone { get; init; }
    [JsonIgnore] public bool IsConfigured => LocalPath.Length > 0 && RemoteFolderId.Length > 0;
    [JsonIgnore] public string LocalName => System.IO.Path.GetFileName(LocalPath.TrimEnd('/', '\\')) is { Length: > 0 } name ? name : LocalPath;
}

public sealed record SyncConfig
{
    public bool Enabled { get; init; }
    public bool Paused { get; init; }
    public string? UserId { get; init; }
    public List<SyncPair> Pairs { get; init; } = [];
}

/// <summary>What the engine remembers of one pair between passes.</summary>
public sealed class PairState
{
    public Dictionary<string, SyncRecord> Records { get; set; } = new();
    public Dictionary<string, BlockedItem> Blocked { get; set; } = new();
    public Dictionary<string, PendingUpload> Uploads { get; set; } = new();
    public DateTimeOffset? LastSync { get; set; }
}

/// <summary>A local file parked after its upload failed, until its size or time changes.</summary>
public sealed record BlockedItem(string Path, long Size, long MTime, string Message);

public sealed record SkippedItem(string Path, string Reason);

/// <summary>An upload session the server holds for a file, so an interrupted upload resumes.</summary>
public sealed record PendingUpload(string Path, long Size, long MTime, string ParentId, string UploadId);

/// <summary>One line of the activity list.</summary>
public sealed record SyncEvent
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Date { get; init; } = DateTimeOffset.Now;
    public SyncEventKind Kind { get; init; }
    public string Path { get; init; } = "";
    public string Detail { get; init; } = "";

    [JsonIgnore]
    public string Verb => Kind switch
    {
        SyncEventKind.Uploaded => "Uploaded",
        SyncEventKind.Downloaded => "Downloaded",
        SyncEventKind.DeletedRemote => "Moved to the SeldaRia trash:",
        SyncEventKind.DeletedLocal => "Moved to the Recycle Bin:",
        SyncEventKind.Renamed => "Renamed",
        SyncEventKind.Moved => "Moved",
        SyncEventKind.Conflict => "Kept both versions of",
        SyncEventKind.Created => "Created",
        SyncEventKind.Error => "Couldn't sync",
        _ => "",
    };
}

public sealed record SyncProgress
{
    public int Done { get; init; }
    public int Total { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public IReadOnlyList<string> Current { get; init; } = [];
    public double Fraction => BytesTotal > 0 ? Math.Clamp((double)BytesDone / BytesTotal, 0, 1)
        : Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}

/// <summary>What a plan would do, shown before the first sync or a large deletion.</summary>
public sealed class SyncSummary
{
    public bool FirstSync { get; set; }
    public long LocalBytes { get; set; }
    public int LocalFiles { get; set; }
    public int RemoteFiles { get; set; }
    public int Uploads { get; set; }
    public long UploadBytes { get; set; }
    public int Downloads { get; set; }
    public long DownloadBytes { get; set; }
    public int Compares { get; set; }
    public int Folders { get; set; }
    public int Conflicts { get; set; }
    public int RemoteDeletes { get; set; }
    public int LocalDeletes { get; set; }
    public bool IsEmpty => Uploads + Downloads + Compares + Folders + Conflicts + RemoteDeletes + LocalDeletes == 0;
}

/// <summary>The local folder, keyed by <see cref="SyncPath.Key"/>.</summary>
public sealed class LocalSnapshot
{
    public Dictionary<string, LocalItem> Items { get; } = new();
    public bool RootMissing { get; init; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public List<SkippedItem> Skipped { get; } = [];
    /// <summary>Full paths of the engine's own temporary files.</summary>
    public List<string> Leftovers { get; } = [];
}

/// <summary>The remote folder, keyed by <see cref="SyncPath.Key"/>; <see cref="ById"/> maps node ids to keys.</summary>
public sealed class RemoteSnapshot
{
    public Dictionary<string, RemoteItem> Items { get; } = new();
    public Dictionary<string, string> ById { get; } = new();
    public List<SkippedItem> Skipped { get; } = [];
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
}

public static class SyncModes
{
    public static readonly SyncMode[] All = [SyncMode.TwoWay, SyncMode.UploadOnly, SyncMode.DownloadOnly];

    public static bool Uploads(SyncMode mode) => mode is SyncMode.TwoWay or SyncMode.UploadOnly;
    public static bool Downloads(SyncMode mode) => mode is SyncMode.TwoWay or SyncMode.DownloadOnly;

    public static string Title(SyncMode mode) => mode switch
    {
        SyncMode.UploadOnly => "Upload only",
        SyncMode.DownloadOnly => "Download only",
        _ => "Two-way",
    };

    public static string Explanation(SyncMode mode) => mode switch
    {
        SyncMode.UploadOnly => "Files on this PC are copied to SeldaRia. Changes made in SeldaRia don't come back to this PC.",
        SyncMode.DownloadOnly => "Files in SeldaRia are copied to this PC. Changes made on this PC aren't uploaded.",
        _ => "Changes on either side are copied to the other, deletions included.",
    };
}
