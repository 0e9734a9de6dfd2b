using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SeldaRia.Core.Util;

namespace SeldaRia.Viewer;

/// <summary>
/// Byte-level random access over a <see cref="ViewerSource"/> with a bounded LRU page
/// cache. This is what actually lets the hex view show a 32 GB disk image: nothing is
/// ever materialised whole. Reads are 64 KiB blocks; a miss kicks off an async reader
/// that fires <see cref="Changed"/> when the page lands so the virtualised list can
/// repaint the cell.
/// </summary>
public sealed class HexModel
{
    public const int BlockSize = 1 << 16;

    readonly Dictionary<long, byte[]> _blocks = new();
    readonly LinkedList<long> _order = new();
    readonly HashSet<long> _pending = new();

    public HexModel(ViewerSource source)
    {
        Source = source;
    }

    public long Size { get; private set; }
    public ViewerSource Source { get; }

    public event Action? Changed;

    /// <summary>Lets the host page UI-marshal work (the model never completes on a VM thread).</summary>
    public Action<Action>? Dispatch { get; set; }

    public async Task LoadAsync(CancellationToken ct)
    {
        Size = await Source.SizeAsync(ct);
        var firstLen = (int)Math.Min(Size, BlockSize);
        var first = await Source.ReadAsync(0, firstLen, ct);
        // Only a full first block is cached; a short read leaves block 0 to be fetched on demand.
        if (first.Length == firstLen) Store(0, first);
    }

    void Store(long block, byte[] data)
    {
        _blocks[block] = data;
        // Re-storing a block moves it to the most-recent end, so LinkedList order always matches
        // recency of storage.
        _order.Remove(block);
        _order.AddLast(block);
        // The cache holds at most 256 blocks of 64 KiB, about 16 MiB; the least recently stored
        // block is evicted first.
        while (_order.Count > 256)
        {
            _blocks.Remove(_order.First!.Value);
            _order.RemoveFirst();
        }
    }

    /// <summary>Byte at <paramref name="offset"/>, or -1 when unavailable. A miss schedules the read.</summary>
    public int ByteAt(long offset)
    {
        if (offset < 0 || offset >= Size) return -1;
        var block = offset / BlockSize;
        if (!_blocks.TryGetValue(block, out var data))
        {
            Fetch(block);
            return -1;
        }
        // Example: offset 70000 is block 1, index 4464 within it.
        var within = (int)(offset - block * BlockSize);
        return within < data.Length ? data[within] : -1;
    }

    public byte[] BytesAt(long offset, int count)
    {
        var list = new List<byte>(count);
        for (int i = 0; i < count; i++)
        {
            var b = ByteAt(offset + i);
            // Stops at the first unavailable byte, so the result can be shorter than count while
            // blocks are still loading.
            if (b < 0) break;
            list.Add((byte)b);
        }
        return list.ToArray();
    }

    void Fetch(long block)
    {
        // A block already in flight is not read twice, so repeated misses while scrolling cost one
        // read per block.
        if (_pending.Contains(block) || block < 0 || block * BlockSize >= Size) return;
        _pending.Add(block);
        var pos = block * BlockSize;
        var len = (int)Math.Min(BlockSize, Size - pos);
        // The read runs off the caller's thread; only the dispatched callback touches _blocks,
        // _order and _pending, and without Dispatch the block stays pending and is never stored.
        _ = Task.Run(async () =>
        {
            byte[]? bytes = null;
            try { bytes = await Source.ReadAsync(pos, len, default); }
            catch (Exception ex) { Log.Warn("viewer", $"hex block {block}: {ex.Message}"); }
            Dispatch?.Invoke(() =>
            {
                _pending.Remove(block);
                if (bytes is { Length: > 0 })
                {
                    Store(block, bytes);
                    Changed?.Invoke();
                }
            });
        });
    }

