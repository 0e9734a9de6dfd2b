using System.Text;
namespace SeldaRia.Core.Sync;

/// <summary>
/// What the tray shows. Immutable. The whole page reads one of these and nothing else,
/// so the page can never disagree with itself about what sync is doing.
/// </summary>
public sealed record SyncStatus(
    SyncStatusKind Kind,
    string? Message = null,
    SyncProgress? Progress = null,
    SyncSummary? Summary = null)
{
    /// <summary>The words you see. Derived, never stored, so it cannot drift from Kind.</summary>
    public string Label => Kind switch
    {
        SyncStatusKind.Off => "Off",
        SyncStatusKind.Idle => "Up to date",
        SyncStatusKind.Scanning => "Checking for changes…",
        SyncStatusKind.Syncing when Progress is { Total: > 0 } =>
            $"Syncing {Math.Min(Progress.Done + 1, Progress.Total)} of {Progress.Total}",
        SyncStatusKind.Syncing => "Syncing…",
        SyncStatusKind.Paused => "Paused",
        SyncStatusKind.NeedsConfirmation => "Waiting for you to confirm",
        SyncStatusKind.Offline => "Offline. Will retry",
        _ => Message ?? "Something went wrong",
    };

    /// <summary>True while the pass is actually running, so Sync Now can stand down instead of racing itself.</summary>
    public bool IsBusy => Kind is SyncStatusKind.Scanning or SyncStatusKind.Syncing;

    /// <summary>
    /// Shared instances are fine here because the record is immutable; with-expressions make
    /// copies.
    /// </summary>
    public static readonly SyncStatus Off = new(SyncStatusKind.Off);
    public static readonly SyncStatus Idle = new(SyncStatusKind.Idle);
    public static readonly SyncStatus Scanning = new(SyncStatusKind.Scanning);
    public static readonly SyncStatus Paused = new(SyncStatusKind.Paused);
    public static readonly SyncStatus Offline = new(SyncStatusKind.Offline);
    public static SyncStatus Error(string message) => new(SyncStatusKind.Error, message);
    public static SyncStatus Syncing(SyncProgress p) => new(SyncStatusKind.Syncing, Progress: p);
    public static SyncStatus Confirm(SyncSummary s) => new(SyncStatusKind.NeedsConfirmation, Summary: s);
}

/// <summary>
/// A relative path and the rules for it.
///
/// One rule, decided once: paths are relative to the sync root, always use '/', and compare as
/// NFC-normalized lowercase. Windows calls a file "Café" or "Café" depending on where it came
/// from, and Linux is case-sensitive, so without this the same cloud file was a conflict on one
/// machine and an every-sync delete on another.
/// </summary>
public static class SyncPath
{
    /// <summary>
    /// Two spellings of the same name give the same key, e.g. "Café" in composed or decomposed
    /// form, any case. Use this for comparing only, never as a path on disk.
    /// </summary>
    public static string Key(string path) =>
        path.Normalize(NormalizationForm.FormC).ToLowerInvariant();

    public static string Parent(string path)
    {
        var slash = path.LastIndexOf('/');
        // A top-level name has no slash, so its parent is the empty string, which stands for the
        // sync root.
        return slash < 0 ? "" : path[..slash];
    }

    public static string Name(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? path : path[(slash + 1)..];
    }

    public static string Join(string parent, string name) =>
        parent.Length == 0 ? name : parent + "/" + name;

    /// <summary>
    /// A top-level item has depth 0, and "a/b/c" has depth 2.
    /// </summary>
    public static int Depth(string path) => path.Count(c => c == '/');

    /// <summary>
    /// The check on the next character keeps "docs2" from counting as inside "docs". The comparison
    /// is ordinal on the raw path, so pass keys on both sides when case or normalization may
    /// differ.
    /// </summary>
    public static bool IsWithin(string path, string ancestor) =>
        path == ancestor
        || (path.Length > ancestor.Length && path.StartsWith(ancestor, StringComparison.Ordinal)
            && path[ancestor.Length] == '/');

