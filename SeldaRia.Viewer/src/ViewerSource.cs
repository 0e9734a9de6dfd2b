using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using Microsoft.Win32.SafeHandles;

namespace SeldaRia.Viewer;

/// <summary>
/// One resolved file - the thing decoders read bytes from. When the link resolves to a local file,
/// reads go straight to disk; otherwise they are HTTP range requests against a signed URL that is
/// refreshed when it goes stale.
/// </summary>
public sealed class ViewerSource
{
    public ViewerItem Item { get; }

    public event Action<long, long>? Progress;

    // Shared by every viewer session so the process keeps one connection pool and one set of TLS
    // sessions warm; decompression is left to the video decoders, which manage their own buffers.
    internal static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        UseCookies = false,
        MaxConnectionsPerServer = 8,
        AutomaticDecompression = DecompressionMethods.None,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(20),
    }) { Timeout = TimeSpan.FromSeconds(90) };

    private readonly ViewerSession _session;
    private readonly object _lock = new();
    private string? _url;     // resolved remote URL
    private string? _local;   // local file path, set once the bytes are on disk
    private long? _size;
    private string? _cached;  // destination of a finished download
    private Task<string>? _download;

    public ViewerSource(ViewerItem item, ViewerSession session)
    {
        Item = item;
        _session = session;
        if (item.Size > 0) _size = item.Size;
    }

    /// <summary>Local path once the file is on disk either way, otherwise null.</summary>
    public string? LocalPath { get { lock (_lock) return _local ?? _cached; } }

    public bool IsLocal { get { lock (_lock) return _local != null; } }

    /// <summary>
    /// A fresh URL for this file - presigned links expire and some services rotate them after a
    /// while, so callers retry through here when a request comes back 401/403/410 (see SendRangeAsync).
    /// </summary>
    public async Task<string> UrlAsync(bool refresh = false, CancellationToken ct = default)
    {
        // The cached answer is reused unless a refresh is forced; a local path always wins over a
        // remote URL.
        lock (_lock) if (!refresh && (_url != null || _local != null)) return _local ?? _url!;
        string raw;
        try { raw = await Item.ResolveUrl!(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw new ViewerException(ex is ApiException ? ex.Message : $"Couldn't get this file. {ex.Message}", ex); }
        // Some services hand back a local path or a file URI instead of an HTTP link.
        var local = AsLocalPath(raw);
        lock (_lock)
        {
            // A link resolves to either a local path or a URL; only the matching field is set
            // here.
            if (local != null) _local = local;
            else _url = raw;
        }
        return local ?? raw;
    }

    /// <summary>The filesystem path inside a file URI or a rooted path, or null when the link isn't local.</summary>
    public static string? AsLocalPath(string raw)
    {
        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            if (uri.IsFile) return uri.LocalPath;
            if (uri.Scheme is "http" or "https") return null;
        }
        // Anything that is neither a file URI nor http(s), such as a bare drive path, counts as
        // local only when it is rooted.
        return Path.IsPathRooted(raw) ? raw : null;
    }

    public async Task<long> SizeAsync(CancellationToken ct = default)
    {
        // A size of 0 from the item is never cached in the constructor, so it is probed here
        // instead.
        lock (_lock) if (_size is { } cached) return cached;
        var url = await UrlAsync(ct: ct).ConfigureAwait(false);
        long size = 0;
        var local = LocalPath;
        if (local != null) size = new FileInfo(local).Length;
        else
        {
            // Content-Range carries the total even on an answer to a bytes=0-0 probe.
            using var res = await SendRangeAsync(url, 0, 0, retry: true, ct).ConfigureAwait(false);
            // An error reply's body says nothing about the file, so the size is reported as
            // unknown and left uncached for a later probe.
            if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable) return 0;
            // If the server ignores the range, ContentLength is the whole body and still gives the
            // size; 0 means the size is unknown.
            size = res.Content.Headers.ContentRange?.Length ?? res.Content.Headers.ContentLength ?? 0;
        }
        lock (_lock) _size = size;
        return size;
    }

    /// <summary>Up to <paramref name="count"/> bytes starting at <paramref name="offset"/> - the MediaSource reads through here.</summary>
    public async Task<byte[]> ReadAsync(long offset, int count, CancellationToken ct = default)
    {
        var size = await SizeAsync(ct).ConfigureAwait(false);
        long from = Math.Max(0, offset);
        // `to` is exclusive and clamped to the known size; with size 1000, offset 990 and count
        // 64, it gives 1000, so only 10 bytes are read. An unknown size (0) leaves the range
        // unclamped.
        long to = size > 0 ? Math.Min(offset + count, size) : offset + count;   // exclusive
        if (to <= from) return Array.Empty<byte>();
        // The size may have come with the item, so the link is resolved here before asking
        // whether the file is local.
        await UrlAsync(ct: ct).ConfigureAwait(false);
        var local = LocalPath;
        if (local != null)
        {
            // FileShare.ReadWrite | Delete lets a file still being written, or moved into place,
            // stay readable here.
            using var handle = File.OpenHandle(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buf = new byte[to - from];
            int read = 0;
            while (read < buf.Length)
            {
                int n = await RandomAccess.ReadAsync(handle, buf.AsMemory(read), from + read, ct).ConfigureAwait(false);
                // A read of 0 means end of file; the buffer is trimmed to what was actually read.
                if (n <= 0) break;
                read += n;
            }
            return read == buf.Length ? buf : buf[..read];
        }
        // FetchAsync takes an inclusive end, so the exclusive `to` is turned back into `to - 1`.
        return await FetchAsync(from, to - 1, retry: true, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendRangeAsync(string url, long from, long to, bool retry, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Range = new RangeHeaderValue(from, to);
        HttpResponseMessage res;
        try { res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { throw new ViewerException("Couldn't reach the file. Check your connection and try again.", ex); }
        // Most file servers answer a dead presigned link with 403, some with 401 or 410 Gone.
        // Take all of them as a stale URL and retry once with a fresh one; a second failure is
        // handed back as-is so a file that really is gone gets a real error instead of a loop.
        if ((res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone) && retry)
        {
            // The rejected response is disposed before retrying, so its connection goes back to
            // the pool.
            res.Dispose();
            var fresh = await UrlAsync(refresh: true, ct).ConfigureAwait(false);
            return await SendRangeAsync(fresh, from, to, retry: false, ct).ConfigureAwait(false);
        }
        return res;
    }

    private async Task<byte[]> FetchAsync(long from, long to, bool retry, CancellationToken ct)
    {
        var url = await UrlAsync(ct: ct).ConfigureAwait(false);
        using var res = await SendRangeAsync(url, from, to, retry, ct).ConfigureAwait(false);
        int status = (int)res.StatusCode;
        if (status == 206) return await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (status == 200)
        {
            // The server ignored the range; keep only what was asked for.
            await using var s = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Reading up to `to + 1` bytes covers the requested range; for example, asking for
            // 100..199 reads 200 bytes and keeps the last 100.
            long want = to + 1;
            var buf = new byte[Math.Min(want, int.MaxValue)];
            int read = 0;
            while (read < buf.Length)
            {
                int n = await s.ReadAsync(buf.AsMemory(read), ct).ConfigureAwait(false);
                if (n <= 0) break;
                read += n;
            }
            // A 200 reply starts at byte 0, so the first `from` bytes are dropped; a body shorter
            // than `from` yields an empty array, which the partition loop reports as an early
            // stop.
            int skip = (int)Math.Min(read, from);
            return buf[skip..read];
        }
        if (status == 416) return Array.Empty<byte>();
        throw new ViewerException(status == 404 ? "This file isn't available any more." : $"The server answered {status} for this file.");
    }

    /// <summary>
    /// Brings the whole file onto disk for consumers that need a local path, and hands that path
    /// back. A second call gets the first one's task: two decoders fed by one source must share a
    /// single copy, not race to write the same partial file.
    /// </summary>
    public Task<string> DownloadAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // A faulted or cancelled download is not handed back, so a later call starts a fresh
            // attempt instead of replaying the old failure.
            if (_download != null && !_download.IsFaulted && !_download.IsCanceled) return _download;
            return _download = DownloadCoreAsync(ct);
        }
    }

    /// <summary>
    /// Concurrent range streams writing into one shared handle.
    /// </summary>
    private sealed class Partition(ViewerSource source, SafeFileHandle handle, long total, CancellationToken ct)
    {
        // 8 MiB per request keeps per-request overhead low.
        public const int ChunkSize = 8 << 20;
        private readonly object gate = new();
        private long next, done;

        public async Task StreamAsync(int _)
        {
            for (; ; )
            {
                long from;
                lock (gate)
                {
                    // Offsets are handed out under the gate, so each chunk goes to exactly one
                    // stream and no two streams write the same region of the file.
                    if (next >= total) return;
                    from = next;
                    next = Math.Min(total, next + ChunkSize);
                }
                // The last chunk is cut at `total`; for example, a 20 MiB file gives 0..8Mi-1,
                // 8Mi..16Mi-1 and 16Mi..20Mi-1.
                var to = Math.Min(total, from + ChunkSize) - 1;
                var buf = await source.FetchAsync(from, to, retry: true, ct).ConfigureAwait(false);
                // An empty reply (416, or a short 200) would leave a hole in the file, so it is
                // treated as failure rather than skipped.
                if (buf.Length == 0) throw new ViewerException("The download stopped early. Try again.");
                await RandomAccess.WriteAsync(handle, buf, from, ct).ConfigureAwait(false);
                // Streams finish out of order, so the byte count is summed atomically and Progress
                // can fire on any of these threads.
                long now = Interlocked.Add(ref done, buf.LongLength);
                source.Progress?.Invoke(now, total);
            }
        }
    }

    private async Task<string> DownloadCoreAsync(CancellationToken ct)
    {
        // Resolving first lets a link that turns out to be local skip the download entirely.
        await UrlAsync(ct: ct).ConfigureAwait(false);
        var local = LocalPath;
        if (local != null) return local;
        var total = await SizeAsync(ct).ConfigureAwait(false);
        var target = _session.PathFor(Item);
        var part = target + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Progress?.Invoke(0, total);

        // Without a known size the chunks can't be planned, so the body is copied straight through
        // instead.
        if (total <= 0)
        {
            // Size unknown up front: stream the whole body through in one request.
            var url = await UrlAsync(ct: ct).ConfigureAwait(false);
            using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) throw new ViewerException($"The server answered {(int)res.StatusCode} for this file.");
            await using (var source = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dest = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16, useAsync: true))
                await source.CopyToAsync(dest, ct).ConfigureAwait(false);
        }
        else
        {
            // The handle is disposed in finally, so a failed stream still releases it; the
            // leftover .part file is replaced by FileMode.Create on the next try.
            var handle = File.OpenHandle(part, FileMode.Create, FileAccess.Write, FileShare.Read, FileOptions.Asynchronous);
            try
            {
                var p = new Partition(this, handle, total, ct);
                // Files no larger than one chunk get a single stream, because the extra streams
                // would find nothing left to claim.
                int streams = total > Partition.ChunkSize ? 4 : 1;
                await Task.WhenAll(Enumerable.Range(0, streams).Select(p.StreamAsync)).ConfigureAwait(false);
            }
            finally { handle.Dispose(); }
        }

        // The file only takes its final name once every chunk is written, so a partial download is
        // never seen at `target`.
        File.Move(part, target, overwrite: true);
        lock (_lock) _cached = target;
        Progress?.Invoke(total, total);
        Log.Info("viewer", $"downloaded {Item.Name} ({Format.Size(total, 1)}) in {sw.Elapsed.TotalSeconds:F1}s");
        return target;
    }

    /// <summary>
    /// A read-only stream over the file - the local file when there is one, otherwise range reads
    /// over the network.
    /// </summary>
    public async Task<Stream> OpenStreamAsync(CancellationToken ct = default)
    {
        await UrlAsync(ct: ct).ConfigureAwait(false);
        var local = LocalPath;
        if (local != null)
            return new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
        var size = await SizeAsync(ct).ConfigureAwait(false);
        return new RangeStream(this, size);
    }
}
