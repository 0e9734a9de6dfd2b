using System.Runtime.InteropServices;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Sync;

/// <summary>
/// Where sync puts what it deletes on this PC: the Recycle Bin on Windows; elsewhere, or when the
/// Recycle Bin refuses, a trash folder in the app's data (outside every sync root) that keeps the
/// path relative to the root.
/// </summary>
public sealed class LocalTrash : ILocalTrash
{
    public static ILocalTrash Default { get; } = new LocalTrash(AppPaths.Sub("Trash"));

    private readonly string _folder;

    public LocalTrash(string folder) => _folder = folder;

    public string MoveToTrash(string fullPath, string syncRoot)
    {
        if (OperatingSystem.IsWindows() && ToRecycleBin(fullPath)) return "Recycle Bin";
        var relative = Path.GetRelativePath(syncRoot, fullPath);
        var target = Path.Combine(_folder, DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"), relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        target = AppPaths.UniquePath(Path.GetDirectoryName(target)!, Path.GetFileName(target));
        if (Directory.Exists(fullPath)) Directory.Move(fullPath, target);
        else File.Move(fullPath, target);
        return target;
    }

    private static bool ToRecycleBin(string fullPath)
    {
        var op = new ShFileOp
        {
            Func = 3, // FO_DELETE
            From = fullPath + "\0\0",
            Flags = 0x0040 | 0x0010 | 0x0400 | 0x0004, // allow undo, no confirmation, no error UI, silent
        };
        return SHFileOperationW(ref op) == 0 && !op.AnyAborted && !Path.Exists(fullPath);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOp
    {
        public IntPtr Hwnd;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public bool AnyAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOp op);
}
