/*
 * Declares the libVLC C entry points that the player calls through platform invoke, plus a few
 * small conversion helpers. Every native object (instance, media, player, equalizer, parser task,
 * renderer item, list) crosses the boundary as an untyped IntPtr, so nothing here tracks ownership
 * and callers must pair each creating call with its matching release, delete or destroy call.
 * Strings going in are marshalled as temporary UTF-8 copies. Strings coming out are returned as
 * raw pointers and turned into managed strings by Str or TakeStr, depending on who frees the
 * native memory.
 */
using System.Runtime.InteropServices;

namespace SeldaRia.Player.Native;

/// <summary>
/// Holds no state: each member is either an extern declaration bound by the runtime on first call
/// or a pure helper. A missing library or export therefore surfaces as DllNotFoundException or
/// EntryPointNotFoundException at the first call that needs it, not when the class is loaded.
/// </summary>
internal static class Vlc
{
    /// <summary>
    /// Every import below names this constant, so changing it retargets all of them at once; the
    /// runtime probes platform-specific variants of the name (prefix and extension) when it loads
    /// the library.
    /// </summary>
    public const string Lib = "libvlc";

    /// <summary>
    /// Cdecl matches the default C calling convention of the exports, and ExactSpelling stops the
    /// runtime from searching for A/W-suffixed variants, so the method name must equal the exported
    /// symbol. argv is marshalled as an array of raw pointers, so each element must already be a
    /// native string the caller allocates and frees after the call; argc must match the number of
    /// entries, and null with argc 0 passes no arguments.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_new(int argc, IntPtr[]? argv);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_release(IntPtr instance);
    /// <summary>
    /// Declared as IntPtr rather than string on purpose: a string return would make the marshaller
    /// free the native buffer with the CoTaskMem allocator, which would release memory the library
    /// still owns. Read it with Str instead.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_get_version();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_get_changeset();
    /// <summary>
    /// Same IntPtr-return reasoning as the version call: the pointer is read with Str and never
    /// released here.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_errmsg();
    /// <summary>
    /// Releases memory the library handed to the caller; TakeStr below is the only member of this
    /// class that calls it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_free(IntPtr ptr);
    /// <summary>
    /// LPUTF8Str makes the marshaller allocate a null-terminated UTF-8 copy of each managed string
    /// and free it once the call returns, so the native side sees that buffer only for the duration
    /// of the call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_set_user_agent(
        IntPtr instance,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string http);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_set_app_id(
        IntPtr instance,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string version,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string icon);

    /// <summary>
    /// Takes a full location string, whereas the next import takes a filesystem path; both return a
    /// media handle released with libvlc_media_release.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_new_location(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string mrl);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_new_path(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    /// <summary>
    /// cbs is passed as a raw pointer to a callback table, and opaque is an untyped value that this
    /// declaration does not interpret. Any delegates whose function pointers sit in that table must
    /// stay reachable for as long as the native side may call them, or the garbage collector can
    /// reclaim them under the library.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_new_callbacks(
        IntPtr cbs, IntPtr opaque);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_add_option(
        IntPtr media, [MarshalAs(UnmanagedType.LPUTF8Str)] string option);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_release(IntPtr media);
    /// <summary>
    /// The VlcMeta value is passed as its underlying integer, so its members must keep the numeric
    /// values the library expects. The result stays a raw pointer so the caller picks Str or
    /// TakeStr to read it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_get_meta(
        IntPtr media, VlcMeta meta);
    /// <summary>
    /// U1 marshals the return as a one-byte C bool; the default bool marshalling reads four bytes,
    /// which could turn garbage in the upper bytes into true. VlcMediaStats is filled in place, so
    /// its field order, types and packing must match the native struct exactly.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool libvlc_media_get_stats(IntPtr media, out VlcMediaStats stats);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_get_codec_description(
        VlcTrackType type, uint codec);

    /// <summary>
    /// The returned player handle is released with libvlc_media_player_release; cbs and opaque
    /// follow the same raw-pointer rule as the media callback import above.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_player_new_from_media(
        IntPtr instance, IntPtr media, IntPtr cbs, IntPtr opaque);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_release(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_player_get_media(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_play(IntPtr mp);
    /// <summary>
    /// The pause argument is a C int used as a flag: non-zero pauses and zero resumes.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_set_pause(
        IntPtr mp, int pause);
    /// <summary>
    /// Returns an int status instead of void, so callers can see whether the stop request was
    /// accepted.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_stop_async(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_set_renderer(
        IntPtr mp, IntPtr item);

    /// <summary>
    /// Nine callback slots are passed positionally as raw function pointers, so their order must
    /// match the native signature exactly; swapping two IntPtr arguments still compiles but wires
    /// the wrong callbacks. Each delegate behind a pointer must be kept alive while output is
    /// active. The bool return is one byte, marshalled as U1 for the reason given on the stats
    /// import.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool libvlc_video_set_output_callbacks(
        IntPtr mp,
        VlcVideoEngine engine,
        IntPtr setup,
        IntPtr cleanup,
        IntPtr setWindow,
        IntPtr updateOutput,
        IntPtr swap,
        IntPtr makeCurrent,
        IntPtr getProcAddress,
        IntPtr metadata,
        IntPtr selectPlane,
        IntPtr opaque);

    /// <summary>
    /// C# long is always 64 bits, so it matches a 64-bit native integer on both 32- and 64-bit
    /// processes.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern long libvlc_media_player_get_length(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern long libvlc_media_player_get_time(IntPtr mp);
    /// <summary>
    /// fast is marshalled as a one-byte C bool for the same reason as the bool returns above.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_set_time(
        IntPtr mp, long time, [MarshalAs(UnmanagedType.U1)] bool fast);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_jump_time(
        IntPtr mp, long time);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_set_abloop_time(
        IntPtr mp, long a, long b);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_reset_abloop(IntPtr mp);
    /// <summary>
    /// The four out parameters are written by the native side and hold the loop's two points as
    /// both a time and a position; the VlcAbLoop return reports which of the points are set.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern VlcAbLoop libvlc_media_player_get_abloop(
        IntPtr mp, out long aTime, out double aPos, out long bTime, out double bPos);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_set_chapter(
        IntPtr mp, int chapter);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_get_chapter(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_get_chapter_count(IntPtr mp);
    /// <summary>
    /// The setter takes uint while the getters below return int, so a caller moving values between
    /// them must convert explicitly.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_set_title(
        IntPtr mp, uint title);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_get_title(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_get_title_count(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_next_chapter(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_previous_chapter(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern float libvlc_media_player_get_rate(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_set_rate(
        IntPtr mp, float rate);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern VlcState libvlc_media_player_get_state(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool libvlc_media_player_is_seekable(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_next_frame(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_previous_frame(IntPtr mp);

    /// <summary>
    /// Returns a list handle that is read with libvlc_media_tracklist_count and
    /// libvlc_media_tracklist_at and must be freed with libvlc_media_tracklist_delete. selected is
    /// a one-byte bool that narrows the list to selected tracks.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_player_get_tracklist(
        IntPtr mp, VlcTrackType type, [MarshalAs(UnmanagedType.U1)] bool selected);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_unselect_track_type(
        IntPtr mp, VlcTrackType type);
    /// <summary>
    /// ids is a single UTF-8 string, so several identifiers must already be joined into that one
    /// argument before the call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_select_tracks_by_ids(
        IntPtr mp, VlcTrackType type,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string ids);
    /// <summary>
    /// type is passed as a raw int here rather than an enum, so the caller supplies the numeric
    /// value directly.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_add_slave(
        IntPtr mp, int type, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri,
        [MarshalAs(UnmanagedType.U1)] bool select);
    /// <summary>
    /// The program list follows the same count/at/delete pattern as the track list, using the three
    /// imports that follow.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_player_get_programlist(IntPtr mp);
    /// <summary>
    /// nuint maps to the pointer-sized size_t, so counts and indexes have the correct width in both
    /// 32- and 64-bit processes.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern nuint libvlc_player_programlist_count(IntPtr list);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_player_programlist_at(IntPtr list, nuint index);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_player_programlist_delete(IntPtr list);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_select_program_id(
        IntPtr mp, int groupId);

    /// <summary>
    /// on is a C unsigned flag: zero disables input handling and any other value enables it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_key_input(IntPtr mp, uint on);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_mouse_input(IntPtr mp, uint on);
    /// <summary>
    /// num selects which video output to query, and x and y receive the width and height only when
    /// the returned status reports success.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_video_get_size(
        IntPtr mp, uint num, out uint x, out uint y);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_scale(IntPtr mp, float factor);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_aspect_ratio(
        IntPtr mp, [MarshalAs(UnmanagedType.LPUTF8Str)] string aspect);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_display_fit(
        IntPtr mp, VlcFit fit);
    /// <summary>
    /// Returns a viewpoint allocated by the library; its contents are passed back through
    /// update_viewpoint, where absolute chooses between replacing and adjusting the current view.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_video_new_viewpoint();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_video_update_viewpoint(
        IntPtr mp, IntPtr viewpoint, [MarshalAs(UnmanagedType.U1)] bool absolute);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_video_set_spu_delay(
        IntPtr mp, long delay);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_spu_text_scale(
        IntPtr mp, float scale);

    /// <summary>
    /// Returns a count and writes an array pointer to titles; the same count must be passed back to
    /// libvlc_title_descriptions_release, cast to uint, when the array is freed.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_get_full_title_descriptions(
        IntPtr mp, out IntPtr titles);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_title_descriptions_release(
        IntPtr titles, uint count);
    /// <summary>
    /// Same count-plus-array contract as the title call above; pass the count it returns to
    /// libvlc_chapter_descriptions_release.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_get_full_chapter_descriptions(
        IntPtr mp, int title, out IntPtr chapters);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_chapter_descriptions_release(
        IntPtr chapters, uint count);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_crop_ratio(
        IntPtr mp, uint num, uint den);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_video_take_snapshot(
        IntPtr mp, uint num, [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        uint width, uint height);
    /// <summary>
    /// mode is nullable: a null string is marshalled as a NULL pointer rather than an empty string.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_video_set_deinterlace(
        IntPtr mp, int deinterlace,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? mode);
    /// <summary>
    /// The int and float setters share one VlcAdjust option space, so each option must be sent
    /// through the setter whose value type matches it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_adjust_int(
        IntPtr mp, VlcAdjust option, int value);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_video_set_adjust_float(
        IntPtr mp, VlcAdjust option, float value);

    /// <summary>
    /// Returns a device list handle that must be released with the list release import that
    /// follows.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_audio_output_device_enum(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_audio_output_device_list_release(IntPtr list);
    /// <summary>
    /// A null deviceId is marshalled as a NULL pointer, distinct from an empty string.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_audio_output_device_set(
        IntPtr mp, [MarshalAs(UnmanagedType.LPUTF8Str)] string? deviceId);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_audio_output_device_get(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_audio_set_mute(IntPtr mp, int mute);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_audio_get_volume(IntPtr mp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_audio_set_volume(IntPtr mp, int volume);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_audio_set_stereomode(
        IntPtr mp, VlcStereoMode mode);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_audio_set_mixmode(
        IntPtr mp, VlcMixMode mode);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_audio_set_delay(IntPtr mp, long delay);
    /// <summary>
    /// The preset and band queries need no instance or player, so they can be called before any
    /// player exists.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern uint libvlc_audio_equalizer_get_preset_count();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_audio_equalizer_get_preset_name(uint index);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern uint libvlc_audio_equalizer_get_band_count();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern float libvlc_audio_equalizer_get_band_frequency(uint index);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_audio_equalizer_new();
    /// <summary>
    /// Equalizers from either constructor are released with libvlc_audio_equalizer_release once
    /// they are no longer applied to a player.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_audio_equalizer_new_from_preset(uint index);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_audio_equalizer_release(IntPtr eq);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_audio_equalizer_set_preamp(
        IntPtr eq, float preamp);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern float libvlc_audio_equalizer_get_preamp(IntPtr eq);
    /// <summary>
    /// Argument order is amplitude then band, the reverse of the getter below, which takes only the
    /// band.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_audio_equalizer_set_amp_at_index(
        IntPtr eq, float amp, uint band);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern float libvlc_audio_equalizer_get_amp_at_index(
        IntPtr eq, uint band);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_set_equalizer(
        IntPtr mp, IntPtr eq);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_media_player_set_role(IntPtr mp, uint role);
    /// <summary>
    /// enable is a one-byte bool, and a null dir is marshalled as a NULL pointer.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_player_record(
        IntPtr mp, [MarshalAs(UnmanagedType.U1)] bool enable,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? dir);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern nuint libvlc_media_tracklist_count(IntPtr list);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_media_tracklist_at(IntPtr list, nuint index);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_media_tracklist_delete(IntPtr list);

    /// <summary>
    /// Returns a pointer into the picture's own storage and writes its byte length to size; the
    /// bytes have to be copied out before the picture is released.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_picture_get_buffer(
        IntPtr picture, out nuint size);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern VlcPictureType libvlc_picture_type(IntPtr picture);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern long libvlc_picture_get_time(IntPtr picture);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern nuint libvlc_picture_list_count(IntPtr list);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_picture_list_at(IntPtr list, nuint index);

    /// <summary>
    /// ref passes a pointer to the caller's VlcParserCfg, valid only for the duration of the call,
    /// so the struct's layout must match the native definition.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_parser_new(
        IntPtr instance, ref VlcParserCfg cfg);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_parser_destroy(IntPtr parser);
    /// <summary>
    /// Creates a task without starting it: it is handed to libvlc_parser_submit, can be withdrawn
    /// with libvlc_parser_cancel_request, and is finally freed with libvlc_parser_task_release.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_parser_task_new_parse(
        IntPtr parser, ref VlcParserRequest req, IntPtr cbs, IntPtr opaque);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_parser_task_new_thumbnail(
        IntPtr parser, ref VlcThumbnailerRequest req, IntPtr cbs, IntPtr opaque);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_parser_submit(IntPtr parser, IntPtr task);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern nuint libvlc_parser_cancel_request(
        IntPtr parser, IntPtr task);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_parser_task_release(IntPtr task);

    /// <summary>
    /// Returns the number of services and writes the array pointer to services; both values must be
    /// passed unchanged to libvlc_renderer_discoverer_list_release.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern nuint libvlc_renderer_discoverer_list_get(
        IntPtr instance, out IntPtr services);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_renderer_discoverer_list_release(
        IntPtr services, nuint count);
    /// <summary>
    /// name is a UTF-8 string; the discoverer handle is started with
    /// libvlc_renderer_discoverer_start and freed with libvlc_renderer_discoverer_destroy.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_renderer_discoverer_new(
        IntPtr instance,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        IntPtr cbs, IntPtr opaque);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_renderer_discoverer_start(IntPtr rd);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_renderer_discoverer_destroy(IntPtr rd);
    /// <summary>
    /// Every retain needs a matching libvlc_renderer_item_release, for example after an item from a
    /// discoverer callback is stored for later use with set_renderer.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_renderer_item_retain(IntPtr item);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern void libvlc_renderer_item_release(IntPtr item);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_renderer_item_name(IntPtr item);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern IntPtr libvlc_renderer_item_type(IntPtr item);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] public static extern int libvlc_renderer_item_flags(IntPtr item);

    // ---------------- helpers ----------------

    public static long Us(double seconds) => (long)Math.Round(seconds * 1_000_000);
    /// <summary>
    /// Inverse of Us: dividing by the double literal 1_000_000.0 forces floating-point division, so
    /// 1_500_000 becomes 1.5 rather than the integer 1. Us rounds to the nearest whole value before
    /// casting, so a product such as 99999.99999 becomes 100000 instead of being truncated to
    /// 99999.
    /// </summary>
    public static double Sec(long us) => us / 1_000_000.0;

    /// <summary>Marshals a libVLC-owned UTF-8 string (do not free).</summary>
    public static string? Str(IntPtr p) =>
        p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);

    /// <summary>Marshals then frees with libvlc_free.</summary>
    public static string? TakeStr(IntPtr p)
    {
        // A null pointer returns null without calling libvlc_free, so callers can pass a missing
        // result straight through.
        if (p == IntPtr.Zero) return null;
        // PtrToStringUTF8 copies the bytes up to the null terminator into a managed string, so
        // freeing afterwards is fine; the finally block frees the native buffer even if decoding
        // throws.
        try { return Marshal.PtrToStringUTF8(p); }
        finally { libvlc_free(p); }
    }
}
