using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace SeldaRia.Player.Rendering;

/// <summary>
/// One playback session's claim on a <see cref="VideoSurface"/>: a GCHandle whose
/// address VLC passes back as its opaque, and the context references the surface
/// hands to VLC. Lives as long as the session; the surface may outlive it.
/// </summary>
internal sealed class VideoBinding
{
    private readonly object _lock = new();
    private GCHandle _handle;
    private nint _report;
    private nint _reportOpaque;

    public VideoSurface Surface { get; }

    /// <summary>The GCHandle's address — what libVLC calls every callback with.</summary>
    public nint Opaque { get; }

    /// <summary>
    /// Device-context references handed to VLC, each one AddRef'd. Released one
    /// by one as VLC cleans up, and any left over are released by <see cref="Free"/>.
    /// </summary>
    public ConcurrentStack<nint> ContextRefs { get; } = new();

    public VideoBinding(VideoSurface surface)
    {
        Surface = surface;
        // The handle keeps the binding reachable while only VLC holds its address.
        _handle = GCHandle.Alloc(this);
        Opaque = GCHandle.ToIntPtr(_handle);
    }

    /// <summary>Keeps libVLC's report_size_change callback and its opaque, from SetWindow.</summary>
    public void SetReport(nint resize, nint reportOpaque)
    {
        lock (_lock)
        {
            _report = resize;
            _reportOpaque = reportOpaque;
        }
    }

    /// <summary>Tells libVLC the panel's new size in pixels, once it has asked to hear of it.</summary>
    public unsafe void ReportSize(uint width, uint height)
    {
        lock (_lock)
            if (_report != IntPtr.Zero)
                ((delegate* unmanaged[Cdecl]<nint, uint, uint, void>)_report)(_reportOpaque, width, height);
    }

    /// <summary>
    /// The session is gone. Disarm the report callbacks, release any context
    /// references still held, and free the handle.
    /// </summary>
    public void Free()
    {
        lock (_lock)
        {
            _report = IntPtr.Zero;
            _reportOpaque = IntPtr.Zero;
        }
        // Releases references VLC never cleaned up, so no context outlives the session.
        while (ContextRefs.TryPop(out nint ctx))
            Marshal.Release(ctx);
        // Idempotent: safe to call more than once.
        if (_handle.IsAllocated)
            _handle.Free();
    }
}
