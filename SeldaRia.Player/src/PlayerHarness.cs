/*
 * Opens a debug window that plays media queues in a MediaPlayerView, driven by command-line
 * switches or by a toolbar. Open parses the arguments once. Its local Start function shuts down
 * any running view, then builds a new one from a queue and from options read out of
 * debugPlayerOptions. A queue comes from UrlQueue, ShareQueue or picked files. When
 * debugPlayerActions is set, RunActions is started without being awaited: it replays a comma list
 * of steps against the view's controller and logs engine state after each step through LogState.
 * The `current` variable is shared by Start, the toolbar handlers and the window's Closed handler.
 */
using System.Globalization;
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using SeldaRia.Player.Engine;
using SeldaRia.Player.Native;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.Player;

/// <summary>
/// Debug seam for manual and flow runs. Start with -debugMediaURL (comma-separated URLs or file paths)
/// or -debugShareToken, optionally -debugStartIndex, -debugQueueCount, -debugSubtitles, -debugPlayerQualities.
/// Flags: -debugPlayerOptions noautoplay,norecord,noresume,noautonext
/// -debugPlayerActions "wait=6,seek=20,subdelay=250,speed=1.5,..." (run on the UI thread).
/// </summary>
public static class PlayerHarness
{
    public static void Open()
    {
        // ParseArgs skips the executable name and matches keys case-insensitively, so
        // -DebugMediaURL and -debugMediaURL are the same switch.
        var args = ParseArgs(Environment.GetCommandLineArgs());
        var window = new AppWindowBase("Player harness", 1100, 720);
        var host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        // Holds the one live view; Start replaces it and the Closed handler shuts it down.
        MediaPlayerView? current = null;
        var url = Ui.TextBox("URL or file path", args.GetValueOrDefault("debugMediaURL") ?? "");
        url.MinWidth = 380;

        // The old view is shut down before the new one is created and placed in the host, so the
        // host only ever shows the latest view.
        void Start(IReadOnlyList<MediaItem> queue, int start = 0)
        {
            current?.Shutdown();
            current = new MediaPlayerView(queue, start, Options(args));
            current.AttachHost(window);
            host.Content = current;
            var actions = args.GetValueOrDefault("debugPlayerActions");
            // Each Start begins its own action run tied to the view passed in, so an earlier run
            // keeps stepping through its list against the earlier controller.
            if (actions is { Length: > 0 }) _ = RunActions(current, actions);
        }

        var play = Ui.AccentButton("Play", "\uE768", true, (_, _) =>
        {
            // The box text is read on each click, while debugSubtitles and debugPlayerQualities
            // still come from the launch arguments.
            var queue = UrlQueue(url.Text, args);
            if (queue.Count > 0) Start(queue);
        });
        var pick = Ui.GhostButton("Open files…", "\uE8B7", true, async (_, _) =>
        {
            var paths = await Pickers.OpenFilesAsync(window);
            // Picked files are numbered in the order returned, and that order gives each item a
            // distinct id.
            if (paths.Count > 0) Start([.. paths.Select((p, i) => LocalItem(p, i))]);
        });
        var share = Ui.GhostButton("Test share queue", "\uE8FD", true, (_, _) => Start(ShareQueue(args)));
        string engineText;
        // The caption shows the load error when libVLC is unavailable, or a fixed message when no
        // error text exists.
        if (!LibVlcRuntime.IsAvailable)
        {
            engineText = LibVlcRuntime.LoadError ?? "libVLC not loaded";
        }
        else
        {
            engineText = "libVLC " + LibVlcRuntime.Version;
        }

        var engine = Ui.Caption(engineText);
        engine.VerticalAlignment = VerticalAlignment.Center;
        var bar = Ui.Row([url], Ui.HStack(8, play, pick, share), [engine], 8);
        bar.Padding = new Thickness(12, 8, 12, 8);
        bar.Background = Theme.Surface;
        var grid = new Grid();
        // The toolbar row sizes to its content, and the star row gives the player host all
        // remaining height.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(bar);
        Grid.SetRow(host, 1);
        grid.Children.Add(host);
        window.Body = grid;
        // Only the view held at close time is shut down here; earlier views were already shut down
        // by Start.
        window.Closed += (_, _) => current?.Shutdown();
        window.Activate();
        // The start index only applies to command-line launches; a missing or non-numeric value
        // gives 0.
        var startIndex = args.TryGetValue("debugStartIndex", out var si) && int.TryParse(si, out var sv) ? sv : 0;
        // debugMediaURL takes precedence when both it and debugShareToken are given.
        if (args.ContainsKey("debugMediaURL"))
        {
            Start(UrlQueue(args["debugMediaURL"], args), startIndex);
        }
        else if (args.ContainsKey("debugShareToken"))
        {
            Start(ShareQueue(args), startIndex);
        }
        else
        {
            host.Content = Ui.EmptyState("\uE714", "Player harness", "Open local files, paste a URL, or play the local API's test share.");
        }
    }

