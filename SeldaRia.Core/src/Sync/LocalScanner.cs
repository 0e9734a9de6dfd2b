using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SeldaRia.Core.Sync;

/// <summary>Reads the local folder: what is there, each file's id, and content hashes.</summary>
public static class LocalScanner
{
    public static LocalSnapshot Scan(string root, IgnoreRules rules, CancellationToken ct)
    {
        if (!Directory.Exists(root)) return new LocalSnapshot { RootMissing = true };
        var snap = new LocalSnapshot();
        var stack = new Stack<(string Full, string Rel)>();
        stack.Push((root, ""));
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (dir, rel) = stack.Pop();
            IEnumerable<FileSystemInfo> entries;
            try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                snap.Skipped.Add(new SkippedItem(rel, "Couldn't read this folder: " + e.Message));
                continue;
            }
            foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                var name = entry.Name;
                var path = SyncPath.Join(rel, name);
                var isFolder = entry is DirectoryInfo;
                if (name.StartsWith(".seldaria-sync-", StringComparison.Ordinal) || name.StartsWith("..seldaria-sync-", StringComparison.Ordinal))
                {
                    if (!isFolder) snap.Leftovers.Add(entry.FullName);
                    continue;
                }
                if (rules.Ignores(name, path, isFolder)) continue;
                if (entry.LinkTarget is not null)
                {
                    snap.Skipped.Add(new SkippedItem(path, "Links and shortcuts to other places aren't synced"));
                    continue;
                }
                var key = SyncPath.Key(path);
                if (snap.Items.ContainsKey(key))
                {
                    snap.Skipped.Add(new SkippedItem(path, "Another item in this folder has the same name"));
                    continue;
                }
                var item = ToItem(entry, path);
                snap.Items[key] = item;
                if (isFolder) stack.Push((entry.FullName, path));
                else
                {
                    snap.FileCount++;
                    snap.TotalBytes += item.Size;
                }
            }
        }
        return snap;
    }

    /// <summary>The item at a relative path now, or null if nothing is there.</summary>
    public static LocalItem? Stat(string root, string relative)
    {
        var full = SyncPath.Full(root, relative);
        FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        return info.Exists ? ToItem(info, relative) : null;
    }

    private static LocalItem ToItem(FileSystemInfo info, string path) => new(
        path, info is DirectoryInfo, info is FileInfo f ? f.Length : 0, info.LastWriteTimeUtc.Ticks, FileId(info.FullName));

    /// <summary>Hashes the files named (key → relative path); a file that can't be read is left out.</summary>
    public static async Task<Dictionary<string, string>> HashAllAsync(string root, Dictionary<string, string> files, CancellationToken ct)
    {
        var hashes = new Dictionary<string, string>();
        foreach (var (key, rel) in files)
            if (await HashAsync(SyncPath.Full(root, rel), ct).ConfigureAwait(false) is { } hash)
                hashes[key] = hash;
        return hashes;
    }

    /// <summary>SHA-256 of the file's content in lowercase hex, or null if it can't be read.</summary>
    public static async Task<string?> HashAsync(string fullPath, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, true);
            return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Another program holds the file open in a way that keeps us out (Windows error 32 or 33).</summary>
    public static bool IsSharingViolation(Exception e) => e is IOException && (e.HResult & 0xFFFF) is 32 or 33;

    public static bool IsLockedForReading(string full)
    {
        try
        {
            using var _ = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return false;
        }
        catch (Exception e) { return IsSharingViolation(e); }
    }

    private static ulong FileId(string full)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var handle = CreateFileW(full, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
                return !handle.IsInvalid && GetFileInformationByHandle(handle, out var info)
                    ? ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow
                    : 0;
            }
            if (OperatingSystem.IsLinux())
            {
                // struct statx is laid out the same on every Linux architecture; stx_ino is at byte 32.
                var buffer = new byte[256];
                return statx(-100, full, 0, 0x100, buffer) == 0 ? BitConverter.ToUInt64(buffer, 32) : 0;
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        return 0;
    }

    // FILETIME is two DWORDs, so the native struct is 4-byte aligned: no padding before the times.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out ByHandleFileInformation info);

    [DllImport("libc")]
    private static extern int statx(int dirfd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, byte[] buffer);
}
