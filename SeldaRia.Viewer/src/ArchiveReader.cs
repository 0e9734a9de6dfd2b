/*
 * Opens archives for listing and extraction. Multi-entry formats such as zip, 7z, rar and tar go
 * through the SharpCompress archive factory. Single-file streams such as gz or xz are instead
 * decompressed to a scratch directory. Sniff maps leading bytes to the format tags that Open and
 * OpenCompressed accept. Each ArchiveReader builds its ArchiveListing once, at construction, and
 * keeps each library entry as a Handle so Extract can reopen it later under a lock that Dispose
 * also takes. Password failures surface as ArchivePasswordException, and format failures as
 * ViewerException.
 */
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Compressors.Xz;
using SharpCompress.Compressors.ZStandard;
using SharpCompress.Readers;
using SeldaRia.Core.Util;

namespace SeldaRia.Viewer;

public sealed class ArchiveEntryInfo
{
    public required string Path { get; init; }
    /// <summary>
    /// Trailing slashes are stripped first, so a directory path "docs/" gives "docs" rather than an
    /// empty name.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/'));
    /// <summary>
    /// Everything before the last slash: "a/b/c.txt" gives "a/b", and a top-level "c.txt" gives "".
    /// </summary>
    public string ParentPath
    {
        get
        {
            var p = Path.TrimEnd('/');
            int i = p.LastIndexOf('/');
            return i >= 0 ? p[..i] : "";
        }
    }
    public long Size { get; init; }
    public long Packed { get; init; }
    public DateTime? Modified { get; init; }
    public bool IsDirectory { get; init; }
    public bool IsEncrypted { get; init; }
    public string Method { get; init; } = "";
    public long Crc { get; init; }
    /// <summary>
    /// Fraction of space saved, for example Size 1000 and Packed 250 give 0.75. It is null when
    /// either size is zero or when packing did not shrink the entry.
    /// </summary>
    public double? Ratio => Size > 0 && Packed > 0 && Packed < Size ? 1.0 - (double)Packed / Size : null;
    /// <summary>
    /// The library entry this record came from, which Extract opens. It is null for the single-file
    /// pseudo-entry.
    /// </summary>
    internal object? Handle { get; init; }
}

public sealed class ArchiveListing
{
    public required string Format { get; init; }
    public required List<ArchiveEntryInfo> Entries { get; init; }
    public bool IsSolid { get; init; }
}

public sealed class ArchivePasswordException : Exception
{
    public ArchivePasswordException(string message) : base(message) { }
}

/// Thread-safe read-only view over an archive of any supported type.
public sealed class ArchiveReader : IDisposable
{
    /// <summary>
    /// Stream the archive was opened over, disposed after the archive. It is Stream.Null for
    /// single-file readers.
    /// </summary>
    private readonly Stream _stream;
    private IArchive? _archive;
    public ArchiveListing Listing { get; }
    /// <summary>
    /// Serialises entry reads and disposal, because all entries of one archive read from the same
    /// underlying stream.
    /// </summary>
    private readonly object _lock = new();

    private ArchiveReader(Stream stream, IArchive archive, string format)
    {
        _stream = stream;
        _archive = archive;
        var list = new List<ArchiveEntryInfo>();
        foreach (var e in archive.Entries)
        {
            // Backslashes become forward slashes and leading slashes are removed. Entries whose
            // key becomes empty are skipped, and the trailing slash of directory keys is dropped
            // so they match their children's ParentPath.
            var path = (e.Key ?? "").Replace('\\', '/').TrimStart('/');
            if (path.Length == 0) continue;
            list.Add(new ArchiveEntryInfo
            {
                Path = path.TrimEnd('/'),
                Size = e.Size,
                Packed = e.CompressedSize,
                Modified = e.LastModifiedTime,
                IsDirectory = e.IsDirectory,
                IsEncrypted = e.IsEncrypted,
                Method = MethodName(e),
                Crc = e.Crc,
                Handle = e,
            });
        }
        Listing = new ArchiveListing { Format = format, Entries = list, IsSolid = archive.IsSolid };
    }

    // Single-file "archives" (.gz, .bz2 …) expose one pseudo-entry backed by the
    // already decompressed file.
    private ArchiveReader(string file, string name, string format, long packed)
    {
        _stream = Stream.Null;
        _singleFile = file;
        _singleName = name;
        Listing = new ArchiveListing
        {
            Format = format,
            Entries = [new ArchiveEntryInfo
            {
                Path = name,
                Size = new FileInfo(file).Length,
                Packed = packed,
                Modified = File.GetLastWriteTime(file),
            }],
        };
    }