    /// <summary>A real path under a root, or the root itself.</summary>
    public static string Full(string root, string relative) =>
        relative.Length == 0 ? root : Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// What a conflict copy is called.
    ///
    /// The shape is the one every sync product converged on, because each keeps it findable and
    /// neither sorts away from the file it is a copy of.
    /// </summary>
    public static string ConflictName(string name, string device, DateTimeOffset? date = null)
    {
        // The stamp uses '.' between hours, minutes and seconds because ':' is not allowed in
        // Windows file names; invariant culture keeps the digits the same on every machine, e.g.
        // "2024-03-05 14.07.09".
        var stamp = (date ?? DateTimeOffset.Now).ToLocalTime().ToString("yyyy-MM-dd HH.mm.ss",
            System.Globalization.CultureInfo.InvariantCulture);

        // Keep the extension at the end, or the copy has no type and the OS will not open it.
        var dot = name.LastIndexOf('.');
        // A leading dot (".bashrc") or a trailing dot ("notes.") counts as no extension, so the
        // whole name stays the stem and the tag goes at the end.
        var stem = dot > 0 && dot < name.Length - 1 ? name[..dot] : name;
        var ext = dot > 0 && dot < name.Length - 1 ? name[dot..] : "";

        // For "report.pdf" from "laptop", this gives "report (conflict from laptop 2024-03-05
        // 14.07.09).pdf".
        return $"{stem} (conflict from {device} {stamp}){ext}";
    }

    /// <summary>
    /// This matches the fixed text ConflictName writes, ordinal and case-sensitive, so a user-made
    /// name containing the same words also counts as a copy.
    /// </summary>
    public static bool IsConflictCopy(string name) => name.Contains(" (conflict from ", StringComparison.Ordinal);
}

/// <summary>
/// One thing to do, decided before anything is done.
///
/// The plan is built in full and shown in full before a single byte moves, because "it might be
/// deleting some files" is the version of this feature people are scared of.
/// </summary>
public sealed record SyncAction(SyncActionKind Kind, string Path)
{
    public LocalItem? Local { get; init; }
    public RemoteItem? Remote { get; init; }
    public string? Replacing { get; init; }
    public LocalItem? Expect { get; init; }
    public string? RemoteId { get; init; }
    public bool IsFolder { get; init; }
    public SyncRecord? Record { get; init; }

    private readonly string? _key;

    public string Key
    {
        // Computed on each read unless set, so a Key given at construction wins over the one Path
        // would give.
        get => _key ?? SyncPath.Key(Path);
        init => _key = value;
    }

    public static SyncAction CreateLocalFolder(string path, RemoteItem remote) =>
        new(SyncActionKind.CreateLocalFolder, path) { Remote = remote, IsFolder = true };

    public static SyncAction CreateRemoteFolder(LocalItem local) =>
        new(SyncActionKind.CreateRemoteFolder, local.Path) { Local = local, IsFolder = true };

    public static SyncAction LinkFolder(LocalItem local, RemoteItem remote) =>
        new(SyncActionKind.LinkFolder, local.Path) { Local = local, Remote = remote, IsFolder = true };

    public static SyncAction Upload(LocalItem local, string? replacing) =>
        new(SyncActionKind.Upload, local.Path) { Local = local, Replacing = replacing };

    public static SyncAction Download(RemoteItem remote, string path, LocalItem? expect) =>
        new(SyncActionKind.Download, path) { Remote = remote, Expect = expect };

    public static SyncAction Compare(LocalItem local, RemoteItem remote) =>
        new(SyncActionKind.Compare, local.Path) { Local = local, Remote = remote };

    public static SyncAction Conflict(LocalItem local, RemoteItem remote) =>
        new(SyncActionKind.Conflict, local.Path) { Local = local, Remote = remote };

