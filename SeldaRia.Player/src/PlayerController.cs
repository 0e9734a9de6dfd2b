using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using SeldaRia.Player.Engine;
using SeldaRia.Player.Native;
using SeldaRia.Player.Rendering;
using Microsoft.UI.Dispatching;
using AppSettings = SeldaRia.Core.Util.Settings;

namespace SeldaRia.Player;

/// <summary>
/// The brain behind the player. Owns the engine, the queue, the resolve
/// task and everything the surface needs to stay honest — and has no
/// idea there is a window at all. Every public method is the same thing
/// the keyboard, the menu and the window chrome can all do.
/// </summary>
internal sealed class PlayerController
{
    private readonly VideoSurface _surface;
    private readonly DispatcherQueue _queue;
    private readonly DispatcherQueueTimer _progressTimer;
    private int _generation;
    private CancellationTokenSource? _resolveCts;
    private double _lastSaved;
    private readonly Dictionary<string, string> _loadedSubtitles = new();
    private string? _autoUrl;
    private Action<QualityOption>? _onLockedQuality;
    private Action<double, bool, double, double?>? _itemProgress;
    private bool _switchingQuality;
    private bool _pauseAfterSwitch;
    private bool _shutdown;
    private bool _lastReportedPlaying;

    public IReadOnlyList<MediaItem> Queue { get; }
    public PlayerOptions Options { get; }

    public int Index { get; private set; }
    public PlayerEngine? Engine { get; private set; }
    public PreviewThumbnailer? Thumbnailer { get; private set; }

    public PlayerPhase Phase { get; private set; } = PlayerPhase.Idle;
    public string? FailureMessage { get; private set; }
    public IReadOnlyList<QualityOption> Qualities { get; private set; } = [];
    public PlayerSettings Settings { get; private set; }
    public bool Shuffle { get; private set; }
    public RepeatMode Repeat { get; private set; } = RepeatMode.Off;

    /// <summary>True while waiting in front of the choice card.</summary>
    public bool AwaitingPlay { get; private set; }

    /// <summary>A resume opportunity the shelf should show, if any.</summary>
    public double? ResumeOffer { get; private set; }

    public IReadOnlyDictionary<string, string> LoadedSubtitles => _loadedSubtitles;
    public int? SelectedQuality { get; private set; }

    public event Action? Changed;
    public event Action? EngineReplaced;
    public event Action<EngineChange>? EngineChanged;
    public event Action<string, string?>? Osd;
    public event Action<string, string>? Toast;

    public PlayerController(
        IReadOnlyList<MediaItem> queue,
        int startIndex,
        PlayerOptions options,
        VideoSurface surface)
    {
        Queue = queue;
        Options = options;
        // An out-of-range start index falls back to the first item. On an empty queue Start never
        // loads.
        Index = startIndex is >= 0 && startIndex < queue.Count ? startIndex : 0;
        _surface = surface;
        _queue = DispatcherQueue.GetForCurrentThread();
        Settings = LoadSettings();
        BuildOrder();

        // libVLC stops reporting progress while paused, which froze the
        // watch-progress indicator on a paused item. Poll once a second
        // while an engine exists — the call is a few field reads.
        _progressTimer = _queue.CreateTimer();
        _progressTimer.Interval = TimeSpan.FromSeconds(1);
        _progressTimer.IsRepeating = true;
        _progressTimer.Tick += (_, _) => ReportProgress();
    }

    // What the shelves render as the row on screen. nullable — the queue
    // can be empty, and every caller already treats null as "nothing yet".
    public MediaItem? Current =>
        Index >= 0 && Index < Queue.Count ? Queue[Index] : null;

    public bool HasNext => NextIndex(wrap: Repeat == RepeatMode.All) != null;

    /// <summary>
    /// Previous doubles as "take me back" when the current item is past
    /// its opening — the way every player since the remote existed works.
    /// </summary>
    public bool HasPrevious => PreviousIndex() != null || (Engine?.Position ?? 0) > 3;

    public string Title => Current?.Title ?? Engine?.Meta.GetValueOrDefault("Title") ?? "";

    public string QualityTitle => SelectedQuality is { } h ? $"{h}p" : "Auto";

    // ===== Lifecycle ========================================================

    /// <summary>
    /// Called once, when the window has its DPI and its surface. Builds
    /// the first engine.
    /// </summary>
    public void Start()
    {
        if (Engine != null || Phase != PlayerPhase.Idle || Queue.Count == 0) return;
        Load(Index, autoplay: Options.Autoplay);
    }

