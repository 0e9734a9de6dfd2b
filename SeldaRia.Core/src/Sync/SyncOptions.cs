using SeldaRia.Core.Util;

namespace SeldaRia.Core.Sync;

/// <summary>
/// Tunables for <see cref="SyncEngine"/>. Defaults match the spec:
/// 60 s poll interval, ~2 s event debounce, 2 s settle window, max 2
/// concurrent transfers per remote.
/// </summary>
public sealed class SyncOptions
{
    /// <summary>Poll interval: reconcile even when no watcher events fire. Default 60 s.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Watcher event coalescing window. Default ~2 s.</summary>
    public TimeSpan DebounceDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a file's size/mtime must stay stable before it counts as settled. Default 2 s.</summary>
    public TimeSpan SettleTime { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>How long to wait before retrying a file that is locked/busy. Default 30 s.</summary>
    public TimeSpan BusyRetry { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Maximum concurrent uploads/downloads per remote. Default 2.</summary>
    public int MaxConcurrentTransfers { get; set; } = 2;

    /// <summary>
    /// When true, deletes are applied without per-file confirmation (deploy
    /// "sync all without confirmation"). A mass delete may still require
    /// confirmation before being finalized — see <see cref="MassDeleteThreshold"/>.
    /// </summary>
    public bool AutoConfirm { get; set; }

    /// <summary>This machine's name, used in conflict-copy filenames. Default: the (sanitized) machine name.</summary>
    public string DeviceName { get; set; } = DefaultDeviceName();

    /// <summary>Where local deletions are moved instead of erased.</summary>
    public ILocalTrash Trash { get; set; } = LocalTrash.Default;

    /// <summary>Treat path names case-insensitively (Windows-style safety checks) and orphan hidden temp files. True on Windows.</summary>
    public bool WindowsNames { get; set; } = OperatingSystem.IsWindows();

    /// <summary>When an apply pass would delete at least this many paths at once (and more than half of the
    /// local set), the deletions are gated: deferred or auto-deleted per <see cref="AutoConfirm"/>.
    /// Guards against a transiently empty tree or a catastrophic mapping change. 0 disables the check.</summary>
    public int MassDeleteThreshold { get; set; } = 25;

    /// <summary>The sanitized machine name, or "PC" when the machine name is blank.</summary>
    public static string DefaultDeviceName()
    {
        // This is read once per SyncOptions instance through the DeviceName initializer, so
        // renaming the machine later does not change the name used by options that already exist.
        var name = Environment.MachineName;
        // Whitespace-only names count as blank too, not just null or empty, so a name like "  "
        // also falls back to "PC" instead of producing a conflict-copy suffix with no visible
        // device name.
        if (string.IsNullOrWhiteSpace(name))
            name = "PC";
        // The "PC" fallback is applied before sanitizing, so SafeName always receives a non-blank
        // input; whether its output can still be blank depends on SafeName itself.
        return AppPaths.SafeName(name);
    }
}
