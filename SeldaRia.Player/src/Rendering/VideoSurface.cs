using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SeldaRia.Core.Util;
using SeldaRia.Player.Native;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT;

namespace SeldaRia.Player.Rendering;

/// <summary>
/// The video renderer: libVLC draws into our D3D11 device, taking the shared
/// mutex around its drawing, and <see cref="Panel"/> (a
/// <see cref="SwapChainPanel"/>) presents the result.
///
/// Lifetime is ref-counted: the D3D objects are released only once the surface
/// is disposed and no <see cref="VideoBinding"/> remains bound.
/// <see cref="Clear"/> blanks the buffer to black while nothing is bound.
/// </summary>
internal sealed partial class VideoSurface : IDisposable
{
    /// <summary>
    /// Access rights for a named kernel mutex; the wait results below are the two outcomes that
    /// mean the mutex is now held.
    /// </summary>
    private const uint SYNCHRONIZE = 0x00100000;
    private const uint MUTEX_MODIFY_STATE = 0x00000001;
    private const uint WAIT_OBJECT_0 = 0;
    /// <summary>
    /// An abandoned wait still grants ownership, so WithLock treats it like a normal acquire.
    /// </summary>
    private const uint WAIT_ABANDONED = 0x80;

    private readonly SwapChainPanel _panel;
    private readonly object _life = new();

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGISwapChain1? _swapChain;
    private ID3D11RenderTargetView? _rtv;
    private nint _mutex;
    private uint _bufferWidth;
    private uint _bufferHeight;
    /// <summary>
    /// Start at 1x1 so callers never see a zero size before the first layout pass.
    /// </summary>
    private volatile uint _pixelWidth = 1;
    private volatile uint _pixelHeight = 1;
    private float _scaleX = 1f;
    private float _scaleY = 1f;
    private volatile VideoBinding? _active;
    private volatile bool _disposed;

    /// <summary>
    /// Outstanding <see cref="VideoBinding"/>s. The device frees only after the
    /// last one goes, so callbacks still in flight on VLC's render thread never
    /// use a released device.
    /// </summary>
    private int _bindings;
    /// <summary>
    /// Set under _life so ReleaseD3D runs exactly once, whether Dispose or the last Unbind gets
    /// there first.
    /// </summary>
    private bool _released;

    /// <summary>
    /// Guards against setting the swap chain twice; reset on Unloaded so a reload attaches again.
    /// </summary>
    private bool _attached;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateMutexExW(nint attributes, string name, uint flags, uint access);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll")]
    private static extern bool ReleaseMutex(nint handle);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public SwapChainPanel Panel => _panel;
    public string? Error { get; private set; }

    /// <summary>Whether the swap chain exists and can be attached to a window.</summary>
    public bool IsReady => _swapChain != null && !_disposed;

