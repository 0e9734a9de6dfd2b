using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using SeldaRia.Core.Util;
using SeldaRia.Player.Native;
using SeldaRia.Player.Rendering;

namespace SeldaRia.Player.Engine;

/// <summary>
/// One loaded media and its libVLC player. Created on demand by the host and disposed once
/// playback is safely stopped. Every callback arrives on a libVLC thread and is queued to the
/// window's dispatcher before touching state, so the host only ever reads these properties
/// from one thread.
/// </summary>
internal sealed class PlayerEngine
{
    private nint _mp;                           // libvlc_media_player_t
    private readonly EngineRelay _relay;
    private GCHandle _relayHandle;
    private VideoBinding _binding;
    private HttpMediaSource _httpSource;

    private double? _pendingSeek;               // asked before the player was ready to play
    private bool _tracksQueued;
    private bool _released;
    private readonly DispatcherQueue _queue;

    public PlayerEngine(string url, string title, PlayerSettings settings, VideoSurface surface,
        IReadOnlyDictionary<string, string> headers = null, double? startAt = null)
    {
        Url = url;
        Title = title;
        Settings = settings;
        _pendingSeek = startAt;
        // This must run on the dispatcher thread. The queue is captured here and used for every
        // callback and for the deferred track refresh.
        _queue = DispatcherQueue.GetForCurrentThread();
        _relay = new EngineRelay(this, _queue);

        // The relay goes through the unmanaged handlers, so it must stay alive for as long as
        // the player can still call us back — pinned here, freed only after libvlc_media_player_release.
        _relayHandle = GCHandle.Alloc(_relay);

        var instance = LibVlcRuntime.Instance;
        if (instance == nint.Zero) { Failed = true; return; }

        var media = MakeMedia(headers);
        if (media == nint.Zero) { Log.Warn("player", "couldn't create media for " + Redact(url)); Failed = true; return; }

        // The pinned relay handle travels as the opaque user pointer, so every native callback can
        // find this engine's relay. It stays valid until Stop frees it, after the player is
        // released.
        _mp = Vlc.libvlc_media_player_new_from_media(instance, media, PlayerCallbacks.Table, GCHandle.ToIntPtr(_relayHandle));
        // The player was never created, so nothing else holds the media. Release it here or it
        // leaks.
        if (_mp == nint.Zero) { Vlc.libvlc_media_release(media); Failed = true; return; }

        Vlc.libvlc_media_player_set_role(_mp, 2u); // video
        Vlc.libvlc_video_set_mouse_input(_mp, 0);
        Vlc.libvlc_video_set_key_input(_mp, 0);

        _binding = surface?.Bind(_mp);
        if (_binding is null)
            Vlc.libvlc_media_add_option(media, ":no-video");

        // The player keeps its own reference, so the client-side reference can go now.
        Vlc.libvlc_media_release(media);

        // Passing null as the old settings makes every comparison in Apply differ, so all settings
        // are pushed once.
        Apply(settings, null);
    }

    private nint MakeMedia(IReadOnlyDictionary<string, string> headers)
    {
        nint media;
        // A file: URI is opened by local path. Headers are only used for absolute http/https URIs.
        // A rooted path that did not parse as a URI also goes by path. Everything else goes
        // through the MRL, with the title appended.
        if (Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.IsFile)
            media = Vlc.libvlc_media_new_path(uri.LocalPath);
        else if (headers is { Count: > 0 } && uri is not null && (uri.Scheme is "http" or "https"))
        {
            // The source is kept on the engine so Stop can abort and dispose it. Its lifetime
            // follows the player, not this method.
            _httpSource = new HttpMediaSource(Url, headers);
            media = _httpSource.CreateMedia();
        }
        else if (uri is null && Path.IsPathRooted(Url))
            media = Vlc.libvlc_media_new_path(Url);
        else
            media = Vlc.libvlc_media_new_location(Mrl);

        // A null media is passed back so the constructor can mark the engine failed.
        if (media == nint.Zero) return nint.Zero;
        // Applies to every protocol — a big enough cushion, and an old SD card played more
        // stably with it.
        Vlc.libvlc_media_add_option(media, ":network-caching=1500");
        return media;
    }

    /// <summary>The location, with the title carried after a '#' so network streams keep a
    /// readable name — some demuxers use the trailing component as the track title.</summary>
    private string Mrl => string.IsNullOrEmpty(Title) || Url.Contains('#')
        ? Url : Url + "#/" + Uri.EscapeDataString(PlayerController.SafeFileName(Title));

    private static string Redact(string url) => url.Split('?')[0];


    /// <summary>
    /// The URL is fixed for the engine's life. Another item needs a new engine.
    /// </summary>
    public string Url { get; }
    public string Title { get; }

    public bool IsReleased => _released;

    public bool IsPlaying { get; private set; }
    public PlayerSettings Settings { get; private set; }

    public VlcState State { get; private set; }
    public double BufferProgress { get; private set; }
    public bool Buffering { get; private set; } = true;
    public bool Ended { get; private set; }
    /// <summary>A playback error — surfacing this lets the host skip straight to the next
    /// item instead of sitting on a dead player and waiting for a watchdog to notice.</summary>
    public bool Failed { get; private set; }
    public bool HasVideo { get; private set; }
    public bool HasStarted { get; private set; }
    public double Position { get; private set; }
    public double Fraction { get; private set; }
    public double? Duration { get; private set; }
    public double Rate { get; private set; } = 1;
    public bool CanSeek { get; private set; } = true;
    public bool CanPause { get; private set; } = true;
    public bool CanChangeRate { get; private set; } = true;
    public bool Muted { get; private set; }
    public double Volume { get; private set; } = 1;
    public string AudioDeviceId { get; private set; }
    public string RendererName { get; private set; }

