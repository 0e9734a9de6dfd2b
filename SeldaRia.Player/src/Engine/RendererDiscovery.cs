/*
 * Finds renderers through libVLC. Start lists the renderer services, creates one discoverer per
 * service with a shared native callback table and a GCHandle to this instance, and keeps the ones
 * that start. The static callbacks turn that handle back into the instance, read each added item,
 * and post Added or Removed onto the dispatcher queue captured in Start. As a result, _items and
 * Changed are only touched on that thread. If Start runs on a thread without a DispatcherQueue,
 * the callbacks drop every event.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using SeldaRia.Core.Util;
using SeldaRia.Player.Native;
namespace SeldaRia.Player.Engine;
/// <summary>
/// One discovered renderer. The pointer is a retained renderer item and is
/// released when the renderer is removed.
/// </summary>
internal sealed record RendererItem(nint Pointer, string Name, string Type, bool CanVideo);
/// <summary>
/// Starts a discoverer for every renderer service libVLC lists. libVLC calls
/// back on its own thread, so every event only retains the item and posts the
/// list change to the queue of the thread that started discovery.
/// </summary>
internal sealed partial class RendererDiscovery
{
    public static RendererDiscovery Shared { get; } = new();
    /// <summary>
    /// Retained items in arrival order; each Pointer is held here until Removed releases it.
    /// </summary>
    readonly List<RendererItem> _items = [];
    /// <summary>
    /// Only discoverers that started are stored; the others are destroyed at once.
    /// </summary>
    readonly List<nint> _discoverers = [];
    DispatcherQueue? _queue;
    /// <summary>
    /// Normal handle, allocated once and passed as the opaque argument to every discoverer so the
    /// static callbacks can reach this instance.
    /// </summary>
    GCHandle _handle;
    /// <summary>
    /// Shared by all instances and built on first use of Callbacks.
    /// </summary>
    static nint _callbacks;

    /// <summary><c>libvlc_renderer_discoverer_cbs</c>: version 0, on_item_added, on_item_removed.</summary>
    static unsafe nint Callbacks => _callbacks != 0 ? _callbacks : _callbacks = PlayerCallbacks.Alloc(0,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&ItemAdded,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&ItemRemoved);
    public IReadOnlyList<string> Services { get; private set; } = [];
    public IReadOnlyList<RendererItem> Items => _items;
    public bool Running { get; private set; }
    public event Action? Changed;
    public void Start()
    {
        // Running is set before any native work, so a Start that failed partway returns here on
        // later calls.
        if (Running) return;
        var instance = LibVlcRuntime.Instance;
        // Returns without setting Running, so a later call can try again once an instance exists.
        if (instance == 0) return;
        Running = true;
        _queue = DispatcherQueue.GetForCurrentThread();
        if (!_handle.IsAllocated) _handle = GCHandle.Alloc(this);
        var services = new List<string>();
        try
        {
            // The list is an array of count pointers, read at i * pointer size; on 64-bit, slot 2
            // is at offset 16.
            var count = (int)Vlc.libvlc_renderer_discoverer_list_get(instance, out var list);
            if (list != 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var descPtr = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                    if (descPtr == 0) continue;
                    var description = Marshal.PtrToStructure<VlcRendererDescription>(descPtr);
                    var name = Vlc.Str(description.Name);
                    // Null names are skipped, so Services may hold fewer entries than count.
                    if (name != null) services.Add(name);
                }
                Vlc.libvlc_renderer_discoverer_list_release(list, (nuint)count);
            }
            Services = services;
            foreach (var service in services)
            {
                // Every discoverer shares one callback table and one opaque handle, so items from
                // all services land in the same _items list.
                var discoverer = Vlc.libvlc_renderer_discoverer_new(instance, service, Callbacks,
                    GCHandle.ToIntPtr(_handle));
                if (discoverer == 0) continue;
                // Zero means started; otherwise the discoverer is destroyed right away.
                if (Vlc.libvlc_renderer_discoverer_start(discoverer) == 0)
                    _discoverers.Add(discoverer);
                else
                    Vlc.libvlc_renderer_discoverer_destroy(discoverer);
            }
        }
        catch (Exception e) { Log.Warn("player", "renderer discovery: " + e.Message); }
        // Also runs after an exception, reporting whatever was set up before it.
        Log.Info("player", $"renderer discovery: services={string.Join(",", services)} started={_discoverers.Count}");
    }
    /// <summary>
    /// Runs on the dispatcher thread and takes over the retain done in ItemAdded.
    /// </summary>
    void Added(RendererItem item)
    {
        Log.Info("player", $"renderer found: {item.Name} ({item.Type})");
        _items.Add(item);
        Changed?.Invoke();
    }
    /// <summary>
    /// Matches by pointer; an unknown pointer changes nothing. The retain from ItemAdded is
    /// released before the entry is dropped.
    /// </summary>
    void Removed(nint pointer)
    {
        var index = _items.FindIndex(x => x.Pointer == pointer);
        if (index < 0) return;
        Vlc.libvlc_renderer_item_release(_items[index].Pointer);
        _items.RemoveAt(index);
        Changed?.Invoke();
    }
    /// <summary>
    /// An opaque value of 0, a target of another type, or any exception while resolving the handle
    /// all give null.
    /// </summary>
    static RendererDiscovery? From(nint opaque)
    {
        try { return opaque == 0 ? null : GCHandle.FromIntPtr(opaque).Target as RendererDiscovery; }
        catch { return null; }
    }
    /// <summary>
    /// Runs on a libVLC thread, so exceptions must not escape into native code. Name, type and
    /// flags are read here, while the retained item is valid.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void ItemAdded(nint opaque, nint item)
    {
        try
        {
            var self = From(opaque);
            if (self?._queue == null || item == 0) return;
            // Retain the item so it outlives the callback; it is released when
            // the renderer is removed or when posting to the queue fails.
            var owned = Vlc.libvlc_renderer_item_retain(item);
            if (owned == 0) return;
            var flags = Vlc.libvlc_renderer_item_flags(owned);
            var value = new RendererItem(owned,
                Vlc.Str(Vlc.libvlc_renderer_item_name(owned)) ?? "Renderer",
                Vlc.Str(Vlc.libvlc_renderer_item_type(owned)) ?? "",
                (flags & VlcConst.RendererCanVideo) != 0);
            // If the queue refuses the work, Added never runs, so the retain is undone here.
            if (!self._queue.TryEnqueue(() => self.Added(value)))
                Vlc.libvlc_renderer_item_release(owned);
        }
        catch { }
    }
    /// <summary>
    /// No retain is taken: the raw pointer is only compared against stored ones. If enqueueing
    /// fails, the entry stays in _items.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void ItemRemoved(nint opaque, nint item)
    {
        try
        {
            var self = From(opaque);
            self?._queue?.TryEnqueue(() => self.Removed(item));
        }
        catch { }
    }
}