    /// <summary>
    /// Encrypted entries report "Encrypted" whatever their compression; Unknown gives an empty
    /// string, and unlisted types fall back to the enum name.
    /// </summary>
    private static string MethodName(IEntry e) => e.IsEncrypted ? "Encrypted" : e.CompressionType switch
    {
        CompressionType.None => "Stored",
        CompressionType.Deflate => "Deflate",
        CompressionType.Deflate64 => "Deflate64",
        CompressionType.BZip2 => "BZip2",
        CompressionType.LZMA => "LZMA",
        CompressionType.PPMd => "PPMd",
        CompressionType.Rar => "RAR",
        CompressionType.LZip => "LZip",
        CompressionType.Xz => "XZ",
        CompressionType.GZip => "GZip",
        CompressionType.ZStandard => "Zstandard",
        CompressionType.Unknown => "",
        _ => e.CompressionType.ToString(),
    };

    /// Detects the format from magic bytes (and a filename hint for single-file streams).
    public static string Sniff(ReadOnlySpan<byte> head, string name)
    {
        var lower = name.ToLowerInvariant();
        // Checks run in order and the first match wins; zip only needs "PK" in the first two of at
        // least four bytes.
        if (head.Length >= 4 && head[0] == 'P' && head[1] == 'K') return "zip";
        if (head.Length >= 6 && head[..6].SequenceEqual(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C })) return "7z";
        if (head.Length >= 4 && head[..4].SequenceEqual("Rar!"u8)) return "rar";
        if (head.Length >= 2 && head[0] == 0x1F && head[1] == 0x8B) return "gz";
        if (head.Length >= 3 && head[..3].SequenceEqual("BZh"u8)) return "bz2";
        if (head.Length >= 6 && head[..6].SequenceEqual(new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 })) return "xz";
        if (head.Length >= 4 && head[..4].SequenceEqual(new byte[] { 0x28, 0xB5, 0x2F, 0xFD })) return "zst";
        if (head.Length >= 4 && head[..4].SequenceEqual("LZIP"u8)) return "lz";
        if (head.Length >= 4 && head[..4].SequenceEqual("MSCF"u8)) return "cab";
        // The tar "ustar" marker sits at offset 257, so this check needs more than 262 bytes.
        // Names ending in ".tar" or ".lzma" are then matched by extension alone.
        if (head.Length > 262 && head[257..262].SequenceEqual("ustar"u8)) return "tar";
        if (lower.EndsWith(".tar")) return "tar";
        if (lower.EndsWith(".lzma")) return "lzma";
        // Anything unrecognised is tagged "zip".
        return "zip"; // sharpcompress recognises most other formats from extension/content
    }

    public static ArchiveReader Open(Stream stream, string format, string? password = null)
    {
        // Header search is enabled only for the "zip" tag, which is also Sniff's fallback.
        var options = new ReaderOptions { Password = password, LookForHeader = format == "zip" };
        try
        {
            IArchive a = ArchiveFactory.Open(stream, options);
            // Display label: "7z" becomes "7-Zip" and other tags are upper-cased, for example
            // "rar" becomes "RAR".
            var fmt = format.ToUpperInvariant() == "7Z" ? "7-Zip" : format.ToUpperInvariant();
            return new ArchiveReader(stream, a, fmt);
        }
        catch (Exception ex) when (IsPasswordError(ex))
        {
            // This filter runs before the format filter, so a password failure of any exception
            // type is reported as a password problem. Exceptions matching neither filter propagate
            // unchanged.
            throw new ArchivePasswordException("This archive is protected with a password.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidFormatException or ArchiveException)
        {
            throw new ViewerException($"This doesn't look like a valid {format.ToUpperInvariant()} archive ({ex.Message}).", ex);
        }
    }

    /// Decompresses a single-file format (.gz/.bz2/.xz/.zst/.lz/.lzma) to the scratch dir.
    /// If the result is a tar (e.g. .tar.gz), returns an archive over it.
    public static ArchiveReader OpenCompressed(string file, string format, string originalName, string scratch)
    {
        // The output path derives from the inner name. If that file already exists in the scratch
        // directory, decompression is skipped and the earlier result is reused.
        var inner = InnerName(originalName, format);
        var target = System.IO.Path.Combine(scratch, AppPaths.SafeName(inner));
        if (!File.Exists(target))
        {
            // Output goes to a ".part" file that is moved over the target only after the copy
            // completes. An interrupted run therefore never leaves a partial file that the
            // File.Exists check above would accept.
            var tmp = target + ".part";
            using (var s = File.OpenRead(file))
            using (var o = File.Create(tmp))
            using (var d = Decompressor(s, format))
                d.CopyTo(o);
            File.Move(tmp, target, true);
        }
        // Size of the compressed input, shown as Packed for the pseudo-entry.
        var packed = new FileInfo(file).Length;
        // Treated as tar when the inner name says so (for example "x.tgz" gives "x.tar") or when
        // the decompressed bytes carry the ustar marker.
        if (inner.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) || LooksLikeTar(target))
        {
            // Treat as a real tar so individual entries are displayed/extracted.
            var fs = File.OpenRead(target);
            // Open is used only to obtain the parsed archive; the returned reader wraps the same
            // stream and archive under a combined label such as "TAR.GZ".
            var reader = Open(fs, "tar");
            return new ArchiveReader(fs, reader._archive!, $"TAR.{format.ToUpperInvariant()}");
        }
        // Otherwise a pseudo-entry reader is returned over the decompressed file.
        return new ArchiveReader(target, inner, format.ToUpperInvariant(), packed);
    }

    private static bool LooksLikeTar(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> b = stackalloc byte[263];
            // A read returning fewer than 263 bytes counts as not tar, and so does any I/O error.
            return fs.Read(b) == 263 && b[257..262].SequenceEqual("ustar"u8);
        }
        catch { return false; }
    }

    private static string InnerName(string name, string format)
    {
        var lower = name.ToLowerInvariant();
        // Tar shorthands are tested before plain suffixes: "logs.tgz" gives "logs.tar" and
        // "logs.tbz2" gives "logs.tar".
        foreach (var (ext, repl) in new (string Ext, string Repl)[]
        {
            (".tgz", ".tar"), (".tbz2", ".tar"), (".tbz", ".tar"), (".txz", ".tar"), (".tzst", ".tar"),
        })
            if (lower.EndsWith(ext)) return name[..^ext.Length] + repl;
        // Matching ignores case but keeps the original casing: "Data.JSON.GZ" gives "Data.JSON". A
        // name with no known suffix gets ".out" appended.
        foreach (var ext in new[] { ".gz", ".gzip", ".bz2", ".xz", ".zst", ".lz", ".lzma" })
            if (lower.EndsWith(ext)) return name[..^ext.Length];
        return name + ".out";
    }

    /// <summary>
    /// The keys are Sniff's single-file tags; any other tag, such as "tar" or "zip", throws
    /// ViewerException.
    /// </summary>
    private static Stream Decompressor(Stream input, string format) => format switch
    {
        "gz" => new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress),
        "bz2" => new BZip2Stream(input, SharpCompress.Compressors.CompressionMode.Decompress, true),
        "xz" => new XZStream(input),
        "zst" => new DecompressionStream(input, 0, true, true),
        "lz" => new LZipStream(input, SharpCompress.Compressors.CompressionMode.Decompress),
        "lzma" => LzmaAlone(input),
        _ => throw new ViewerException("This compression format isn't supported."),
    };

    private static Stream LzmaAlone(Stream input)
    {
        // .lzma "alone" container: 5-byte properties + 8-byte uncompressed size, then raw LZMA.
        var props = new byte[5];
        input.ReadExactly(props);
        var sizeBytes = new byte[8];
        input.ReadExactly(sizeBytes);
        // The size is read in the machine's byte order.
        long size = BitConverter.ToInt64(sizeBytes);
        // The compressed length is the whole stream minus the 13 header bytes, for example 1013 -
        // 13 = 1000. This requires a stream whose Length is available.
        return new LzmaStream(props, input, input.Length - 13, size);
    }

    public static bool IsPasswordError(Exception e)
    {
        // Walks the whole inner-exception chain. It matches either CryptographicException type, or
        // a message containing "password" or "encrypt" in any case.
        for (Exception? x = e; x != null; x = x.InnerException)
        {
            var m = x.Message;
            if (x is System.Security.Cryptography.CryptographicException or CryptographicException ||
                m.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("encrypt", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private readonly string? _singleFile;
    private readonly string? _singleName;
    /// <summary>
    /// Non-null only for readers built by the single-file constructor.
    /// </summary>
    public string? SingleFile => _singleFile;

    /// Copies the contents of a single entry to the output stream.
    public void Extract(ArchiveEntryInfo entry, Stream output, CancellationToken ct = default)
    {
        // Single-file readers ignore the entry argument and copy the whole decompressed file,
        // without taking the lock or checking cancellation.
        if (_singleFile != null)
        {
            using var src = File.OpenRead(_singleFile);
            src.CopyTo(output);
            return;
        }
        // Entries without a library handle, such as a pseudo-entry passed to a multi-entry reader,
        // are rejected.
        if (entry.Handle is not IArchiveEntry ae)
            throw new ViewerException("This entry can't be read.");
        lock (_lock)
        {
            // Cancellation is checked once after acquiring the lock, not during the copy.
            ct.ThrowIfCancellationRequested();
            try
            {
                using var s = ae.OpenEntryStream();
                s.CopyTo(output);
            }
            catch (Exception ex) when (IsPasswordError(ex))
            {
                throw new ArchivePasswordException("This file is protected with a password.");
            }
        }
    }

    public void Dispose()
    {
        // Taking the lock makes Dispose wait for an Extract in progress. Errors from either
        // disposal are ignored, and _archive is cleared.
        lock (_lock)
        {
            try { _archive?.Dispose(); } catch { }
            _archive = null;
            try { _stream.Dispose(); } catch { }
        }
    }

    /// Sanitize an archive-supplied path for safe display/extraction.
    public static string SafeRelative(string entryPath)
        => string.Join(System.IO.Path.DirectorySeparatorChar, entryPath.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p != "." && p != "..")
            .Select(AppPaths.SafeName));
}