    public static SyncAction TypeClash(LocalItem local, RemoteItem remote) =>
        new(SyncActionKind.TypeClash, local.Path) { Local = local, Remote = remote };

    public static SyncAction TrashRemote(string path, string id, bool isFolder) =>
        new(SyncActionKind.TrashRemote, path) { RemoteId = id, IsFolder = isFolder };

    public static SyncAction TrashLocal(LocalItem local) =>
        new(SyncActionKind.TrashLocal, local.Path) { Local = local, IsFolder = local.IsFolder };

    /// <summary>
    /// A Forget carries its key as both Path and Key, so the key is not normalized a second time.
    /// </summary>
    public static SyncAction Forget(string key) => new(SyncActionKind.Forget, key) { Key = key };

    public static SyncAction Refresh(SyncRecord record) =>
        new(SyncActionKind.Refresh, record.Path) { Record = record };

    /// <summary>Folders before files, creates before deletes.</summary>
    public int Phase => Kind switch
    {
        SyncActionKind.TypeClash => 0,
        SyncActionKind.CreateLocalFolder or SyncActionKind.CreateRemoteFolder or SyncActionKind.LinkFolder => 1,
        SyncActionKind.Upload or SyncActionKind.Download or SyncActionKind.Compare or SyncActionKind.Conflict => 2,
        SyncActionKind.TrashRemote or SyncActionKind.TrashLocal => 3,
        _ => 4,
    };

    /// <summary>
    /// Assumes the factory for each kind filled in the item read here; Conflict counts both sides
    /// because both are transferred.
    /// </summary>
    public long Bytes => Kind switch
    {
        SyncActionKind.Upload => Local!.Size,
        SyncActionKind.Download or SyncActionKind.Compare => Remote!.Node.Size,
        SyncActionKind.Conflict => Local!.Size + Remote!.Node.Size,
        _ => 0,
    };

    /// <summary>
    /// Kinds whose target must exist, or be creatable, on the local side when they run; TypeClash,
    /// Compare and Conflict need both sides.
    /// </summary>
    public bool NeedsLocalPresence => Kind is SyncActionKind.TypeClash or SyncActionKind.CreateLocalFolder
        or SyncActionKind.LinkFolder or SyncActionKind.Download or SyncActionKind.Compare or SyncActionKind.Conflict;

    public bool NeedsRemotePresence => Kind is SyncActionKind.TypeClash or SyncActionKind.CreateRemoteFolder
        or SyncActionKind.LinkFolder or SyncActionKind.Upload or SyncActionKind.Compare or SyncActionKind.Conflict;

    /// <summary>
    /// Refresh and Forget change only the stored records, so they are left out of the work count.
    /// </summary>
    public bool IsWork => Kind is not SyncActionKind.Refresh and not SyncActionKind.Forget;
}

/// <summary>
/// A rename or a move, told as what it is instead of as a delete and an add.
///
/// Drive assigns a file one id and never reuses it, so when the remote id we recorded is
/// sitting somewhere else with nothing wrong with it, the file moved and downloading the old
/// copy would throw away the move.
/// </summary>
public sealed record SyncMove(SyncRecord Record, LocalItem? ToLocal, RemoteItem? ToRemote)
{
    public bool IsLocal => ToLocal is not null;
    /// <summary>
    /// Remote is used only when there is no local side, so a record moved on both sides reports its
    /// local path.
    /// </summary>
    public string NewPath => ToLocal?.Path ?? ToRemote!.Path;
}

public sealed class SyncPlan
{
    /// <summary>
    /// Set when the safety check refused to plan, so executing it again with the next snapshot
    /// would not help — the remote read is broken and more passes will not fix it.
    /// </summary>
    public bool Deferred { get; set; }

    /// <summary>
    /// Holds every planned action, including Refresh and Forget, which fall in the last phase.
    /// </summary>
    public List<SyncAction> Actions { get; set; } = [];
    public SyncSummary Summary { get; set; } = new();
}
