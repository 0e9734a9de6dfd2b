/*
 * Gives libVLC one shared native callback table whose entries point at static UnmanagedCallersOnly
 * functions, and turns each player event into a call on an IVlcPlayerEvents sink. Table builds the
 * table once through Alloc. Each callback recovers its sink from the opaque pointer through Sink
 * and dispatches through Run, which swallows any exception. Callbacks that receive native strings
 * or picture buffers copy them into managed values first, so the lambdas passed to Run capture
 * only managed data. FirstEncodedPicture is public, so any picture list can be read with it, not
 * only the one that arrives in AttachmentsAdded.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SeldaRia.Player.Native;

/// Native-to-managed bridge for <see cref="VlcEventTable"/>. Every callback is static and carries
/// UnmanagedCallersOnly, so libVLC calls straight into managed code; the player instance rides along
/// as an opaque GCHandle pointer. The functions are called on libVLC's event threads and must never
/// throw — an exception here would unwind across the native boundary.
internal static unsafe class PlayerCallbacks
{
    private const int FieldCount = 28;

    /// <summary>
    /// Cached table pointer. It is zero until Table is first read, then reused by every player.
    /// Table passes 28 entries after the version, three of them 0 (media changed, subitems, cork),
    /// so the block has 29 pointer-sized slots.
    /// </summary>
    private static nint _table;

    /// <summary>
    /// The <c>libvlc_media_player_cbs</c> every player is created with: version 0, then the
    /// callbacks in the header's order (media changed, stopping, state, buffering, rate,
    /// capabilities, position, length, track list, track selection, program list, program
    /// selection, titles, title selection, chapter selection, recording, screenshot, parsed, meta,
    /// subitems, attachments, next frame, previous frame, vout, cork, volume, mute, device), 0 where
    /// nothing listens. Built once and never freed.
    /// </summary>
    internal static nint Table => _table != 0 ? _table : _table = Alloc(0,
        0,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, void>)&MediaStopping,
        (nint)(delegate* unmanaged[Cdecl]<nint, int, void>)&StateChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, float, void>)&BufferingChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, float, void>)&RateChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, uint, uint, void>)&CapabilitiesChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, long, double, void>)&PositionChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, long, void>)&LengthChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, int, int, nint, void>)&TrackListChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, int, nint, nint, void>)&TrackSelectionChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, int, int, void>)&ProgramListChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, int, int, void>)&ProgramSelectionChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, void>)&TitlesChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, void>)&TitleSelectionChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, nint, uint, void>)&ChapterSelectionChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, byte, nint, void>)&RecordingChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&ScreenshotTaken,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&MediaParsed,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&MediaMetaChanged,
        0,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&AttachmentsAdded,
        (nint)(delegate* unmanaged[Cdecl]<nint, int, void>)&NextFrameStatus,
        (nint)(delegate* unmanaged[Cdecl]<nint, int, void>)&PrevFrameStatus,
        (nint)(delegate* unmanaged[Cdecl]<nint, uint, void>)&VoutChanged,
        0,
        (nint)(delegate* unmanaged[Cdecl]<nint, float, void>)&VolumeChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, byte, void>)&MuteChanged,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&DeviceChanged);

    /// <summary>
    /// A libVLC callback struct in native memory that lives as long as the process: a uint32
    /// version padded to pointer size, then the function pointers.
    /// </summary>
    internal static nint Alloc(uint version, params nint[] callbacks)
    {
        // The block is zeroed, so the padding after the 32-bit version stays zero. For 28
        // callbacks this gives (28 + 1) × 8 = 232 bytes on a 64-bit process: slot 0 holds the
        // version and slots 1 to 28 hold the pointers in argument order. The memory is never
        // freed.
        var table = (nint*)NativeMemory.AllocZeroed((nuint)((callbacks.Length + 1) * sizeof(nint)));
        *(uint*)table = version;
        for (var i = 0; i < callbacks.Length; i++) table[i + 1] = callbacks[i];
        return (nint)table;
    }

    /// <summary>
    /// Yields null for a zero pointer, for any exception while recovering the GCHandle, and for a
    /// target that does not implement IVlcPlayerEvents. The callbacks then simply do nothing.
    /// </summary>
    private static IVlcPlayerEvents? Sink(nint opaque)
    {
        if (opaque == 0) return null;
        try
        {
            var handle = GCHandle.FromIntPtr(opaque);
            return handle.Target as IVlcPlayerEvents;
        }
        catch { return null; }
    }

    /// <summary>
    /// Both the sink lookup and the sink's own handler run inside this try, so an exception from
    /// either is dropped.
    /// </summary>
    private static void Run(nint opaque, Action<IVlcPlayerEvents> action)
    {
        try
        {
            var sink = Sink(opaque);
            if (sink is null) return;
            action(sink);
        }
        catch (Exception)
        {
            // Native event threads must never unwind.
        }
    }

    // --- the vtable callbacks -------------------------------------------------------------------

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void MediaStopping(nint opaque, nint media, int reason) =>
        Run(opaque, s => s.OnStopping((VlcStoppingReason)reason));

    /// <summary>
    /// The int is cast straight to VlcState with no range check, so an unknown value reaches the
    /// sink as an unnamed enum value.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void StateChanged(nint opaque, int state) => Run(opaque, s => s.OnState((VlcState)state));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void BufferingChanged(nint opaque, float progress) => Run(opaque, s => s.OnBuffering(progress));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void RateChanged(nint opaque, float rate) => Run(opaque, s => s.OnRate(rate));

    /// <summary>
    /// Only the new capability flags are forwarded; the old ones are dropped.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void CapabilitiesChanged(nint opaque, uint oldCaps, uint newCaps) =>
        Run(opaque, s => s.OnCapabilities((VlcCapability)newCaps));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void PositionChanged(nint opaque, long time, double pos) => Run(opaque, s => s.OnPosition(time, pos));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void LengthChanged(nint opaque, long length) => Run(opaque, s => s.OnLength(length));

    /// <summary>
    /// List changes and, below, selection changes both collapse into OnTracksChanged with their
    /// arguments dropped, so the sink has to re-read the tracks itself.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void TrackListChanged(nint opaque, int action, int type, nint id) =>
        Run(opaque, s => s.OnTracksChanged());

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void TrackSelectionChanged(nint opaque, int type, nint unselected, nint selected) =>
        Run(opaque, s => s.OnTracksChanged());

    /// <summary>
    /// Program list and program selection changes likewise both become OnProgramsChanged.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void ProgramListChanged(nint opaque, int action, int group) =>
        Run(opaque, s => s.OnProgramsChanged());

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void ProgramSelectionChanged(nint opaque, int oldGroup, int newGroup) =>
        Run(opaque, s => s.OnProgramsChanged());

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void TitlesChanged(nint opaque) => Run(opaque, s => s.OnTitlesChanged());

    /// <summary>
    /// Only the index is forwarded; the native title pointer is not read.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void TitleSelectionChanged(nint opaque, nint title, uint index) =>
        Run(opaque, s => s.OnTitleSelected((int)index));

    /// <summary>
    /// Only the chapter index reaches the sink; the title pointer, title index and chapter pointer
    /// are ignored.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void ChapterSelectionChanged(nint opaque, nint title, uint titleIndex, nint chapter, uint chapterIndex) =>
        Run(opaque, s => s.OnChapterSelected((int)chapterIndex));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void RecordingChanged(nint opaque, byte recording, nint path)
    {
        var file = Vlc.Str(path); // native string valid only during the callback
        Run(opaque, s => s.OnRecording(recording != 0, file));
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void ScreenshotTaken(nint opaque, nint path)
    {
        // The path is copied out before Run for the same reason as in RecordingChanged, so the
        // lambda captures only a managed string.
        var file = Vlc.Str(path);
        Run(opaque, s => s.OnScreenshot(file));
    }

    /// <summary>
    /// Parsing and metadata changes both become OnMetaChanged, and the media pointer is not read.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void MediaParsed(nint opaque, nint media) => Run(opaque, s => s.OnMetaChanged());

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void MediaMetaChanged(nint opaque, nint media) => Run(opaque, s => s.OnMetaChanged());

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void AttachmentsAdded(nint opaque, nint media, nint list)
    {
        // This callback needs its own try because FirstEncodedPicture runs outside Run.
        try
        {
            if (list == 0) return;
            // The bytes are copied out while libVLC still holds them; the managed copy is handed on.
            byte[]? data = FirstEncodedPicture(list);
            if (data is not null) Run(opaque, s => s.OnArtwork(data));
        }
        catch { }
    }

    // First encoded picture (PNG/JPEG/…) in an attachment list, copied out as bytes.
    public static byte[]? FirstEncodedPicture(nint list)
    {
        // Scans in list order and returns the first picture that passes every check. The pointer
        // must be non-zero, the type PNG, JPEG or WebP, and the buffer non-empty and at most 32 ×
        // 1024 × 1024 = 33,554,432 bytes. For example, a list holding [raw frame, 40 KB JPEG]
        // yields the JPEG bytes. An empty list, or one with no match, yields null.
        var count = (int)Vlc.libvlc_picture_list_count(list);
        for (int i = 0; i < count; i++)
        {
            var picture = Vlc.libvlc_picture_list_at(list, (nuint)i);
            if (picture == 0) continue;
            var type = Vlc.libvlc_picture_type(picture);
            if (type is not (VlcPictureType.Png or VlcPictureType.Jpg or VlcPictureType.WebP)) continue;
            var buffer = Vlc.libvlc_picture_get_buffer(picture, out var size);
            if (buffer == 0 || size == 0 || size > 32 * 1024 * 1024) continue;
            // After the 32 MiB cap the checked cast cannot overflow. The copy is complete before
            // the method returns, so the managed array does not depend on the native buffer
            // afterwards.
            var data = new byte[checked((int)size)];
            Marshal.Copy(buffer, data, 0, data.Length);
            return data;
        }
        return null;
    }

    /// <summary>
    /// Next and previous frame steps share OnFrameStep, with true meaning forward. The status is
    /// passed on raw.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void NextFrameStatus(nint opaque, int status) => Run(opaque, s => s.OnFrameStep(true, status));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void PrevFrameStatus(nint opaque, int status) => Run(opaque, s => s.OnFrameStep(false, status));

    /// <summary>
    /// This is the number of video outputs.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void VoutChanged(nint opaque, uint count) => Run(opaque, s => s.OnVout((int)count));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void VolumeChanged(nint opaque, float volume) => Run(opaque, s => s.OnVolume(volume));

    /// <summary>
    /// Any non-zero byte counts as muted.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void MuteChanged(nint opaque, byte muted) => Run(opaque, s => s.OnMute(muted != 0));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void DeviceChanged(nint opaque, nint device)
    {
        // The device id is copied out before Run, like the paths above.
        var id = Vlc.Str(device);
        Run(opaque, s => s.OnDevice(id));
    }
}