    /// <summary>
    /// IsSpherical reads the last refreshed track list, so it is false until tracks have been
    /// loaded.
    /// </summary>
    public bool IsSpherical => VideoTracks.Any(t => t.Selected && t.Spherical);

    public MediaTrack SelectedVideo => VideoTracks.FirstOrDefault(t => t.Selected);

    public IReadOnlyDictionary<string, string> Meta { get; private set; } = new Dictionary<string, string>();
    public IReadOnlyList<ProgramInfo> Programs { get; private set; } = Array.Empty<ProgramInfo>();
    public byte[] Artwork { get; private set; }
    public IReadOnlyList<MediaTrack> AudioTracks { get; private set; } = Array.Empty<MediaTrack>();
    public IReadOnlyList<MediaTrack> VideoTracks { get; private set; } = Array.Empty<MediaTrack>();
    public IReadOnlyList<MediaTrack> TextTracks { get; private set; } = Array.Empty<MediaTrack>();
    public IReadOnlyList<Chapter> Chapters { get; private set; } = Array.Empty<Chapter>();
    public int? CurrentChapter { get; private set; }
    public IReadOnlyList<TitleInfo> Titles { get; private set; } = Array.Empty<TitleInfo>();
    public int? CurrentTitle { get; private set; }
    public bool Recording { get; private set; }
    public double AudioDelay { get; private set; }
    public double SubtitleDelay { get; private set; }
    public (double? A, double? B) AbLoop { get; private set; }

    /// <summary>Tells the host something about this player changed so surfaces can refresh,
    /// carrying which parts so a twice-per-second position tick doesn't redraw a menu or
    /// the advanced popup.</summary>
    public event Action<EngineChange> Changed;

    public void Play()
    {
        if (_mp == nint.Zero) return;
        // Ended is cleared first, so a second Play before the end event doesn't stop again.
        if (Ended)
        {
            Ended = false;
            // A player that reached the end has to be stopped before it plays again.
            Vlc.libvlc_media_player_stop_async(_mp);
        }
        Vlc.libvlc_media_player_play(_mp);
    }

    public void Pause() { if (_mp != nint.Zero) Vlc.libvlc_media_player_set_pause(_mp, 1); }
    public void Toggle() { if (IsPlaying) Pause(); else Play(); }

    public void Seek(double seconds)
    {
        if (_mp == nint.Zero) return;
        // The target is clamped to 0 and the known duration. With a 100 s duration, -5 becomes 0
        // and 130 becomes 100. Without a duration, only the lower bound applies.
        var position = Math.Max(0, Math.Min(seconds, Duration ?? seconds));
        // Before playback starts, the target is also kept so Started can reapply it once the
        // player can seek.
        if (!HasStarted) _pendingSeek = position;
        // Precise seeks: old SD cards and big WMV/MKV files land far from where keyframe
        // snapping says they will.
        Vlc.libvlc_media_player_set_time(_mp, Vlc.Us(position), false);

        // Mirror it now rather than waiting for libVLC's next report — otherwise the shown
        // position snaps back to wherever the player was until that lands.
        Position = position;
        // Fraction is only updated when the duration is known and positive, which avoids dividing
        // by zero.
        if (Duration is { } total and > 0) Fraction = position / total;
        Ended = false;

        Changed?.Invoke(EngineChange.Position);
    }

    public void Skip(double seconds)
    {
        if (_mp == nint.Zero) return;
        // With a known duration, skipping forward stops one second before the end. For example, at
        // 95 s of 100 s, +10 lands on 99 s. Otherwise libVLC does the relative jump itself.
        if (HasStarted && Duration is { } total)
            Seek(Math.Min(Position + seconds, Math.Max(0, total - 1)));
        else
            Vlc.libvlc_media_player_jump_time(_mp, Vlc.Us(seconds));
    }

    public void SetRate(double value)
    {
        // Speed is held between 0.25× and 4×. For example, 8 becomes 4. The value is also stored
        // in Settings so it carries to the next item.
        var r = Math.Clamp(value, 0.25, 4);
        Settings = Settings with { Rate = r };
        if (_mp != nint.Zero) Vlc.libvlc_media_player_set_rate(_mp, (float)r);
        Rate = r;
        Changed?.Invoke(EngineChange.Transport);
    }

    /// <summary>Steps one frame forward while paused — the player has to be paused first.</summary>
    public void NextFrame() { if (_mp != nint.Zero) Vlc.libvlc_media_player_next_frame(_mp); }
    /// <summary>See <see cref="NextFrame"/>.</summary>
    public void PreviousFrame() { if (_mp != nint.Zero) Vlc.libvlc_media_player_previous_frame(_mp); }