    public VideoSurface()
    {
        _panel = new SwapChainPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false,
        };
        _panel.SizeChanged += (_, _) => UpdateSize();
        _panel.CompositionScaleChanged += (_, _) => UpdateSize();
        _panel.Loaded += (_, _) => Attach();
        // Only the flag is cleared here; the swap chain stays on the panel until Dispose detaches
        // it.
        _panel.Unloaded += (_, _) => _attached = false;
    }

    /// <summary>
    /// Set the panel's swap chain, once, after making sure the device exists.
    /// </summary>
    private void Attach()
    {
        EnsureDevice();
        if (_swapChain == null || _attached)
            return;
        // Stays false if the native call fails, so the next Loaded retries.
        _attached = SetPanelSwapChain(_panel, _swapChain.NativePointer);
        UpdateSize();
    }

    /// <summary>
    /// Prepare the device and, if the panel is already loaded, attach the swap
    /// chain ahead of the first frame. Returns whether a swap chain exists.
    /// </summary>
    public bool Prepare()
    {
        EnsureDevice();
        if (_panel.IsLoaded)
            Attach();
        return _swapChain != null;
    }

    // --- panel geometry ---

    /// <summary>
    /// Track the panel's size in physical pixels and its composition scale.
    /// </summary>
    private void UpdateSize()
    {
        if (_disposed)
            return;

        // CompositionScale is the XAML-to-physical-pixel factor. Clamp away from
        // zero: a transient 0 during load would otherwise produce a 0x0 size.
        float sx = Math.Max(0.1f, _panel.CompositionScaleX);
        float sy = Math.Max(0.1f, _panel.CompositionScaleY);

        // Example: 640 XAML units at scale 1.5 gives 960 physical pixels; rounding then the floor
        // of 1 keeps the buffer non-empty.
        uint w = (uint)Math.Max(1.0, Math.Round(_panel.ActualWidth * sx));
        uint h = (uint)Math.Max(1.0, Math.Round(_panel.ActualHeight * sy));

        _pixelWidth = w;
        _pixelHeight = h;

        if (_swapChain != null)
        {
            // Set the inverse-scale transform only when the scale changes.
            if (sx != _scaleX || sy != _scaleY)
            {
                _scaleX = sx;
                _scaleY = sy;
                // The transform cancels the composition scale so the physical-pixel buffer maps
                // one-to-one onto the screen.
                WithLock(() =>
                {
                    try
                    {
                        using var sc2 = _swapChain.QueryInterfaceOrNull<IDXGISwapChain2>();
                        if (sc2 != null)
                            sc2.MatrixTransform = System.Numerics.Matrix3x2.CreateScale(1f / sx, 1f / sy);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("player", $"swap chain transform: {ex.Message}");
                    }
                });
            }
        }

        // While a video is bound, the new size is reported to VLC, which resizes
        // the swap chain from update_output under our mutex. While nothing is
        // bound, resize it here and present a black frame.
        var binding = _active;
        if (binding != null)
            binding.ReportSize(w, h);
        else if (_swapChain != null && Volatile.Read(ref _bindings) == 0)
            WithLock(() => { ResizeLocked(w, h); ClearAndPresentLocked(); });
    }

    public uint PixelWidth => _pixelWidth;
    public uint PixelHeight => _pixelHeight;

    // --- per-session binding ---

    internal void Unbind(VideoBinding binding)
    {
        // Only clear the active binding if it is still this one; a newer session may already have
        // replaced it.
        if (_active == binding)
            _active = null;
        // Free before decrementing the count, so context references are released while the device
        // still exists.
        binding.Free();

        bool release;
        lock (_life)
        {
            _bindings--;
            // The device goes only when both conditions hold: the surface is disposed and this was
            // the last binding.
            release = _disposed && _bindings == 0 && !_released;
            if (release) _released = true;
        }
        if (release) ReleaseD3D();
    }

    private static VideoBinding? From(nint opaque)
    {
        if (opaque == IntPtr.Zero) return null;
        // FromIntPtr throws on a freed handle; a late callback after Free lands here and returns
        // null.
        try { return GCHandle.FromIntPtr(opaque).Target as VideoBinding; }
        catch { return null; }   // freed: the session is gone
    }

    // --- VLC callbacks: static, on the UnmanagedCallersOnly path; they never throw. ---

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe byte Setup(nint* opaque, nint cfg, VlcSetupDeviceInfo* info)
    {
        try
        {
            var binding = From(*opaque);
            var surface = binding?.Surface;
            if (binding == null || surface == null || surface._disposed || surface._context == null)
                return 0;

            // Bump the refcount and remember it, so Cleanup (or the binding's
            // Free) balances it with a release.
            nint ctx = surface._context.NativePointer;
            // The extra reference keeps the context alive for VLC even if the surface releases its
            // own.
            Marshal.AddRef(ctx);
            binding.ContextRefs.Push(ctx);

            info->DeviceContext = ctx;
            // VLC takes this same mutex around its drawing, which is what makes WithLock exclusive
            // with it.
            info->ContextMutex = surface._mutex;
            return 1;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Pops one reference per Cleanup; an empty stack means Free already released them all.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Cleanup(nint opaque)
    {
        try
        {
            var binding = From(opaque);
            if (binding != null && binding.ContextRefs.TryPop(out nint ctx))
                Marshal.Release(ctx);
        }
        catch { }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void SetWindow(nint opaque, nint resize, nint mouseMove,
        nint mousePress, nint mouseRelease, nint reportOpaque)
    {
        try { From(opaque)?.SetReport(resize, reportOpaque); }
        catch { }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe byte UpdateOutput(nint opaque, VlcRenderCfg* cfg, VlcOutputCfg* output)
    {
        try
        {
            var surface = From(opaque)?.Surface;
            if (surface == null || surface._disposed || surface._swapChain == null)
                return 0;

            // Resize the swap chain to the size VLC asks for, under the mutex.
            uint w = Math.Max(1u, (*cfg).Width), h = Math.Max(1u, (*cfg).Height);
            bool ok = true;
            surface.WithLock(() => ok = surface.ResizeLocked(w, h));

            // Full-range RGBA target, BT.709 colour space and primaries,
            // sRGB transfer, normal orientation.
            (*output).DxgiFormat = (int)Vortice.DXGI.Format.R8G8B8A8_UNorm;
            (*output).FullRange = 1;
            (*output).Colorspace = 2;
            (*output).Primaries = 3;
            (*output).Transfer = 2;
            (*output).Orientation = 0;
            // Output fields are filled even on failure; the return value alone tells VLC whether
            // to go on.
            return ok ? (byte)1 : (byte)0;
        }
        catch { return 0; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte MakeCurrent(nint opaque, byte enter)
    {
        try
        {
            var surface = From(opaque)?.Surface;
            if (surface == null || surface._disposed) return 0;
            // Leaving the context needs no work; only entering binds the target.
            if (enter == 0) return 1;

            var rtv = surface._rtv;
            var ctx = surface._context;
            if (rtv == null || ctx == null) return 0;

            // Clear to opaque black before drawing.
            ctx.ClearRenderTargetView(rtv, new Color4(0, 0, 0, 1));
            ctx.OMSetRenderTargets(rtv, null);
            return 1;
        }
        catch { return 0; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe byte SelectPlane(nint opaque, nuint plane, nint output)
    {
        try
        {
            var surface = From(opaque)?.Surface;
            var rtv = surface?._rtv;
            // Only plane 0 exists: a single RGBA render target.
            if (plane != 0 || rtv == null || output == IntPtr.Zero)
                return 0;
            *(nint*)output = rtv.NativePointer;
            return 1;
        }
        catch { return 0; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Swap(nint opaque)
    {
        try
        {
            var surface = From(opaque)?.Surface;
            if (surface == null || surface._disposed) return;
            // Present under the mutex so it is exclusive with our own resizes.
            surface.WithLock(() => surface._swapChain?.Present(0, PresentFlags.None));
        }
        catch { }
    }

    // --- locking ---

    /// <summary>
    /// Run <paramref name="action"/> under the panel mutex shared with VLC.
    /// Gives up with a warning if the mutex is not acquired within two seconds.
    /// </summary>
    private void WithLock(Action action)
    {
        if (_mutex == IntPtr.Zero) return;
        // Two seconds keeps a stuck VLC thread from hanging the UI thread forever; the action is
        // then skipped, not run unlocked.
        uint r = WaitForSingleObject(_mutex, 2000);
        if (r != WAIT_OBJECT_0 && r != WAIT_ABANDONED)
        {
            Log.Warn("player", "video surface lock timed out");
            return;
        }
        try { action(); }
        finally { ReleaseMutex(_mutex); }
    }

    // --- swap chain management ---

    /// <summary>Caller holds the panel mutex. Returns false on failure.</summary>
    private bool ResizeLocked(uint width, uint height)
    {
        if (_swapChain == null || _device == null || _context == null) return false;
        // Same size with a live target: skip, so repeated size reports cost nothing.
        if (width == _bufferWidth && height == _bufferHeight && _rtv != null) return true;
        try
        {
            // ResizeBuffers fails while any reference to a back buffer is held, so unbind and drop
            // the view and flush pending work first.
            _context.OMSetRenderTargets(0, Array.Empty<ID3D11RenderTargetView>(), null);
            _rtv?.Dispose();
            _rtv = null;
            _context.Flush();
            // The buffer count and format must match what UpdateOutput reports to VLC
            // (R8G8B8A8_UNorm).
            _swapChain.ResizeBuffers(2, width, height, Vortice.DXGI.Format.R8G8B8A8_UNorm,
                SwapChainFlags.None).CheckError();
            _bufferWidth = width;
            _bufferHeight = height;
            CreateTarget();
            return _rtv != null;
        }
        catch (Exception ex)
        {
            Log.Warn("player", $"ResizeBuffers {width}x{height}: {ex.Message}");
            // After a failed resize, try to rebuild a view on the old buffers so rendering can
            // continue.
            if (_rtv == null) CreateTarget();
            return _rtv != null;
        }
    }

    private void CreateTarget()
    {
        if (_swapChain == null || _device == null) return;
        using var backbuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        _rtv = _device.CreateRenderTargetView(backbuffer);
    }

    private void ClearAndPresent()
        => WithLock(ClearAndPresentLocked);

    private void ClearAndPresentLocked()
    {
        if (_rtv == null || _context == null || _swapChain == null) return;
        try
        {
            _context.ClearRenderTargetView(_rtv, new Color4(0, 0, 0, 1));
            _swapChain.Present(0, PresentFlags.None);
        }
        catch { }
    }

    /// <summary>
    /// Clear the buffer to black and present it. Only done while nothing is
    /// bound — otherwise it would race VLC's own presents.
    /// </summary>
    public void Clear()
    {
        // While a binding exists VLC owns presenting, so clearing here would race its frames.
        if (Volatile.Read(ref _bindings) == 0 && _swapChain != null)
            ClearAndPresent();
    }

    // --- teardown ---

    public void Dispose()
    {
        if (_disposed) return;
        _active = null;
        // Detach the swap chain from the panel before it is disposed.
        if (_attached)
        {
            // Detach first so the panel holds no pointer to a swap chain that may be released
            // next.
            SetPanelSwapChain(_panel, IntPtr.Zero);
            _attached = false;
        }

        bool release;
        lock (_life)
        {
            // Set under _life so Unbind sees a consistent disposed/count pair.
            _disposed = true;
            release = _bindings == 0 && !_released;
            if (release) _released = true;
        }
        if (release) ReleaseD3D();
    }

    private void ReleaseD3D()
    {
        try
        {
            // Release views and the swap chain before the device that created them.
            _rtv?.Dispose();
            _rtv = null;
            _swapChain?.Dispose();
            _swapChain = null;
            // Flush so the GPU is idle before the device goes.
            _context?.ClearState();
            _context?.Flush();
            _context?.Dispose();
            _context = null;
            _device?.Dispose();
            _device = null;
        }
        catch (Exception ex)
        {
            Log.Warn("player", $"D3D release: {ex.Message}");
        }
        if (_mutex != IntPtr.Zero)
        {
            // The mutex closes last, after nothing further can wait on it from this side.
            CloseHandle(_mutex);
            _mutex = IntPtr.Zero;
        }
    }
}