    /// <summary>
    /// Example: ["app", "-debugStartIndex", "2", "-debugSubtitles", "--x"] yields debugStartIndex=2
    /// and debugSubtitles=YES, and "--x" is ignored. A repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] argv)
    {
        var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < argv.Length; i++)
        {
            // Double-dash arguments and bare words that do not follow a key are skipped.
            if (!argv[i].StartsWith('-') || argv[i].StartsWith("--")) continue;
            var key = argv[i][1..];
            // A following word is taken as the value only if it does not start with '-', so
            // "-debugStartIndex -1" stores YES and then a key "1".
            args[key] = i + 1 < argv.Length && !argv[i + 1].StartsWith('-') ? argv[++i] : "YES";
        }

        return args;
    }

    private static PlayerOptions Options(Dictionary<string, string> args)
    {
        // Each feature is on unless its "no…" word appears; unknown words are ignored.
        var set = (args.GetValueOrDefault("debugPlayerOptions") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        return new PlayerOptions
        {
            Autoplay = !set.Contains("noautoplay"),
            AllowsRecording = !set.Contains("norecord"),
            RememberPosition = !set.Contains("noresume"),
            AutoplayNext = !set.Contains("noautonext"),
            OnCurrentChanged = i => Log.Info("harness", $"current item -> {i}")
        };
    }

    /// <summary>
    /// The id joins index and path. new Uri needs an absolute path here, and the file URI's
    /// AbsoluteUri is what playback receives.
    /// </summary>
    private static MediaItem LocalItem(string path, int i) => new(
        $"local-{i}-{path}", System.IO.Path.GetFileName(path), null, null,
        _ => Task.FromResult(new PlaybackStart(new Uri(path).AbsoluteUri)));

    private static List<MediaItem> UrlQueue(string raw, Dictionary<string, string> args)
    {
        var subtitles = args.ContainsKey("debugSubtitles") ? TestSubtitles() : [];
        var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var items = new List<MediaItem>();
        for (var i = 0; i < parts.Length; i++)
        {
            // Existing file paths become absolute file URIs; anything else is passed through, and
            // entries that are not absolute URIs are dropped on the next line.
            var url = File.Exists(parts[i]) ? new Uri(Path.GetFullPath(parts[i])).AbsoluteUri : parts[i];
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            var title = Uri.UnescapeDataString(uri.Segments.LastOrDefault() ?? "media");
            // Example: "1080L,720,abc" gives a locked 1080p with no URL and an unlocked 720p
            // pointing at the same URL, and "abc" is dropped.
            var qualities = (args.GetValueOrDefault("debugPlayerQualities") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part =>
                {
                    var locked = part.EndsWith('L');
                    if (!int.TryParse(locked ? part[..^1] : part, out var height)) return null;
                    return new QualityOption(height, $"{height}p", locked ? null : url, locked);
                })
                .OfType<QualityOption>().ToList();
            // A for-loop variable is one variable shared by every iteration, so the progress
            // lambda needs this copy to log its own item index.
            var captureIndex = i;
            items.Add(new MediaItem($"debug-{i}-{title}", title, null, null, _ => Task.FromResult(new PlaybackStart(url)
            {
                Qualities = qualities,
                OnLockedQuality = q => Log.Info("harness", "locked quality " + q.Label + " -> Premium screen"),
                OnProgress = (p, playing, rate, d) => Log.Info("harness", $"progress item={captureIndex} pos={p:0.0} playing={playing} rate={rate} dur={d ?? -1}")
            }))
            {
                // Every item shares the same subtitle list, built once per queue.
                Subtitles = subtitles
            });
        }

        return items;
    }

    private static List<MediaItem> ShareQueue(Dictionary<string, string> args)
    {
        // The count is at least 1 and defaults to 2, so "-debugQueueCount 0" gives 1 and "abc"
        // gives 2.
        var token = args.GetValueOrDefault("debugShareToken") ?? "TEST_SHARE_TOKEN";
        var count = int.TryParse(args.GetValueOrDefault("debugQueueCount"), out var c) ? Math.Max(1, c) : 2;
        var subs = args.ContainsKey("debugSubtitles") ? TestSubtitles() : [];
        // The client is read when the queue is built. A null client only fails when an item is
        // resolved, and that failure surfaces through the player.
        var api = UiServices.Api;
        // Item 0 is titled "Sunset Drive Clip.mp4" and item 1 "Sunset Drive Clip (2).mp4". Each
        // item calls PlayAsync with the same token when it is resolved.
        return Enumerable.Range(0, count).Select(i => new MediaItem(
            $"share-{token}-{i}", "Sunset Drive Clip" + (i == 0 ? "" : $" ({i + 1})") + ".mp4", "video/mp4", null,
            async ct =>
            {
                if (api == null) throw new InvalidOperationException("No API client (sign in first)");
                var r = await api.PlayAsync(token);
                Log.Info("harness", $"resolved item {i}: session={r.SessionId ?? "-"} hls={r.Hls != null}");
                // A view counter exists only when the response carries a session id; it qualifies
                // after 30 seconds unless QualifyAfter says otherwise.
                var counter = r.SessionId != null
                    ? new ViewCounter(api, token, r.SessionId, r.QualifyAfter ?? 30)
                    : null;
                // A variant counts as locked when it is flagged as locked or has no URL.
                var qualities = r.Hls?.Variants.Select(v => new QualityOption(v.Height, $"{v.Height}p", v.Url, v.Locked || v.Url == null)).ToList() ?? [];
                // A non-empty HLS master URL is preferred over the plain URL.
                var url = r.Hls?.MasterUrl is { Length: > 0 } hls ? hls : r.Url;
                return new PlaybackStart(url)
                {
                    Qualities = qualities,
                    OnLockedQuality = q => Log.Info("harness", "locked " + q.Label + " -> Premium"),
                    OnProgress = (p, playing, rate, d) =>
                    {
                        counter?.Update(p, playing, rate, d);
                        // The counter is updated on every callback, but logging happens only while
                        // playing at whole-second positions divisible by 5. For example, 10.3
                        // truncates to 10 and logs, while 11.2 does not.
                        if (playing && (int)p % 5 == 0) Log.Info("harness", $"progress item={i} pos={p:0.0} watched={counter?.Watched ?? 0:0.0}/{counter?.Required ?? 0:0}");
                    }
                };
            })
        { Subtitles = subs }).ToList();
    }

    private static List<SubtitleSource> TestSubtitles()
    {
        // The folder is created if needed, and both files are rewritten on every call.
        var dir = Path.Combine(Path.GetTempPath(), "seldaria-harness-subs");
        Directory.CreateDirectory(dir);
        var srt = Path.Combine(dir, "Sunset Drive Clip.srt");
        File.WriteAllText(srt, "1\n00:00:00,500 --> 00:00:04,000\nSeldaRia subtitle test — line one\n\n2\n00:00:04,500 --> 00:00:09,000\nSecond subtitle line\n\n3\n00:00:09,500 --> 00:01:00,000\nThird subtitle line stays up\n");
        var vtt = Path.Combine(dir, "Other.en.vtt");
        File.WriteAllText(vtt, "WEBVTT\n\n00:00.000 --> 00:59.000\nVTT test line\n");
        // Each source resolves to the file URI of its temp file.
        return
        [
            new SubtitleSource("srt", "Sunset Drive Clip.srt", _ => Task.FromResult(new Uri(srt).AbsoluteUri)),
            new SubtitleSource("vtt", "Other.en.vtt", _ => Task.FromResult(new Uri(vtt).AbsoluteUri))
        ];
    }

    private static async Task RunActions(MediaPlayerView view, string raw)
    {
        var controller = view.Controller;
        // The first step waits one second after the view is created.
        await Task.Delay(1000);
        foreach (var step in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first '=' splits, so "aspect=16:9" keeps its whole argument.
            var pieces = step.Split('=', 2);
            var arg = pieces.Length > 1 ? pieces[1] : "";
            // Example: "speed=1.5" gives 1.5, while "speed" or "speed=x" falls back to 1. Parsing
            // is culture-invariant, so '.' is always the decimal point.
            double A(double fallback = 0) => double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;
            var name = pieces[0];
            // A wait step skips the after-step pause and the state log, and defaults to one
            // second.
            if (name == "wait") { await Task.Delay(TimeSpan.FromSeconds(A(1))); continue; }
            // A throwing action is logged, and the list continues with the next step.
            try
            {
                switch (name)
                {
                    case "play": controller.TogglePlay(); break;
                    case "seek": controller.Seek(A());  break;
                    case "skip": controller.Skip(A(10)); break;
                    case "speed": controller.SetSpeed(A(1)); break;
                    case "volume": controller.SetVolume(A(1)); break;
                    case "mute": controller.ToggleMute(); break;
                    // The argument is in milliseconds, so subdelay=250 becomes 0.25 seconds.
                    case "subdelay": controller.SetSubtitleDelay(A() / 1000.0); break;
                    case "audiodelay": controller.SetAudioDelay(A() / 1000.0); break;
                    case "subscale": controller.SetSubtitleScale(A(1)); break;
                    case "snapshot": controller.Snapshot(); break;
                    case "record": controller.ToggleRecording(); break;
                    case "ab": controller.ToggleAbLoop(); break;
                    case "eq": controller.Update(s => s with { Equalizer = EqualizerSettings.FromPreset((int)A()) }); break;
                    case "eqoff": controller.Update(s => s with { Equalizer = s.Equalizer with { Enabled = false } }); break;
                    case "aspect": controller.Update(s => s with { AspectRatio = arg is "" or "default" ? null : arg }); break;
                    case "crop": controller.Update(s => s with { Crop = arg is "" or "none" ? null : arg }); break;
                    // A value that does not parse falls back to Fit; deint falls back to Off the
                    // same way.
                    case "zoom": controller.Update(s => s with { Zoom = Enum.TryParse<VideoZoom>(arg, true, out var z) ? z : VideoZoom.Fit }); break;
                    case "deint": controller.Update(s => s with { Deinterlace = Enum.TryParse<Deinterlace>(arg, true, out var d) ? d : Deinterlace.Off }); break;
                    case "brightness": controller.Update(s => s with { Adjust = s.Adjust with { Brightness = A(1) } }); break;
                    case "rotate": controller.Update(s => s with { Rotation = (int)A() }); break;
                    case "flip": controller.Update(s => s with { Flip = !s.Flip }); break;
                    case "audiotrack": controller.CycleTrack(TrackKind.Audio); break;
                    case "subtrack": controller.CycleTrack(TrackKind.Text); break;
                    case "addsub": controller.AddSubtitleFile(arg); break;
                    case "subsource":
                    {
                        // An out-of-range index makes ElementAtOrDefault return null, so nothing
                        // loads.
                        if (controller.Current?.Subtitles.ElementAtOrDefault((int)A()) is { } subtitle) controller.LoadSubtitle(subtitle);
                        break;
                    }
                    // "auto" passes null; any other argument is truncated to an int, and a missing
                    // one gives 0.
                    case "quality": controller.SelectQuality(arg == "auto" ? null : (int)A()); break;
                    case "frame": controller.StepFrame(true); break;
                    case "next": controller.Next(); break;
                    case "prev": controller.Previous(); break;
                    case "select": controller.Select((int)A()); break;
                    case "repeat": controller.CycleRepeat(); break;
                    case "shuffle": controller.SetShuffle(!controller.Shuffle); break;
                    case "resume": controller.AcceptResume(); break;
                    case "retry": controller.Retry(); break;
                    case "cast": RendererDiscovery.Shared.Start(); break;
                    case "castlist": Log.Info("harness", $"renderers: services={string.Join(",", RendererDiscovery.Shared.Services)} items={string.Join(",", RendererDiscovery.Shared.Items.Select(r => r.Name))}"); break;
                    case "thumb":
                    {
                        if (controller.Thumbnailer is { } thumb) thumb.Request(A(5));
                        break;
                    }
                    case "shutdown": view.Shutdown(); break;
                    // A state step does nothing, so only the pause and the state log run.
                    case "state": break;
                    default: Log.Warn("harness", "unknown debug action " + name); break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("harness", "action " + name, ex);
            }

            // Pauses 700 ms so the action can take effect before its state is logged.
            await Task.Delay(700);
            LogState(name, controller);
        }

        Log.Info("harness", "debug actions done");
    }

    /// <summary>
    /// Logs the phase and failure message when no engine exists; otherwise logs an engine snapshot.
    /// </summary>
    private static void LogState(string after, PlayerController c)
    {
        var e = c.Engine;
        if (e == null)
        {
            Log.Info("harness", $"after {after}: no engine (phase={c.Phase} {c.FailureMessage})");
            return;
        }

        // Selected tracks carry a '*', as in "audio=[1*,2]". An unknown duration prints -1, and a
        // missing output size prints "-".
        Log.Info("harness",
            $"after {after}: idx={c.Index} playing={e.IsPlaying} pos={e.Position:0.00} dur={e.Duration ?? -1} video={e.HasVideo} " +
            $"rate={e.Rate} vol={c.Settings.Volume} muted={c.Settings.Muted} rec={e.Recording} ab={e.AbLoop} size={e.OutputSize() ?? "-"} " +
            $"audio=[{string.Join(",", e.AudioTracks.Select(t => t.Id + (t.Selected ? "*" : "")))}] " +
            $"text=[{string.Join(",", e.TextTracks.Select(t => t.Id + (t.Selected ? "*" : "")))}] chapters={e.Chapters.Count}");
    }
}