    /// <summary>Stops playback now and frees the player once every thread is done with it.
    /// The relay is detached before the handle is freed, so a late callback can't reach a
    /// disposed engine.</summary>
    public void Stop()
    {
        // Stop can be called more than once. Only the first call does anything.
        if (_released) return;
        _released = true;
        IsPlaying = false;
        // Detach before anything is torn down, so a callback already queued on the dispatcher
        // finds no engine to update.
        _relay.Detach();

        var mp = _mp;
        _mp = nint.Zero;
        var binding = _binding;
        _binding = null;
        var http = _httpSource;
        _httpSource = null;
        var handle = _relayHandle;

        // The constructor failed before a player existed. The handle and the HTTP source are the
        // only things to clean up, and no thread can still call back.
        if (mp == nint.Zero)
        {
            if (handle.IsAllocated) handle.Free();
            http?.Dispose();
            return;
        }

        try
        {
            // Recording is ended before the stop request, while the player is still running.
            if (Recording) Vlc.libvlc_media_player_record(mp, false, null);
            Vlc.libvlc_media_player_stop_async(mp);
        }
        catch (Exception e) { Log.Warn("player", "stop: " + e.Message); }

        // Both stop() and release() block until the read and clock threads are gone — and either
        // one can sit in a socket call long enough to hang the caller. Abort the streams first so
        // those reads fail now, then pull it entirely off the caller's thread.
        http?.Abort();
        // Release runs on a worker so a player blocked on a read or clock thread cannot freeze the
        // UI thread that called Stop.
        _ = Task.Run(() =>
        {
            try { Vlc.libvlc_media_player_release(mp); }
            catch (Exception e) { Log.Error("player", "release", e); }
            // After the player releases its reference, so the decoder is no longer on these.
            try { binding?.Surface.Unbind(binding); } catch (Exception) { }
            http?.Dispose();
            // The handle is freed last, after release, so no native callback can still dereference
            // it.
            if (handle.IsAllocated) handle.Free();
        });
    }

    public void Apply(PlayerSettings s, PlayerSettings old)
    {
        Settings = s;
        var mp = _mp;
        if (mp == nint.Zero) return;

        // With old null, every branch below runs. Otherwise only the fields that changed are sent
        // to libVLC.
        if (old?.Volume != s.Volume)
        {
            Volume = s.Volume;
            // Volume is kept as 0–1 and libVLC takes a percentage. For example, 0.75 becomes 75.
            Vlc.libvlc_audio_set_volume(mp, (int)Math.Round(s.Volume * 100));
        }
        if (old?.Muted != s.Muted)
        {
            Muted = s.Muted;
            Vlc.libvlc_audio_set_mute(mp, s.Muted ? 1 : 0);
        }
        if (old?.Rate != s.Rate)
        {
            Vlc.libvlc_media_player_set_rate(mp, (float)s.Rate);
            Rate = s.Rate;
        }
        if (!Equals(old?.Equalizer, s.Equalizer))
            ApplyEqualizer(s.Equalizer);
        if (old?.StereoMode != s.StereoMode)
            Vlc.libvlc_audio_set_stereomode(mp, PlayerText.Vlc(s.StereoMode));
        if (old?.MixMode != s.MixMode)
            Vlc.libvlc_audio_set_mixmode(mp, PlayerText.Vlc(s.MixMode));

        if (old?.AspectRatio != s.AspectRatio)
            Vlc.libvlc_video_set_aspect_ratio(mp, s.AspectRatio); // null = automatic
        if (old?.Crop != s.Crop)
            ApplyCrop(s.Crop);
        if (old?.Zoom != s.Zoom)
            ApplyZoom(s.Zoom);
        if (old?.Deinterlace != s.Deinterlace)
            ApplyDeinterlace(s.Deinterlace);
        if (!Equals(old?.Adjust, s.Adjust))
            ApplyAdjust(s.Adjust);
        if (old?.SubtitleScale != s.SubtitleScale)
            Vlc.libvlc_video_set_spu_text_scale(mp, (float)s.SubtitleScale);

        // A null device leaves the current output alone rather than clearing it.
        if (old?.AudioDevice != s.AudioDevice && s.AudioDevice is not null)
            Vlc.libvlc_audio_output_device_set(mp, s.AudioDevice);

        Changed?.Invoke(EngineChange.Transport | EngineChange.Audio);
    }

    private void ApplyEqualizer(EqualizerSettings eq)
    {
        // Passing a zero handle removes any equalizer from the player.
        if (!eq.Enabled) { Vlc.libvlc_media_player_set_equalizer(_mp, nint.Zero); return; }
        var e = Vlc.libvlc_audio_equalizer_new();
        if (e == nint.Zero) return;
        try
        {
            Vlc.libvlc_audio_equalizer_set_preamp(e, (float)eq.Preamp);
            // The band index is the position in Bands. Bands[0] sets band 0, and so on.
            for (var i = 0; i < eq.Bands.Length; i++)
                Vlc.libvlc_audio_equalizer_set_amp_at_index(e, (float)eq.Bands[i], (uint)i);
            // The player copies the equalizer, so the local handle goes right after.
            Vlc.libvlc_media_player_set_equalizer(_mp, e);
        }
        finally { Vlc.libvlc_audio_equalizer_release(e); }
    }

    private void ApplyCrop(string crop)
    {
        if (crop is not null && Ratio(crop) is { } ratio) Vlc.libvlc_video_set_crop_ratio(_mp, ratio.Item1, ratio.Item2);
        else Vlc.libvlc_video_set_crop_ratio(_mp, 0, 0); // none
    }