    /// <summary>
    /// Byte-pattern search with progress, forward or backward. Streams <paramref name="chunk"/> blocks
    /// with the needle length as overlap, so a needle spanning a block boundary still
    /// matches and nothing large is held in RAM. Returns the absolute offset of the hit,
    /// or -1. Cancellation is observed every chunk.
    /// </summary>
    public async Task<long> FindAsync(byte[] pattern, long from, bool backward,
        IProgress<double> progress, CancellationToken ct)
    {
        const int chunk = 1 << 20; // 1 MiB
        var overlap = pattern.Length - 1;
        // total is floored at 1 so the progress ratio never divides by zero when from is at or
        // past the end.
        long scanned = 0, total = backward ? Math.Max(1, from + 1) : Math.Max(1, Size - from);
        if (!backward)
        {
            long p = Math.Max(0, from);
            while (p < Size)
            {
                ct.ThrowIfCancellationRequested();
                // Each read is a chunk plus pattern.Length - 1 bytes, while p only advances by
                // chunk, so a match crossing a chunk edge falls wholly inside one buffer.
                var len = (int)Math.Min(chunk + overlap, Size - p);
                var buf = await Source.ReadAsync(p, len, ct);
                var hit = buf.AsSpan().IndexOf(pattern);
                if (hit >= 0) return p + hit;
                p += chunk;
                scanned += chunk;
                progress.Report(Math.Min(1, scanned / (double)total));
            }
        }
        else
        {
            // Starting the end bound a needle length past from lets a match that begins at from
            // itself be found, clamped to Size.
            long end = Math.Min(Size, from + pattern.Length);
            while (end > 0)
            {
                ct.ThrowIfCancellationRequested();
                var start = Math.Max(0, end - chunk - overlap);
                var buf = await Source.ReadAsync(start, (int)(end - start), ct);
                var hit = buf.AsSpan().LastIndexOf(pattern);
                if (hit >= 0) return start + hit;
                if (start == 0) break;
                // Moving end to start + overlap keeps pattern.Length - 1 bytes shared with the
                // next, earlier window, so a needle straddling the cut still matches. Example: a
                // 4-byte needle keeps 3 bytes.
                end = start + overlap;
                scanned += chunk;
                progress.Report(Math.Min(1, scanned / (double)total));
            }
        }
        return -1;
    }

    /// <summary>Parses "DE AD BE EF", "0xdeadbeef" or "deadbeef" into bytes; null on bad input.</summary>
    public static byte[]? ParseHex(string text)
    {
        var hex = new string(text.Replace("0x", "", StringComparison.OrdinalIgnoreCase)
            .Where(c => !char.IsWhiteSpace(c) && c != ',').ToArray());
        if (hex.Length == 0) return null;
        // A single digit such as "F" is taken as one byte, 0x0F.
        if (hex.Length == 1) hex = "0" + hex;
        if (hex.Length % 2 != 0) return null;
        try { return Convert.FromHexString(hex); }
        catch { return null; }
    }

    /// <summary>Accepts "0x1A2B", "1A2B", "76136", "50%" or "-32". Percent is of the total size.</summary>
    public long? ParseOffset(string text)
    {
        var t = text.Trim().ToLowerInvariant().Replace(",", "").Replace("_", "");
        if (t.Length == 0) return null;
        if (t.EndsWith('%') && double.TryParse(t[..^1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var pct))
            return (long)(Size * pct / 100d);
        if (t.StartsWith("0x") && long.TryParse(t[2..], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var hx)) return hx;
        // A leading minus counts back from the end: "-32" on a 1000-byte file gives 968.
        if (t.StartsWith('-') && long.TryParse(t[1..], out var rel)) return Size - rel;
        if (long.TryParse(t, out var dec)) return dec;
        // Plain digits parse as decimal first, so hex without 0x is only tried when the text has
        // letters a to f.
        if (long.TryParse(t, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out long raw)) return raw;
        return null;
    }
}