    /// <summary>
    /// Replaces the current engine with one playing <paramref name="newIndex"/>.
    /// This is how next, previous, retry and select-from-queue all work.
    /// </summary>
    public void Load(int newIndex, bool autoplay = true)
    {
        if (_shutdown || newIndex < 0 || newIndex >= Queue.Count) return;
        TeardownEngine();
        Index = newIndex;
        // The owner is told only when the index really changes, so retry and repeat do not repeat
        // the notice.
        if (newIndex != _notifiedIndex)
        {
            // tell the owner before the resolve awaits, so a seek request
            // that races the load always lands on the right item's engine
            _notifiedIndex = newIndex;
            try { Options.OnCurrentChanged?.Invoke(newIndex); }
            catch (Exception ex) { Log.Warn("player", "OnCurrentChanged: " + ex.Message); }
        }
        // Every resolve and subtitle load carries this number. A result whose number no longer
        // matches is dropped, so a slow resolve can never attach to a newer item.
        var gen = ++_generation;
        var item = Queue[newIndex];

        Phase = PlayerPhase.Resolving;
        FailureMessage = null;
        ResumeOffer = null;
        AwaitingPlay = false;
        _loadedSubtitles.Clear();
        Qualities = [];
        SelectedQuality = null;
        _autoUrl = null;
        _onLockedQuality = null;
        _itemProgress = null;
        _switchingQuality = false;
        Changed?.Invoke();
        EngineReplaced?.Invoke();

        // Cancelling only interrupts the old resolve. The generation check is what actually stops
        // a stale result from being applied.
        _resolveCts?.Cancel();
        var cts = _resolveCts = new CancellationTokenSource();
        Log.Info("player", $"resolving item {newIndex} id={item.Id}");
        _ = ResolveAsync(item, gen, autoplay, cts.Token);
    }

    private async Task ResolveAsync(MediaItem item, int gen, bool autoplay, CancellationToken ct)
    {
        try
        {
            // resolve off the UI thread, apply on it
            var start = await item.Resolve(ct);
            // Checked after the await because another Load or Shutdown may have run while the
            // resolve was in flight.
            if (gen != _generation || _shutdown) return;
            Begin(item, start, autoplay);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // a new source won the race — nothing to report
        }
        catch (Exception ex)
        {
            if (gen != _generation || _shutdown) return;
            Log.Warn("player", "resolve failed: " + ex.Message);
            // An ApiException message is shown as it is; any other failure gets a generic line.
            Fail(ex is ApiException ? ex.Message
                : "This file couldn't be opened. Check your connection and try again.");
        }
    }

    private void Fail(string message)
    {
        Phase = PlayerPhase.Failed;
        FailureMessage = message;
        Changed?.Invoke();
    }

    /// <summary>Touches the native libraries only after the source has resolved.</summary>
    private void Begin(MediaItem item, PlaybackStart start, bool autoplay)
    {
        if (!LibVlcRuntime.IsAvailable)
        {
            Fail(LibVlcRuntime.LoadError
                ?? "The video engine couldn't start.");
            return;
        }

        Qualities = start.Qualities
            .Where(q => q.Height != null)
            .OrderBy(q => q.Height)
            .ToList();
        SelectedQuality = null;

        // the unlabelled one is the fallback — prefer it explicitly
        _autoUrl = start.Qualities.FirstOrDefault(q => q.Height == null)?.Url ?? start.Url;
        _onLockedQuality = start.OnLockedQuality;
        _itemProgress = start.OnProgress;

        _headers = start.Headers;
        var engine = new PlayerEngine(_autoUrl, item.Title, Settings, _surface, _headers);
        SetEngine(engine);
        // Thumbnails are only made for sources that need no request headers.
        Thumbnailer = _headers.Count == 0 ? new PreviewThumbnailer(_autoUrl) : null;
        _lastSaved = 0;
        // A device chosen for casting before this engine existed is applied to it here.
        if (Renderer != null) engine.SetRenderer(Renderer.Pointer, Renderer.Name);

        if (engine.Failed) Fail("This file couldn't be opened.");
        else Phase = PlayerPhase.Ready;

        Log.Info("player", "engine created for " + item.Id
            + " qualities=" + string.Join(",", Qualities.Select(q => $"{q.Height}{(q.Locked ? "L" : "")}")));
        if (autoplay) engine.Play();
        else AwaitingPlay = true;
        Changed?.Invoke();
    }

    private IReadOnlyDictionary<string, string> _headers =
        new Dictionary<string, string>();

    /// <summary>
    /// Replaces the engine and wires up its callbacks. The progress poll
    /// runs only while there is an engine.
    /// </summary>
    private void SetEngine(PlayerEngine? engine)
    {
        Engine = engine;
        if (engine != null) OnEngine(engine);
        else _progressTimer.Stop();
        EngineReplaced?.Invoke();
    }