    /// <summary>Parses "16:9" / "2.35:1" into parts-per-hundred for libvlc_video_set_crop_ratio.</summary>
    public static (uint, uint)? Ratio(string s)
    {
        // Anything without exactly one ':' is rejected, so "16:9:1" or "wide" gives null.
        var p = s.Split(':');
        if (p.Length != 2) return null;
        if (!double.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)) return null;
        if (!double.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)) return null;
        // Zero or negative parts give null, which ApplyCrop treats as no crop.
        if (x <= 0 || y <= 0) return null;
        // For example, "2.35:1" becomes (235, 100) and "16:9" becomes (1600, 900).
        return ((uint)Math.Round(x * 100), (uint)Math.Round(y * 100));
    }

    private void ApplyZoom(VideoZoom z)
    {
        switch (z)
        {
            case VideoZoom.Fit: // the normal behaviour — no scale, fit the window
                Vlc.libvlc_video_set_scale(_mp, 0);
                Vlc.libvlc_video_set_display_fit(_mp, VlcFit.Smaller);
                break;
            case VideoZoom.Fill: // may cut off the top or bottom
                Vlc.libvlc_video_set_scale(_mp, 0);
                Vlc.libvlc_video_set_display_fit(_mp, VlcFit.Larger);
                break;
            case VideoZoom.Width:
                Vlc.libvlc_video_set_scale(_mp, 0);
                Vlc.libvlc_video_set_display_fit(_mp, VlcFit.Width);
                break;
            case VideoZoom.Height:
                Vlc.libvlc_video_set_scale(_mp, 0);
                Vlc.libvlc_video_set_display_fit(_mp, VlcFit.Height);
                break;
            case VideoZoom.Half:
                Vlc.libvlc_video_set_scale(_mp, 0.5f);
                break;
            case VideoZoom.Original:
                Vlc.libvlc_video_set_scale(_mp, 1);
                break;
            case VideoZoom.Double:
                Vlc.libvlc_video_set_scale(_mp, 2);
                break;
        }
    }

    private void ApplyDeinterlace(Deinterlace d)
    {
        switch (d)
        {
            case Deinterlace.Auto: Vlc.libvlc_video_set_deinterlace(_mp, -1, null); break;
            case Deinterlace.Off: Vlc.libvlc_video_set_deinterlace(_mp, 0, null); break;
            default: Vlc.libvlc_video_set_deinterlace(_mp, 1, PlayerText.Mode(d)); break;
        }
    }

    private void ApplyAdjust(VideoAdjust a)
    {
        // When disabled, libVLC bypasses the whole filter.
        if (a.IsDefault) { Vlc.libvlc_video_set_adjust_int(_mp, VlcAdjust.Enable, 0); return; }
        Vlc.libvlc_video_set_adjust_int(_mp, VlcAdjust.Enable, 1);
        Vlc.libvlc_video_set_adjust_float(_mp, VlcAdjust.Brightness, (float)a.Brightness);
        Vlc.libvlc_video_set_adjust_float(_mp, VlcAdjust.Contrast, (float)a.Contrast);
        Vlc.libvlc_video_set_adjust_float(_mp, VlcAdjust.Saturation, (float)a.Saturation);
        Vlc.libvlc_video_set_adjust_float(_mp, VlcAdjust.Hue, (float)a.Hue);
        Vlc.libvlc_video_set_adjust_float(_mp, VlcAdjust.Gamma, (float)a.Gamma);
    }

    /// <summary>Pixel size of the first video output. Null when unknown.</summary>
    public string OutputSize()
    {
        if (_mp == nint.Zero) return null;
        // A failed query or a zero width means no picture is known yet, so null is returned
        // instead of "0 × 0".
        if (Vlc.libvlc_video_get_size(_mp, 0, out var width, out var height) != 0 || width <= 0) return null;
        return $"{width} \u00d7 {height}";
    }

    /// <summary>Selects a track on the running player.</summary>
    public void SelectTrack(MediaTrack track)
    {
        if (_mp != nint.Zero)
            Vlc.libvlc_media_player_select_tracks_by_ids(_mp, VlcType(track.Kind), track.Id);
    }

    public void DisableTracks(TrackKind kind)
    {
        if (_mp != nint.Zero)
            Vlc.libvlc_media_player_unselect_track_type(_mp, VlcType(kind));
    }

    private static VlcTrackType VlcType(TrackKind kind) => kind switch
    {
        TrackKind.Audio => VlcTrackType.Audio,
        TrackKind.Video => VlcTrackType.Video,
        _ => VlcTrackType.Text
    };

    /// <summary>Loads another file or URI into this same player as an audio or subtitle track —
    /// how an external subtitle gets added to a video it doesn't accompany, or where a second
    /// audio language comes from.</summary>
    public bool AddSlave(string uri, bool audio = false, bool select = true) =>
        _mp != nint.Zero
        && Vlc.libvlc_media_player_add_slave(_mp, audio ? 1 : 0, uri, select) == 0;

    public void SetAudioDelay(double seconds)
    {
        if (_mp == nint.Zero) return;
        Vlc.libvlc_audio_set_delay(_mp, Vlc.Us(seconds));
        AudioDelay = seconds;
        Changed?.Invoke(EngineChange.Tools);
    }

    public void SetSubtitleDelay(double seconds)
    {
        if (_mp == nint.Zero) return;
        Vlc.libvlc_video_set_spu_delay(_mp, Vlc.Us(seconds));
        SubtitleDelay = seconds;
        Changed?.Invoke(EngineChange.Tools);
    }

    public void SelectProgram(ProgramInfo program)
    {
        if (_mp != nint.Zero) Vlc.libvlc_media_player_select_program_id(_mp, program.GroupId);
    }

    public void SelectChapter(Chapter chapter)
    {
        if (_mp != nint.Zero) Vlc.libvlc_media_player_set_chapter(_mp, chapter.Index);
    }

    public void SelectTitle(TitleInfo title)
    {
        if (_mp != nint.Zero) Vlc.libvlc_media_player_set_title(_mp, (uint)title.Index);
    }

    /// <summary>Advances the A-B loop one step (set A → set B → off). Returns the status text.</summary>
    public string CycleAbLoop()
    {
        if (_mp == nint.Zero) return "";
        string text;
        // The loop moves through A unset, then A set, then both set. Each call advances one step
        // from where AbLoop stands.
        if (AbLoop.A is null) { AbLoop = (Position, null); text = "Loop start set at " + Format.Duration(Position); }
        else if (AbLoop.B is null)
        {
            var a = AbLoop.A.Value;
            // If the second press is within 0.2 s after A, or earlier than A, there is no usable
            // span, so the loop is cleared instead of set.
            if (Position <= a + 0.2) { AbLoop = (null, null); Vlc.libvlc_media_player_reset_abloop(_mp); text = "A-B loop cleared"; }
            else if (Vlc.libvlc_media_player_set_abloop_time(_mp, Vlc.Us(a), Vlc.Us(Position)) == 0)
            { AbLoop = (a, Position); text = "Looping " + Format.Duration(a) + " – " + Format.Duration(Position); }
            else { AbLoop = (null, null); text = "A-B loop isn't available here"; }
        }
        else { Vlc.libvlc_media_player_reset_abloop(_mp); AbLoop = (null, null); text = "A-B loop off"; }
        Changed?.Invoke(EngineChange.Tools);
        return text;
    }

    /// <summary>Saves a PNG of the current frame; returns true on success.</summary>
    public bool Snapshot(string path) => _mp != nint.Zero && Vlc.libvlc_video_take_snapshot(_mp, 0, path, 0, 0) == 0;

    /// <summary>Starts or stops recording the playing stream.</summary>
    public void SetRecording(bool on, string directory)
    {
        if (_mp != nint.Zero) Vlc.libvlc_media_player_record(_mp, on, directory);
    }

    /// <summary>Audio outputs for the advanced tools' device list.</summary>
    public IReadOnlyList<AudioDevice> AudioDevices()
    {
        if (_mp == nint.Zero) return Array.Empty<AudioDevice>();
        var head = Vlc.libvlc_audio_output_device_enum(_mp);
        if (head == nint.Zero) return Array.Empty<AudioDevice>();

        var list = new List<AudioDevice>();
        try
        {
            var node = head;
            while (node != nint.Zero)
            {
                var dev = Marshal.PtrToStructure<VlcAudioOutputDevice>(node);
                // Entries without an id are skipped, since the id is what gets sent back to select
                // a device. A missing description falls back to the id.
                if (Vlc.Str(dev.Device) is { } id)
                    list.Add(new AudioDevice(id, Vlc.Str(dev.Description) ?? id));
                // The list is a native linked list. The whole chain is released from the head in
                // the finally.
                node = dev.Next;
            }
        }
        finally { Vlc.libvlc_audio_output_device_list_release(head); }
        return list;
    }

    private string CurrentAudioDevice() =>
        _mp != nint.Zero ? Vlc.TakeStr(Vlc.libvlc_audio_output_device_get(_mp)) : null;

    /// <summary>Sends playback to (or away from) a Cast target.</summary>
    public void SetRenderer(nint item, string name)
    {
        if (_mp == nint.Zero) return;
        Vlc.libvlc_media_player_set_renderer(_mp, item);
        RendererName = item == nint.Zero ? null : name;
        Changed?.Invoke(EngineChange.Tools);
    }

    /// <summary>Nudges the 360° viewpoint by a yaw/pitch delta (VLC's field of view when
    /// <paramref name="fov"/> is non-zero). Only meaningful on spherical video.</summary>
    public unsafe void MoveViewpoint(double yaw, double pitch, double fov = 0)
    {
        if (_mp == nint.Zero) return;
        var p = Vlc.libvlc_video_new_viewpoint();
        if (p == nint.Zero) return;
        try
        {
            *(VlcViewpoint*)p = new VlcViewpoint { Yaw = (float)yaw, Pitch = (float)pitch, Roll = 0, FieldOfView = (float)fov };
            // false means the values are added to the current viewpoint as a delta.
            Vlc.libvlc_video_update_viewpoint(_mp, p, false);
        }
        finally { Vlc.libvlc_free(p); }
    }

    /// <summary>Returns the viewpoint to straight ahead at the standard field of view.</summary>
    public unsafe void ResetViewpoint()
    {
        if (_mp == nint.Zero) return;
        var p = Vlc.libvlc_video_new_viewpoint();
        if (p == nint.Zero) return;
        // true replaces the viewpoint outright: zero yaw, pitch and roll at an 80° field of view.
        try { *(VlcViewpoint*)p = new VlcViewpoint { FieldOfView = 80 }; Vlc.libvlc_video_update_viewpoint(_mp, p, true); }
        finally { Vlc.libvlc_free(p); }
    }

    /// <summary>A fresh snapshot of what's streaming and how it's keeping up —
    /// bitrates, what's been decoded and shown, and dropped frames.</summary>
    public MediaStats Stats()
    {
        if (_mp == nint.Zero) return null;
        // The media returned by get_media holds a reference, and the finally releases it.
        var media = Vlc.libvlc_media_player_get_media(_mp);
        if (media == nint.Zero) return null;
        try
        {
            if (!Vlc.libvlc_media_get_stats(media, out var s)) return null;
            // Scaled so everything downstream speaks bits/s.
            return new MediaStats
            {
                ReadBytes = s.ReadBytes,
                InputBitrate = s.InputBitrate * 8000,
                DemuxBitrate = s.DemuxBitrate * 8000,
                DemuxCorrupted = s.DemuxCorrupted,
                DemuxDiscontinuity = s.DemuxDiscontinuity,
                DecodedVideo = s.DecodedVideo,
                DecodedAudio = s.DecodedAudio,
                DisplayedPictures = s.DisplayedPictures,
                LatePictures = s.LatePictures,
                LostPictures = s.LostPictures,
                PlayedAudioBuffers = s.PlayedAudioBuffers,
                LostAudioBuffers = s.LostAudioBuffers,
            };
        }
        finally { Vlc.libvlc_media_release(media); }
    }


    // ------------------------------------------------------------------ callbacks
    // All of the methods below run on the window's dispatcher thread — the relay queues them
    // there before calling in — so they can touch the UI and the rest of the engine freely.

    internal void StateChanged(VlcState state)
    {
        State = state;
        IsPlaying = state == VlcState.Playing;
        // 'Opening' can follow a finished or failed run when the same media is played again.
        if (state == VlcState.Opening) Buffering = true;
        if (state == VlcState.Playing)
        {
            Buffering = false;
            Ended = false;
            Failed = false;
            // Started runs once per engine, on the first Playing, not on every resume.
            if (!HasStarted) { HasStarted = true; Started(); }
        }
        // Failure fires only on the first error, so OnFailed is raised once even if Stopping also
        // reports an error.
        var failure = state == VlcState.Error && !Failed;
        if (failure) Failed = true;
        // Listeners see the new state before OnFailed runs.
        Changed?.Invoke(EngineChange.Transport);
        if (failure) OnFailed?.Invoke();
    }

    private void Started()
    {
        var mp = _mp;
        if (mp == nint.Zero) return;
        // Volume, mute, rate and mix are pushed again once playback starts, so the stored settings
        // win over whatever the fresh output began with.
        Vlc.libvlc_audio_set_volume(mp, (int)Math.Round(Settings.Volume * 100));
        Vlc.libvlc_audio_set_mute(mp, Settings.Muted ? 1 : 0);
        // Rate, stereo mode and mix mode are only sent when they differ from the default.
        if (Settings.Rate != 1) Vlc.libvlc_media_player_set_rate(mp, (float)Settings.Rate);
        if (Settings.StereoMode != StereoMode.Auto) Vlc.libvlc_audio_set_stereomode(mp, PlayerText.Vlc(Settings.StereoMode));
        if (Settings.MixMode != MixMode.Original) Vlc.libvlc_audio_set_mixmode(mp, PlayerText.Vlc(Settings.MixMode));

        // Only a positive pending start is applied. A start at 0 needs no seek.
        if (_pendingSeek is { } pending && pending > 0)
        {
            Vlc.libvlc_media_player_set_time(mp, Vlc.Us(pending), false);
            Position = pending;
        }
        // The pending seek is cleared whether or not it was used, so a later Seek before
        // HasStarted is the only thing that can set it again.
        _pendingSeek = null;

        AudioDeviceId = CurrentAudioDevice();
        RefreshTracks();
        TitlesChanged();
        ProgramsChanged();
        MetaChanged();
        OnStarted?.Invoke();
    }

    internal void BufferingChanged(double progress)
    {
        BufferProgress = progress;
        // Buffering stays true until progress reaches exactly 1. For example, 0.99 still counts as
        // buffering.
        Buffering = progress < 1;
        Changed?.Invoke(EngineChange.Transport);
    }

    internal void RateChanged(double r) { Rate = r; Changed?.Invoke(EngineChange.Transport); }

    internal void CapabilitiesChanged(VlcCapability caps)
    {
        CanSeek = caps.HasFlag(VlcCapability.Seek);
        CanPause = caps.HasFlag(VlcCapability.Pause);
        CanChangeRate = caps.HasFlag(VlcCapability.ChangeRate);
        Changed?.Invoke(EngineChange.Transport);
    }

    internal void PositionChanged(double seconds, double fraction)
    {
        Position = seconds;
        Fraction = fraction;
        Changed?.Invoke(EngineChange.Position);
    }

    internal void LengthChanged(double? seconds) { Duration = seconds; Changed?.Invoke(EngineChange.Duration); }

    internal void Stopping(VlcStoppingReason reason)
    {
        if (reason == VlcStoppingReason.Eos)
        {
            Ended = true;
            // On a normal end, the position is pinned to the duration so the bar shows full, not
            // the last reported tick.
            if (Duration is { } total) Position = total;
        }
        var failure = reason == VlcStoppingReason.Error && !Failed;
        if (failure) Failed = true;
        IsPlaying = false;
        // Recording is reset here because libVLC stops it with playback, and no separate off
        // report is relied on.
        if (Recording) Recording = false; // libVLC ended a timed or running recording
        Changed?.Invoke(EngineChange.Transport | EngineChange.Position | EngineChange.Tools);
        // OnEnded and OnFailed run after Changed, so handlers see the final state.
        if (reason == VlcStoppingReason.Eos) OnEnded?.Invoke();
        if (failure) OnFailed?.Invoke();
    }

    internal void VoutChanged(int count) { HasVideo = count > 0; Changed?.Invoke(EngineChange.Video); TracksChanged(); }

    /// <summary>The track list changes while the video is being laid out; asking libVLC again
    /// after an event rather than during it gets fresh data.</summary>
    internal void TracksChanged()
    {
        // Several track events in a row collapse into one refresh, which runs on the next
        // dispatcher pass.
        if (_tracksQueued) return;
        _tracksQueued = true;
        // The flag is cleared before refreshing, so an event raised during the refresh queues
        // another pass.
        _queue.TryEnqueue(() => { _tracksQueued = false; RefreshTracks(); });
    }

    private void RefreshTracks()
    {
        if (_mp == nint.Zero) return;
        AudioTracks = Tracks(VlcTrackType.Audio);
        VideoTracks = Tracks(VlcTrackType.Video);
        TextTracks = Tracks(VlcTrackType.Text);
        Changed?.Invoke(EngineChange.Tracks);
    }

    private List<MediaTrack> Tracks(VlcTrackType type)
    {
        // false asks for every track of the type, not only the selected one.
        var list = Vlc.libvlc_media_player_get_tracklist(_mp, type, false);
        if (list == nint.Zero) return new List<MediaTrack>();
        try
        {
            var count = (int)Vlc.libvlc_media_tracklist_count(list);
            var result = new List<MediaTrack>(count);
            for (var i = 0; i < count; i++)
            {
                var item = Vlc.libvlc_media_tracklist_at(list, (nuint)i);
                if (item != nint.Zero) result.Add(MediaTrack.Read(item));
            }
            return result;
        }
        finally { Vlc.libvlc_media_tracklist_delete(list); }
    }

    internal void ProgramsChanged()
    {
        if (_mp == nint.Zero) return;
        var list = Vlc.libvlc_media_player_get_programlist(_mp);
        if (list == nint.Zero) { Programs = Array.Empty<ProgramInfo>(); }
        else
        {
            try
            {
                var count = (int)Vlc.libvlc_player_programlist_count(list);
                var result = new List<ProgramInfo>();
                for (var i = 0; i < count; i++)
                {
                    var item = Vlc.libvlc_player_programlist_at(list, (nuint)i);
                    if (item == nint.Zero) continue;
                    var d = Marshal.PtrToStructure<VlcProgram>(item);
                    // A program without a name is shown by its group id, for example "Program 3".
                    result.Add(new ProgramInfo(d.GroupId, Vlc.Str(d.Name) ?? $"Program {d.GroupId}", d.Selected != 0, d.Scrambled != 0));
                }
                Programs = result;
            }
            finally { Vlc.libvlc_player_programlist_delete(list); }
        }
        Changed?.Invoke(EngineChange.Structure);
    }

    internal void TitlesChanged()
    {
        if (_mp == nint.Zero) return;
        var count = Vlc.libvlc_media_player_get_full_title_descriptions(_mp, out var descriptions);
        if (count > 0 && descriptions != nint.Zero)
        {
            var list = new List<TitleInfo>();
            for (var i = 0; i < count; i++)
            {
                // The descriptions come back as an array of pointers, read one pointer-width at a
                // time.
                var p = Marshal.ReadIntPtr(descriptions, i * IntPtr.Size);
                if (p == nint.Zero) continue;
                var d = Marshal.PtrToStructure<VlcTitleDescription>(p);
                // Bit 1 of the flags is carried into TitleInfo. Unnamed titles are numbered from
                // 1, for example index 0 becomes "Title 1".
                list.Add(new TitleInfo(i, Vlc.Sec(d.Duration), Vlc.Str(d.Name) ?? $"Title {i + 1}", (d.Flags & 1) != 0));
            }
            // The whole array is released with the same count it returned, after every entry has
            // been copied.
            Vlc.libvlc_title_descriptions_release(descriptions, (uint)count);
            Titles = list;
        }
        else Titles = Array.Empty<TitleInfo>();
        var current = Vlc.libvlc_media_player_get_title(_mp);
        // libVLC reports -1 when there is no current title, which is stored as null.
        CurrentTitle = current < 0 ? null : current;
        RefreshChapters();
    }

    /// <summary>
    /// Chapters belong to a title, so selecting a title reloads them.
    /// </summary>
    internal void TitleSelected(int index) { CurrentTitle = index; RefreshChapters(); }

    private void RefreshChapters()
    {
        if (_mp == nint.Zero) return;
        // -1 asks for the chapters of the current title.
        var count = Vlc.libvlc_media_player_get_full_chapter_descriptions(_mp, -1, out var descriptions);
        if (count > 0 && descriptions != nint.Zero)
        {
            var list = new List<Chapter>();
            for (var i = 0; i < count; i++)
            {
                var p = Marshal.ReadIntPtr(descriptions, i * IntPtr.Size);
                if (p == nint.Zero) continue;
                var d = Marshal.PtrToStructure<VlcChapterDescription>(p);
                // Names that are blank after trimming fall back to "Chapter n", counted from 1.
                var name = Vlc.Str(d.Name)?.Trim();
                list.Add(new Chapter(i, Vlc.Sec(d.TimeOffset), Vlc.Sec(d.Duration),
                    string.IsNullOrEmpty(name) ? $"Chapter {i + 1}" : name));
            }
            Vlc.libvlc_chapter_descriptions_release(descriptions, (uint)count);
            Chapters = list;
        }
        else Chapters = Array.Empty<Chapter>();
        var current = Vlc.libvlc_media_player_get_chapter(_mp);
        // A negative chapter means none, which is stored as null.
        CurrentChapter = current < 0 ? null : current;
        Changed?.Invoke(EngineChange.Structure);
    }

    internal void ChapterSelected(int index)
    {
        CurrentChapter = index;
        Changed?.Invoke(EngineChange.Structure);
    }

    internal void RecordingChanged(bool on, string path)
    {
        Recording = on;
        Changed?.Invoke(EngineChange.Tools);
        // libVLC names the finished file; report it on success, which is the only time the
        // path is non-null.
        if (!on && path is not null) OnRecordingSaved?.Invoke(path);
    }

    internal void SnapshotTaken(string path)
    {
        // A null path means no file was written, so there is nothing to report.
        if (path is not null) OnSnapshot?.Invoke(path);
    }

    private static readonly (VlcMeta Key, string Label)[] MetaKeys =
    {
        (VlcMeta.Title, "Title"),
        (VlcMeta.Artist, "Artist"),
        (VlcMeta.AlbumArtist, "Album artist"),
        (VlcMeta.Album, "Album"),
        (VlcMeta.Genre, "Genre"),
        (VlcMeta.Date, "Date"),
        (VlcMeta.TrackNumber, "Track"),
        (VlcMeta.DiscNumber, "Disc"),
        (VlcMeta.Description, "Description"),
        (VlcMeta.Copyright, "Copyright"),
        (VlcMeta.Publisher, "Publisher"),
        (VlcMeta.EncodedBy, "Encoded by"),
        (VlcMeta.Language, "Language"),
        (VlcMeta.NowPlaying, "Now playing"),
        (VlcMeta.Director, "Director"),
        (VlcMeta.ShowName, "Show"),
        (VlcMeta.Season, "Season"),
        (VlcMeta.Episode, "Episode"),
        (VlcMeta.Actors, "Actors"),
        (VlcMeta.Rating, "Rating"),
        (VlcMeta.ArtworkUrl, "Artwork"),
    };

    internal void MetaChanged()
    {
        if (_mp == nint.Zero) return;
        var media = Vlc.libvlc_media_player_get_media(_mp);
        if (media == nint.Zero) return;
        var meta = new Dictionary<string, string>();
        try
        {
            foreach (var (key, label) in MetaKeys)
                if (Vlc.TakeStr(Vlc.libvlc_media_get_meta(media, key)) is { Length: > 0 } v) meta[label] = v;
        }
        finally { Vlc.libvlc_media_release(media); }

        // Embedded titles have a habit of being the raw URL; drop those.
        if (meta.TryGetValue("Title", out var title)
            && (title.Contains("X-Amz") || title.Contains("Signature=") || title.Length > 120))
            meta.Remove("Title");
        Meta = meta;
        // Artwork is read from disk only when it is a local file: URI and nothing has been loaded
        // yet. Read errors are ignored and leave Artwork null.
        if (Artwork is null
            && meta.TryGetValue("Artwork", out var art)
            && Uri.TryCreate(art, UriKind.Absolute, out var u) && u.IsFile)
        {
            try { if (File.Exists(u.LocalPath)) Artwork = File.ReadAllBytes(u.LocalPath); } catch { }
        }
        Changed?.Invoke(EngineChange.Meta);
    }

    /// <summary>Album art found after the first metadata pass.</summary>
    internal void ArtworkFound(byte[] data)
    {
        // The first artwork found wins, and later reports are ignored.
        if (Artwork is not null) return;
        Artwork = data;
        Changed?.Invoke(EngineChange.Meta);
    }

    internal void FrameStepped(bool forward, int status) => OnFrameStep?.Invoke(forward, status);


    internal void VolumeReported(double v)
    {
        v = Math.Clamp(v, 0, 1);
        // Changes within 0.005 are ignored, so the volume the engine set itself, echoed back with
        // rounding, doesn't raise a change or rewrite the settings.
        if (Math.Abs(v - Volume) <= 0.005) return;
        Volume = v;
        // Writing the reported volume into Settings lets the next engine start at the level the
        // user ended on.
        Settings = Settings with { Volume = v }; // remembered for the next video
        Changed?.Invoke(EngineChange.Audio);
    }

    internal void MuteReported(bool m)
    {
        if (m == Muted) return;
        Muted = m;
        // As with volume, the reported mute is carried into Settings for the next item.
        Settings = Settings with { Muted = m };
        Changed?.Invoke(EngineChange.Audio);
    }

    internal void DeviceReported(string id) { AudioDeviceId = id; Changed?.Invoke(EngineChange.Audio); }


    /// <summary>Tells the host that playback went wrong, so it can carry on with the next item
    /// instead of waiting out a watchdog pass.</summary>
    public Action OnFailed;

    public Action OnEnded, OnStarted;
    public Action<string> OnSnapshot, OnRecordingSaved;
    public Action<bool, int> OnFrameStep;
}
