/*
 * Feeds libVLC a media input whose bytes come from HTTP GET requests sent through one shared .NET
 * HttpClient. CreateMedia gives libVLC a static callback table and this source's GCHandle address.
 * Each Open builds a Reader with its own GCHandle, which libVLC then passes back to Read, Seek and
 * Close. A Reader sends a Range request from its Position, reads the body in order, reopens the
 * request after a seek or a dropped connection, and learns the total size from Content-Range or
 * Content-Length. Abort sets a shared flag and closes every registered reader, and Dispose aborts
 * and then frees the source's handle.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SeldaRia.Core.Util;

namespace SeldaRia.Player.Native;

/// <summary>
/// libVLC input served by .NET over HTTP, so requests go through .NET's HTTP
/// stack rather than VLC's own.
///
/// VLC's callbacks run synchronously on its own thread, so each opened stream
/// gets its own reader issuing its own Range request.
/// </summary>
internal sealed partial class HttpMediaSource : IDisposable
{
    /// <summary>
    /// All sources share this client, so connections are pooled between requests.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
    })
    {
        // There is no overall timeout because a response body is streamed for as long as playback
        // reads it; Abort ends a stalled read by closing the stream.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>Callback table passed to libVLC, shared by all instances.</summary>
    private static nint _table;

    /// <summary><c>libvlc_media_open_cbs</c>: version 0, open, read, seek, close.</summary>
    private static unsafe nint Table => _table != 0 ? _table : _table = PlayerCallbacks.Alloc(0,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint*, ulong*, int>)&Open,
        (nint)(delegate* unmanaged[Cdecl]<nint, byte*, nuint, nint>)&Read,
        (nint)(delegate* unmanaged[Cdecl]<nint, ulong, int>)&Seek,
        (nint)(delegate* unmanaged[Cdecl]<nint, void>)&Close);

    private readonly string _url;
    private readonly IReadOnlyDictionary<string, string> _headers;
    /// <summary>
    /// Its address is the opaque libVLC passes to Open. If Dispose has already freed it, FromIntPtr
    /// throws in Open, which is caught and returns -1.
    /// </summary>
    private GCHandle _handle;
    private volatile bool _aborted;
    /// <summary>
    /// The open readers, so Abort can reach them. Only the keys are used; entries are added in Open
    /// and removed in Close.
    /// </summary>
    private readonly ConcurrentDictionary<Reader, byte> _readers = new();

    public HttpMediaSource(string url, IReadOnlyDictionary<string, string> headers)
    {
        _url = url;
        _headers = headers;
        _handle = GCHandle.Alloc(this);
    }

    public nint CreateMedia() => Vlc.libvlc_media_new_callbacks(Table,
        GCHandle.ToIntPtr(_handle));

    /// <summary>Fail any read blocked on the network so teardown cannot stall.</summary>
    public void Abort()
    {
        // The flag is set before readers are closed, so a later Read, Start loop or reconnect
        // filter sees it and fails instead of reopening.
        _aborted = true;
        foreach (var r in _readers.Keys)
            r.Close();
    }

    public void Dispose()
    {
        Abort();
        if (_handle.IsAllocated)
            _handle.Free();
    }

    // --- callbacks ---

    private static Reader? ReaderFrom(nint data)
    {
        if (data == IntPtr.Zero) return null;
        // A freed handle makes FromIntPtr throw; returning null lets the callbacks report an error
        // instead of throwing across the native boundary.
        try { return GCHandle.FromIntPtr(data).Target as Reader; }
        catch { return null; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe int Open(nint opaque, nint* datap, ulong* sizep)
    {
        try
        {
            var me = GCHandle.FromIntPtr(opaque).Target as HttpMediaSource;
            if (me == null || me._aborted) return -1;

            var reader = new Reader(me);
            // Start connects right away so the size can be reported; on failure nothing is
            // registered or allocated.
            if (!reader.Start()) return -1;

            reader.Handle = GCHandle.Alloc(reader);
            me._readers[reader] = 0;
            *datap = GCHandle.ToIntPtr(reader.Handle);
            *sizep = reader.Length is { } len && len >= 0 ? (ulong)len : ulong.MaxValue;
            return 0;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Returns bytes read, 0 at EOF, or -1 on error. <paramref name="length"/> is
    /// clamped to 1 MiB per call; a short read is fine.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe nint Read(nint data, byte* buffer, nuint length)
    {
        try
        {
            var r = ReaderFrom(data);
            if (r == null || r.Source._aborted) return -1;
            // At a known end, report EOF without a request: with Length 5000 and Position 5000,
            // this returns 0.
            if (r.Length is { } len && r.Position >= len) return 0;

            // A 4 MiB request becomes 1,048,576 bytes, and a 4096-byte request stays 4096, so the
            // int cast cannot overflow.
            int want = (int)Math.Min(length, (nuint)(1 << 20));
            return r.ReadInto(new Span<byte>(buffer, want));
        }
        catch { return -1; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Seek(nint data, ulong offset)
    {
        try
        {
            var r = ReaderFrom(data);
            if (r == null) return -1;
            // Seeking only drops the connection and moves Position, so the next Read reopens at
            // the new offset and repeated seeks send no requests.
            r.SeekTo((long)offset);
            return 0;
        }
        catch { return -1; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Close(nint data)
    {
        try
        {
            var r = ReaderFrom(data);
            if (r == null) return;
            r.Close();
            // Removing the reader keeps Abort from touching a reader whose handle is freed next.
            r.Source._readers.TryRemove(r, out _);
            if (r.Handle.IsAllocated)
                r.Handle.Free();
        }
        catch { }
    }

    // --- one open stream ---

    private sealed class Reader
    {
        public readonly HttpMediaSource Source;
        public GCHandle Handle;
        public long Position;
        /// <summary>Total size, known once the response tells us.</summary>
        public long? Length;

        private readonly object _lock = new();
        private HttpResponseMessage? _response;
        private Stream? _stream;

        public Reader(HttpMediaSource source) => Source = source;

        /// <summary>Issue a Range request from <see cref="Position"/>.</summary>
        public bool Start()
        {
            // There are at most two tries. Non-success codes other than 416, and exceptions,
            // retry, and an abort stops the loop.
            for (int attempt = 0; attempt < 2 && !Source._aborted; attempt++)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, Source._url);
                    foreach (var (name, value) in Source._headers)
                        req.Headers.TryAddWithoutValidation(name, value);
                    // This is an open-ended range, "bytes=Position-".
                    req.Headers.Range = new RangeHeaderValue(Position, null);

                    // This blocks VLC's thread until the headers arrive; the body is read later
                    // through the stream.
                    var resp = Http.Send(req, HttpCompletionOption.ResponseHeadersRead);
                    if (!resp.IsSuccessStatusCode)
                    {
                        Log.Warn("player", $"http source {(int)resp.StatusCode} at {Position}");
                        resp.Dispose();
                        // Requested past the end: take the current position as
                        // the size if none is known yet.
                        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            // With Position 5000 and no known size, Length becomes 5000, so later
                            // Reads return 0 (EOF).
                            Length ??= Position;
                            return false;
                        }
                        continue;
                    }

                    if (resp.Content.Headers.ContentRange?.Length is { } total)
                        Length = total;
                    else if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        // A server that ignores Range gives the whole file.
                        if (resp.Content.Headers.ContentLength is { } len)
                            Length = len;
                        // A 200 body begins at byte 0, so it cannot serve a nonzero Position and
                        // is dropped.
                        if (Position != 0)
                        {
                            resp.Dispose();
                            return false;
                        }
                    }

                    // The lock keeps Close, called from Abort on another thread, from interleaving
                    // with these assignments.
                    lock (_lock)
                    {
                        _response = resp;
                        _stream = resp.Content.ReadAsStream();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warn("player", $"http source: {ex.Message}");
                }
            }
            return false;
        }

        public int ReadInto(Span<byte> buffer)
        {
            // After Seek or Close, _stream is null, so the stream reopens here at Position.
            if (_stream == null && !Start()) return -1;

            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // A return of 0 means end of stream and is passed to libVLC as EOF.
                    int n = _stream!.Read(buffer);
                    Position += n;
                    return n;
                }
                // The connection dropped: reopen at the same offset, once.
                catch (Exception) when (!Source._aborted && attempt == 0)
                {
                    // Position already counts the bytes delivered, so Start resumes at the first
                    // byte not yet returned.
                    Close();
                    if (!Start()) return -1;
                }
                catch { return -1; }
            }
            return -1;
        }

        public void SeekTo(long offset)
        {
            Close();
            // Closing first ensures no stream from the old offset survives to serve the next read.
            Position = offset;
        }

        public void Close()
        {
            lock (_lock)
            {
                // Dispose errors are swallowed so Close can run from Abort while a read is in
                // progress on VLC's thread.
                try { _stream?.Dispose(); } catch { }
                try { _response?.Dispose(); } catch { }
                _stream = null;
                _response = null;
            }
        }
    }
}