    private void OnEngine(PlayerEngine engine)
    {
        engine.Changed += change => OnEngineChanged(engine, change);
        // Each callback compares against the current Engine, so events from an engine that has
        // already been replaced or stopped are ignored.
        engine.OnEnded = () => { if (ReferenceEquals(Engine, engine)) ItemEnded(); };
        engine.OnFailed = () =>
        {
            if (!ReferenceEquals(Engine, engine)) return;
            Log.Warn("player", "playback failed");
            Fail("This file couldn't be played.");
        };
        engine.OnStarted = () => { if (ReferenceEquals(Engine, engine)) ItemStarted(); };
        engine.OnSnapshot = path =>
        {
            Log.Info("player", "snapshot saved: " + path);
            Toast?.Invoke("Snapshot saved to Pictures\\SeldaRia", path);
        };
        engine.OnRecordingSaved = path =>
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                Flash("Recording failed", "\uE7BA");
                return;
            }
            var named = RenameRecording(path);
            Toast?.Invoke("Recording saved to Videos\\SeldaRia", named);
        };
        engine.OnFrameStep = (forward, status) =>
        {
            // -11 is libVLC's answer to a seek past either end. Anything
            // else is a transport that cannot step, and saying nothing
            // makes the keystroke look broken.
            if (status != 0 && status != -11)
                Flash(forward ? "Can't step forward here" : "Can't step back here", "\uE7BA");
        };
        _progressTimer.Start();
    }

    private void OnEngineChanged(PlayerEngine engine, EngineChange change)
    {
        if (!ReferenceEquals(Engine, engine)) return;

        // pause/play does not always move the clock (live streams, a
        // momentary buffer), so watch the transport bit itself too
        if (change.HasFlag(EngineChange.Transport) && engine.IsPlaying != _lastReportedPlaying)
            ReportProgress();

        // remember where it got to, but not on every tick — once every
        // few seconds is plenty and keeps the settings file quiet
        if (change.HasFlag(EngineChange.Position) && Options.RememberPosition
            && Math.Abs(engine.Position - _lastSaved) >= 5)
        {
            SavePosition();
        }
        EngineChanged?.Invoke(change);
    }

    private void ReportProgress()
    {
        var engine = Engine;
        // Nothing is reported before playback has begun, which keeps a zero position from reaching
        // the progress hook.
        if (engine is not { HasStarted: true }) return;
        // Remembering the state reported here lets OnEngineChanged report again only when play or
        // pause actually flips.
        _lastReportedPlaying = engine.IsPlaying;
        try { _itemProgress?.Invoke(engine.Position, engine.IsPlaying, engine.Rate, engine.Duration); }
        catch (Exception ex) { Log.Warn("player", "progress hook: " + ex.Message); }
    }

    private void ItemStarted()
    {
        var engine = Engine;
        if (engine is null) return;
        if (engine.Duration is { } secs) Thumbnailer?.Configure(secs);
        Log.Info("player", $"playing: duration={engine.Duration ?? -1} audio={engine.AudioTracks.Count} video={engine.VideoTracks.Count} text={engine.TextTracks.Count}");

        // Position memory must not interfere with the quality swap the
        // user asked for — otherwise a single switch would pop up a
        // resume offer as well.
        if (_switchingQuality)
        {
            _switchingQuality = false;
            if (_pauseAfterSwitch)
            {
                _pauseAfterSwitch = false;
                engine.Pause();
            }
        }
        else if (Options.RememberPosition && Current is { } cur
            && SavedPosition(cur.Id) is { } saved
            && saved > 30 && saved < (engine.Duration ?? double.PositiveInfinity) - 15
            && saved < (engine.Duration ?? double.PositiveInfinity) * 0.95)
        {
            ResumeOffer = saved;
            Log.Info("player", $"resume offered at {saved}");
        }

        AutoloadSubtitle();
        Changed?.Invoke();
    }

    private void ItemEnded()
    {
        if (Current is not { } cur) return;
        // The saved spot is cleared before any reload, so a finished item starts again from zero.
        ClearPosition(cur.Id);
        ReportProgress();
        // Repeat One reloads the same index, so the resume offer and subtitles reset just as on a
        // fresh load.
        if (Repeat == RepeatMode.One) { Load(Index); return; }
        if (Options.AutoplayNext && NextIndex(wrap: Repeat == RepeatMode.All) is { } next)
            Load(next);
        else
            Changed?.Invoke();
    }

    // ===== Queue ============================================================

    public void Next()
    {
        if (NextIndex(wrap: true) is { } next) Load(next);
    }

    public void Previous()
    {
        // A position past three seconds restarts the current item. An ended engine skips this and
        // moves to the previous item instead.
        if (Engine is { } engine && engine.Position > 3 && !engine.Ended)
        {
            engine.Seek(0);
            return;
        }
        if (PreviousIndex() is { } prev) Load(prev);
        else Engine?.Seek(0);
    }

    public void Select(int i) => Load(i);

    public void SetShuffle(bool on)
    {
        if (Shuffle == on) return;
        Shuffle = on;
        BuildOrder();
        Flash(on ? "Shuffle on" : "Shuffle off", "\uE8B1");
        Changed?.Invoke();
    }

    public void CycleRepeat()
    {
        Repeat = Repeat switch
        {
            RepeatMode.Off => RepeatMode.All,
            RepeatMode.All => RepeatMode.One,
            _ => RepeatMode.Off,
        };
        Flash(Repeat.Title(), Repeat == RepeatMode.One ? "\uE8ED" : "\uE8EE");
        Changed?.Invoke();
    }

    private List<int> _order = [];
    private int _notifiedIndex = -1;

    private void BuildOrder()
    {
        _order = Enumerable.Range(0, Queue.Count).ToList();
        if (!Shuffle) return;
        // The shuffle works in place on the list's own storage, which stays valid because the list
        // is not resized here.
        Random.Shared.Shuffle(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_order));
        // keep the current item first so turning shuffle on doesn't skip it
        var at = _order.IndexOf(Index);
        // Swapping the current index to the front keeps NextIndex from jumping past it.
        if (at > 0) (_order[0], _order[at]) = (_order[at], _order[0]);
    }

    private int? NextIndex(bool wrap)
    {
        var at = _order.IndexOf(Index);
        if (at < 0) return null;
        if (at + 1 < _order.Count) return _order[at + 1];
        // A one-item queue never wraps, so Next does nothing and HasNext stays false even with
        // Repeat All.
        return wrap && _order.Count > 1 ? _order[0] : null;
    }

    private int? PreviousIndex()
    {
        var at = _order.IndexOf(Index);
        if (at < 0) return null;
        if (at > 0) return _order[at - 1];
        // Going back from the first slot wraps only under Repeat All, unlike Next, which always
        // wraps.
        return Repeat == RepeatMode.All && _order.Count > 1 ? _order[^1] : null;
    }

    // ===== Transport ========================================================

    /// <summary>Space and the big button. At the end it replays.</summary>
    public void TogglePlay()
    {
        var engine = Engine;
        // With no engine, the button only retries after a failure. While a resolve is still
        // running it does nothing.
        if (engine == null) { if (Phase == PlayerPhase.Failed) Retry(); return; }

        // An ended engine is rebuilt through Load rather than toggled, so a replay starts from a
        // fresh resolve.
        if (engine.Ended) { Load(Index); return; }

        AwaitingPlay = false;
        ResumeOffer = null;
        engine.Toggle();
        Changed?.Invoke();
    }

    public void Play()
    {
        if (Engine is { IsPlaying: false }) TogglePlay();
    }

    public void Pause()
    {
        if (Engine is { IsPlaying: true } engine)
        {
            engine.Pause();
        }
    }

    public void Retry() => Load(Index);

    /// <summary>
    /// Seeks and drops any pending resume offer — a latched prompt over
    /// a playing video is worse than no prompt.
    /// </summary>
    public void Seek(double seconds)
    {
        Engine?.Seek(seconds);
        if (ResumeOffer != null) { ResumeOffer = null; Changed?.Invoke(); }
    }

    public void Skip(double seconds)
    {
        if (Engine is not { } engine) return;
        engine.Skip(seconds);
        Flash((seconds > 0 ? "+" : "−") + Span(Math.Abs(seconds)),
            seconds > 0 ? "\uEB9D" : "\uEB9E");
    }

    public void AcceptResume()
    {
        if (ResumeOffer is not { } pos) return;
        Seek(pos);
        ResumeOffer = null;
        Flash("Resumed from " + Format.Duration(pos), "\uE81C");
        Changed?.Invoke();
    }

    public void DismissResume()
    {
        ResumeOffer = null;
        Changed?.Invoke();
    }

    public void StepFrame(bool forward)
    {
        if (Engine is not { } engine) return;
        if (forward) engine.NextFrame(); else engine.PreviousFrame();
        Flash(forward ? "Next frame" : "Previous frame",
            forward ? "\uE893" : "\uE892");
    }

    /// <summary>Accepts bare seconds, m:ss and h:mm:ss. False when it can't be read.</summary>
    public bool Jump(string text)
    {
        if (ParseTime(text) is not { } seconds) return false;
        Seek(seconds);
        Flash("Jumped to " + Format.Duration(seconds), "\uE823");
        return true;
    }

    public void ToggleAbLoop()
    {
        if (Engine is { } engine) Flash(engine.CycleAbLoop(), "\uE8EE");
    }

    // ===== Settings =========================================================

    /// <summary>Applies a settings change to the engine and remembers it.</summary>
    public void Update(Func<PlayerSettings, PlayerSettings> change)
    {
        var old = Settings;
        var new_ = change(old);
        // Record equality means an unchanged setting skips the engine, the settings store and the
        // Changed event.
        if (new_ == old) return;
        Settings = new_;
        Engine?.Apply(new_, old);
        SaveSettings(new_);
        Changed?.Invoke();
    }

    public void SetVolume(double v, bool osd = true)
    {
        // one percent resolution everywhere
        var snapped = Math.Clamp(Math.Round(v * 100) / 100, 0, 1);
        Update(s => s with { Volume = snapped, Muted = false });
        if (osd) Flash($"Volume {(int)Math.Round(snapped * 100)}%", VolumeGlyph(snapped, false));
    }

    public void ToggleMute()
    {
        Update(s => s with { Muted = !s.Muted });
        Flash(Settings.Muted ? "Muted" : $"Volume {(int)Math.Round(Settings.Volume * 100)}%",
            VolumeGlyph(Settings.Volume, Settings.Muted));
    }

    public void SetSpeed(double r)
    {
        // Speed is clamped to 0.25–4, matching the ends of SpeedPresets.
        var rate = Math.Clamp(Math.Round(r * 100) / 100, 0.25, 4);
        Update(s => s with { Rate = rate });
        Flash("Speed " + RateText(rate), "\uEC4A");
    }

    public static readonly double[] SpeedPresets =
        { 0.25, 0.5, 0.75, 1, 1.25, 1.5, 1.75, 2, 2.5, 3, 4 };

    public void SpeedStep(int dir)
    {
        var current = Settings.Rate;
        // The 0.001 margin keeps a rate that sits on a preset from picking that same preset. Past
        // either end, next is null and the rate stays where it is.
        var next = dir > 0
            ? SpeedPresets.Where(p => p > current + 0.001).Cast<double?>().FirstOrDefault()
            : SpeedPresets.Where(p => p < current - 0.001).Cast<double?>().LastOrDefault();
        SetSpeed(next ?? current);
    }

    public void SetAudioDelay(double seconds)
    {
        if (Engine is not { } engine) return;
        engine.SetAudioDelay(Math.Round(seconds * 1000) / 1000);
        Flash("Audio delay " + Ms(engine.AudioDelay), "\uE767");
    }

    public void SetSubtitleDelay(double seconds)
    {
        if (Engine is not { } engine) return;
        engine.SetSubtitleDelay(Math.Round(seconds * 1000) / 1000);
        Flash("Subtitle delay " + Ms(engine.SubtitleDelay), "\uED1E");
    }

    public void SetSubtitleScale(double s)
    {
        var scale = Math.Clamp(Math.Round(s * 100) / 100, 0.1, 5);
        Update(x => x with { SubtitleScale = scale });
        Flash($"Subtitle size {(int)Math.Round(scale * 100)}%", "\uED1E");
    }

    public void SelectTrack(MediaTrack? track, TrackKind kind)
    {
        if (Engine is not { } engine) return;
        if (track != null) engine.SelectTrack(track);
        else engine.DisableTracks(kind);
        Flash($"{(kind == TrackKind.Audio ? "Audio" : kind == TrackKind.Video ? "Video" : "Subtitles")}: "
            + (track?.Label ?? "Off"),
            kind == TrackKind.Text ? "\uED1E" : kind == TrackKind.Audio ? "\uE767" : "\uE714");
    }

    /// <summary>Advances to the next track of a kind, wrapping through off.</summary>
    public void CycleTrack(TrackKind kind)
    {
        if (Engine is not { } engine) return;
        var tracks = kind == TrackKind.Audio ? engine.AudioTracks : engine.TextTracks;
        if (tracks.Count == 0) { Flash(kind == TrackKind.Audio ? "No audio tracks" : "No subtitles", "\uE946"); return; }

        var list = kind == TrackKind.Text ? new List<MediaTrack?> { null }.Concat(tracks).ToList() : tracks.Cast<MediaTrack?>().ToList();
        var anySelected = tracks.Any(t => t.Selected);
        // With no track selected, the "off" entry at the head of the subtitle list counts as
        // current. Audio has no such entry, so when nothing is selected the index falls back to 0
        // and the cycle moves on to the second track.
        var current = list.FindIndex(t => t is { Selected: true } || (t == null && !anySelected));
        current = current < 0 ? 0 : current;
        // The modulo wraps the last track back to the start. For subtitles that start is null,
        // which turns them off.
        SelectTrack(list[(current + 1) % list.Count]!, kind);
    }

    /// <summary>
    /// Attaches a subtitle file of the user's own. Goes through the same
    /// protocol as media, so URIs and absolute paths are both accepted.
    /// </summary>
    public void AddSubtitleFile(string path)
    {
        if (Engine is not { } engine) return;
        var name = System.IO.Path.GetFileName(path);
        // A relative path makes this Uri constructor throw, and nothing here catches it.
        var ok = engine.AddSlave(new Uri(path).AbsoluteUri, select: false);
        Log.Info("player", $"add subtitle file {name} ok={ok}");
        Flash(ok ? "Subtitle: " + name : "Couldn't load " + name, "\uED1E");
    }

    // ===== Subtitle sources =================================================

    public void LoadSubtitle(SubtitleSource source)
    {
        if (Engine is null) return;
        var gen = _generation;
        Flash("Loading " + source.Name + "…", "\uED1E");
        _ = LoadSubtitleAsync(source, gen);
    }

    private async Task LoadSubtitleAsync(SubtitleSource source, int gen)
    {
        try
        {
            var path = await source.Resolve(CancellationToken.None);

            // libVLC only takes a subtitle from a URI or an absolute path,
            // so a remote file is fetched first and handed over as a
            // local file.
            var uri = Uri.TryCreate(path, UriKind.Absolute, out var u) && !u.IsFile
                ? await FetchSubtitle(u, source.Name)
                : u?.AbsoluteUri ?? new Uri(path).AbsoluteUri;

            // The generation is checked after the fetch, so a subtitle for an item that has since
            // been replaced is never attached.
            if (gen != _generation || Engine is not { } engine) return;
            var ok = engine.AddSlave(uri, select: false);
            if (ok) _loadedSubtitles[source.Id] = source.Name;
            Log.Info("player", $"subtitle source {source.Name} loaded={ok}");
            Flash(ok ? "Subtitle: " + source.Name : "Couldn't load " + source.Name, "\uED1E");
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warn("player", "subtitle source failed: " + ex.Message);
            if (gen == _generation) Flash("Couldn't load " + source.Name, "\uE7BA");
        }
    }

    /// <summary>
    /// Picks the best subtitle source for the current item: one with the
    /// same base name first, otherwise the first whose name starts with
    /// that base name and a dot.
    /// </summary>
    private void AutoloadSubtitle()
    {
        if (Current is not { Subtitles.Count: > 0 } item) return;
        var stem = BaseName(item.Title).ToLowerInvariant();
        // The first pass matches whole base names, ignoring case. The fallback catches names like
        // "movie.en.srt" for "movie".
        var pick = item.Subtitles.FirstOrDefault(s => BaseName(s.Name).Equals(stem, StringComparison.InvariantCultureIgnoreCase))
            ?? item.Subtitles.FirstOrDefault(s => s.Name.ToLowerInvariant().StartsWith(stem + "."));
        if (pick != null) LoadSubtitle(pick);
    }

    public static string BaseName(string name) =>
        System.IO.Path.GetFileNameWithoutExtension(name);

    private async Task<string> FetchSubtitle(Uri uri, string name)
    {
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var bytes = await http.GetByteArrayAsync(uri);

        // one folder per file keeps two subtitles with the same file
        // name apart
        var dir = System.IO.Path.Combine(AppPaths.Cache, "subtitles", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(dir);
        var dest = System.IO.Path.Combine(dir, AppPaths.SafeName(name));
        await System.IO.File.WriteAllBytesAsync(dest, bytes);
        return new Uri(dest).AbsoluteUri;
    }

    /// <summary>
    /// Switches to another resolution without losing the spot. A fresh
    /// engine is started at the current position, and it comes back
    /// paused if the old one was paused.
    /// </summary>
    public void SelectQuality(int? height)
    {
        if (Engine is not { } engine || Current is not { } item) return;

        string url;
        if (height is int h)
        {
            var quality = Qualities.FirstOrDefault(q => q.Height == h);
            if (quality is null) return;
            if (quality.Locked || quality.Url is null)
            {
                Log.Info("player", $"quality {h}p is locked");
                var show = _onLockedQuality;
                // Queued at low priority so the locked-quality handler runs after this call has
                // returned. The handler is captured now, so a later load that clears it does not
                // change which one runs.
                _queue.TryEnqueue(DispatcherQueuePriority.Low, () => show?.Invoke(quality));
                return;
            }
            url = quality.Url;
        }
        else
        {
            if (_autoUrl is null) return;
            url = _autoUrl;
        }

        // This check runs after the URL lookup, so picking a locked height still shows the locked
        // prompt even when that height is already selected.
        if (height == SelectedQuality) return;

        var position = engine.HasStarted ? engine.Position : 0;
        // a paused video has to come back paused, not start playing on the
        // quality switch
        var wasPlaying = engine.IsPlaying || (!engine.HasStarted && !AwaitingPlay);
        SavePosition();
        Thumbnailer?.Cancel();
        engine.Stop();

        var next = new PlayerEngine(url, item.Title, Settings, _surface, _headers,
            position > 1 ? position : null);
        SelectedQuality = height;
        // Consumed by ItemStarted, which then skips the resume offer and restores the paused state
        // for this swap.
        _switchingQuality = true;
        _pauseAfterSwitch = !wasPlaying;
        AwaitingPlay = false;
        _loadedSubtitles.Clear();
        SetEngine(next);
        Thumbnailer = _headers.Count == 0 ? new PreviewThumbnailer(url) : null;
        if (Renderer != null) next.SetRenderer(Renderer.Pointer, Renderer.Name);

        if (next.Failed) Fail("This quality couldn't be played.");
        else Phase = PlayerPhase.Ready;
        Log.Info("player", $"quality -> {(height is int hh ? $"{hh}p" : "auto")} at {position}");
        next.Play();
        Flash(height is int qq ? $"Quality {qq}p" : "Quality Auto", "\uE93E");
        Changed?.Invoke();
    }

    // ===== Snapshot and recording ===========================================

    /// <summary>Timestamp used in snapshot and recording names.</summary>
    private static string Stamp =>
        DateTime.Now.ToString("yyyy-MM-dd 'at' HH.mm.ss",
            System.Globalization.CultureInfo.InvariantCulture);

    public void Snapshot()
    {
        if (!Options.AllowsRecording) return;
        if (Engine is not { } engine || !engine.HasVideo)
        {
            Flash("Nothing to snapshot", "\uE722");
            return;
        }
        try
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "SeldaRia");
            System.IO.Directory.CreateDirectory(folder);
            var name = SafeFileName(string.IsNullOrEmpty(Title) ? "SeldaRia" : BaseName(Title));
            var path = System.IO.Path.Combine(folder, name + " " + Stamp + ".png");

            // libVLC writes the file itself, so the app never holds a
            // frame and nothing is read back from the player window
            var ok = engine.Snapshot(path);
            Log.Info("player", $"snapshot requested -> {path} ok={ok}");
            if (!ok) Flash("Couldn't take a snapshot", "\uE722");
        }
        catch (Exception ex)
        {
            Log.Warn("player", "snapshot: " + ex.Message);
            Flash("Couldn't take a snapshot", "\uE722");
        }
    }

    /// <summary>
    /// Starts or stops recording the stream to Videos\SeldaRia.
    /// </summary>
    public void ToggleRecording()
    {
        if (!Options.AllowsRecording) return;
        if (Engine is not { } engine) return;
        var record = !engine.Recording;
        try
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "SeldaRia");
            System.IO.Directory.CreateDirectory(folder);
            engine.SetRecording(record, folder);
            Flash(record ? "Recording…" : "Recording stopped", "\uE7C8");
        }
        catch (Exception ex)
        {
            Log.Warn("player", "record: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces libVLC's name with the item's own plus the time, then
    /// points the toast at the new file. A failed rename keeps the
    /// original name rather than losing the take.
    /// </summary>
    private string RenameRecording(string path)
    {
        try
        {
            var ext = System.IO.Path.GetExtension(path);
            var name = SafeFileName(string.IsNullOrEmpty(Title) ? "SeldaRia" : BaseName(Title));
            var dir = System.IO.Path.GetDirectoryName(path)!;
            var dest = System.IO.Path.Combine(dir,
                name + " Recording " + Stamp + (string.IsNullOrEmpty(ext) ? ".ts" : ext));
            // The move throws if the target already exists. The catch below then keeps the
            // original path.
            System.IO.File.Move(path, dest);
            return dest;
        }
        catch { return path; }
    }

    // ===== Renderer =========================================================

    /// <summary>The device playback is cast to; null while playing on this PC.</summary>
    public RendererItem? Renderer { get; private set; }

    public void Cast(RendererItem? item)
    {
        Renderer = item;
        Engine?.SetRenderer(item?.Pointer ?? nint.Zero, item?.Name);
        Log.Info("player", "renderer -> " + (item?.Name ?? "this PC"));
        Flash(item != null ? "Casting to " + item.Name : "Playing on this PC", "\uEC15");
        Changed?.Invoke();
    }

    /// <summary>
    /// Saves the position, reports progress one last time and tears the
    /// engine down for good. Later calls do nothing.
    /// </summary>
    public void Shutdown()
    {
        if (_shutdown) return;
        // Position and progress are saved before _shutdown is set and the engine is torn down,
        // while the engine is still there to read.
        SavePosition();
        ReportProgress();
        _shutdown = true;
        // Bumping the generation makes any resolve or subtitle load still in flight drop its
        // result.
        _generation++;
        _resolveCts?.Cancel();
        _progressTimer.Stop();
        TeardownEngine();
        Phase = PlayerPhase.Idle;
    }

    private void TeardownEngine()
    {
        // Saved before Engine is cleared, because SavePosition reads the current engine.
        SavePosition();
        Thumbnailer?.Cancel();
        Thumbnailer = null;
        var old = Engine;
        if (old is null) return;
        ReportProgress();
        old.Stop();
        SetEngine(null);
    }

    // ===== Position memory ==================================================

    private void SavePosition()
    {
        if (!Options.RememberPosition || Current is not { } item
            || Engine is not { HasStarted: true } engine) return;
        // Recorded even when nothing is stored, so the five-second throttle in OnEngineChanged
        // measures from the last attempt.
        _lastSaved = engine.Position;

        // near the end counts as finished, so the next open starts at 0
        if (engine.Ended || (engine.Duration is { } d && engine.Position > d - 15))
        {
            ClearPosition(item.Id);
            return;
        }
        // The first five seconds are not stored, but any entry left from earlier stays as it is.
        if (engine.Position <= 5) return;
        AppSettings.Shared.Set(ResumeKey(item.Id), Math.Round(engine.Position, 1));
    }

    private static string ResumeKey(string id) => "player.resume." + id;

    private static double? SavedPosition(string id)
    {
        var v = AppSettings.Shared.GetDouble(ResumeKey(id), 0);
        return v > 0 ? v : null;
    }

    private static void ClearPosition(string id)
    {
        if (AppSettings.Shared.GetDouble(ResumeKey(id), 0) > 0)
            AppSettings.Shared.Remove(ResumeKey(id));
    }

    // ===== Persistence ======================================================

    // Volume and subtitle size are the two things worth keeping across
    // sessions. Speed, loop, delays, recording and shuffle all reset —
    // restoring any of them on a fresh start tends to read as a bug
    // unless the user asked for it, so these two are the deliberate set.
    private static PlayerSettings LoadSettings()
    {
        var s = AppSettings.Shared;
        var v = new PlayerSettings();
        // A stored volume below zero or a subtitle scale of zero or less is ignored and the
        // default is kept. Stored values are clamped to the same ranges the setters use.
        if (s.GetDouble("player.volume", -1) is >= 0 and var vol)
            v = v with { Volume = Math.Clamp(vol, 0, 1) };
        if (s.GetDouble("player.subtitleScale", 0) is > 0 and var scale)
            v = v with { SubtitleScale = Math.Clamp(scale, 0.1, 5) };
        return v;
    }

    private static void SaveSettings(PlayerSettings s)
    {
        var store = AppSettings.Shared;
        // Writes only when the value moved by more than 0.001, so repeated updates leave the store
        // alone.
        if (Math.Abs(store.GetDouble("player.volume", -1) - s.Volume) > 0.001)
            store.Set("player.volume", s.Volume);
        if (Math.Abs(store.GetDouble("player.subtitleScale", -1) - s.SubtitleScale) > 0.001)
            store.Set("player.subtitleScale", s.SubtitleScale);
    }

    // ===== Feedback and formatting ==========================================

    public void Flash(string text, string? glyph = null) => Osd?.Invoke(text, glyph);

    public static string VolumeGlyph(double v, bool muted) =>
        muted || v == 0 ? "\uE74F"
        : v < 0.34 ? "\uE993"
        : v < 0.67 ? "\uE994"
        : "\uE995";

    public static string RateText(double r) =>
        r.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "×";

    public static string Ms(double seconds)
    {
        var ms = (int)Math.Round(seconds * 1000);
        // Uses a typographic minus sign, and zero carries no sign, so 0.0004 s shows as "0 ms".
        return ms == 0 ? "0 ms" : $"{(ms > 0 ? "+" : "−")}{Math.Abs(ms)} ms";
    }

    private static string Span(double s) =>
        s < 60 ? $"{(int)s} s" : $"{(int)(s / 60)} min";
    public static string SafeFileName(string s)
    {
        var clean = new string(s.Select(c => "/:\\?%*|\"<>".Contains(c) || c < ' ' ? '-' : c).ToArray());
        // Cut to 80 characters before trimming, and trailing dots are removed.
        return (clean.Length > 80 ? clean[..80] : clean).Trim().TrimEnd('.');
    }

    /// <summary>
    /// Reads a time in seconds, m:ss, h:mm:ss or 5m30s form. Anything it
    /// cannot read gives null.
    /// </summary>
    public static double? ParseTime(string text)
    {
        if (text.Trim().ToLowerInvariant() is not { Length: > 0 } t) return null;

        // a unit spelling adds up each number by its unit
        if (t.Contains('h') || t.Contains('m') || t.Contains('s'))
        {
            // A number is added in only when a unit letter follows it. Trailing digits with no
            // unit count as seconds, so "5m30" gives 5*60 + 30 = 330. A letter other than h, m or
            // s returns null, and so does a unit with no number in front of it.
            double total = 0, current = 0;
            var digits = "";
            foreach (var c in t)
            {
                if (char.IsDigit(c) || c == '.') digits += c;
                else if (c != ' ')
                {
                    if (!double.TryParse(digits, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out current)) return null;
                    var unit = c switch
                    {
                        'h' => 3600.0,
                        'm' => 60.0,
                        's' => 1.0,
                        _ => 0.0,
                    };
                    if (unit == 0) return null;
                    total += current * unit;
                    digits = "";
                }
            }
            if (digits.Length > 0)
            {
                if (!double.TryParse(digits, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var trailing)) return null;
                total += trailing;
            }
            return total;
        }

        var parts = t.Split(':');
        if (parts.Length is 0 or > 3) return null;

        double total2 = 0;
        foreach (var p in parts)
        {
            if (!double.TryParse(p, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 0)
                return null;
            // Each colon group shifts the running total up one unit of sixty, so "1:02:03" gives
            // (1*60 + 2)*60 + 3 = 3723 seconds. A bare number with no colon is taken as plain
            // seconds, and a negative part returns null.
            total2 = total2 * 60 + v;
        }
        return total2;
    }
}
