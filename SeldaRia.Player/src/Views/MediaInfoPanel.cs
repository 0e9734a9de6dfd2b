/*
 * Shows a slide-in panel of details about the item the player controller is playing: general
 * facts, one section per video and audio track, subtitles, metadata and playback statistics.
 * SetOpen(true) shows the panel, fills it at once and starts a one-second repeating timer whose
 * ticks call Refresh. Refresh throws away every row and rebuilds them from the engine's current
 * state. SetOpen(false) or Stop halts the timer. The close button only raises CloseRequested, so
 * the owner has to hide the panel itself.
 */
using SeldaRia.Core.Util;
using SeldaRia.Player.Engine;
using SeldaRia.Player.Native;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.UI;
using WUX = Microsoft.UI.Xaml;
using static SeldaRia.UI.Ui;

namespace SeldaRia.Player.Views;

/// <summary>Right-side slide-in panel with codec/format/statistics details about the current item.</summary>
internal sealed class MediaInfoPanel : Grid
{
    readonly PlayerController _c;
    readonly StackPanel _content;
    readonly DispatcherQueueTimer _timer;

    public MediaInfoPanel(PlayerController c)
    {
        _c = c;
        Width = 330;
        Background = Theme.Brush(Theme.SurfaceColor, 0.97);
        BorderBrush = Theme.Border;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(16);
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Stretch;
        Visibility = Visibility.Collapsed;

        // The panel does not hide itself here; whoever handles CloseRequested must call
        // SetOpen(false) so that the timer stops as well.
        var close = PW.IconButton("\uE711", "Close", () => CloseRequested?.Invoke(), 26, 10);
        _content = VStack(14);
        _content.Padding = new Thickness(14, 0, 14, 14);
        var host = new Grid();
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = SeldaRia.UI.Ui.Row(Array.Empty<UIElement>(), Text("Media info", 14, SemiBold, Theme.Text).With(t => t.VerticalAlignment = WUX.VerticalAlignment.Center), new UIElement[] { close }, 8);
        header.Margin = new Thickness(14, 10, 8, 8);
        host.Children.Add(header);
        var scroll = new ScrollViewer { Content = _content, HorizontalScrollMode = WUX.Controls.ScrollMode.Disabled, VerticalScrollBarVisibility = WUX.Controls.ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        host.Children.Add(scroll);
        Children.Add(host);

        // The timer belongs to the dispatcher queue of the thread that builds the panel, so ticks
        // run Refresh on that thread and can touch the UI elements directly.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Refresh();
    }

    public event Action? CloseRequested;

    public bool IsOpen => Visibility == Visibility.Visible;

    public void SetOpen(bool open)
    {
        Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Refreshing before starting the timer fills the panel right away instead of leaving it
        // blank until the first tick a second later.
        if (open) { Refresh(); _timer.Start(); }
        else _timer.Stop();
    }

    public void Stop() => _timer.Stop();

    void Refresh()
    {
        // Each tick rebuilds everything from scratch, so rows for tracks that have gone away
        // disappear. With no engine, the panel stays empty.
        _content.Children.Clear();
        var e = _c.Engine;
        if (e is null) return;

        var general = Section("General");
        // The controller's title wins, then the engine's "Title" metadata entry, then a dash.
        Row(general, "Title", !string.IsNullOrEmpty(_c.Title) ? _c.Title : (e.Meta.GetValueOrDefault("Title") ?? "—"));
        Row(general, "Source", Source(e.Url));
        Row(general, "Duration", e.Duration is double d ? Format.Duration(d) : "Live / unknown");
        // The cast truncates the percentage, so a Fraction of 0.999 shows as 99%.
        Row(general, "Position", $"{Format.Duration(e.Position)} ({(int)(e.Fraction * 100)}%)");
        Row(general, "Speed", PlayerController.RateText(e.Rate));
        if (e.OutputSize() is { } size) Row(general, "Output size", size);
        if (_c.Qualities.Count > 0) Row(general, "Quality", _c.QualityTitle);
        if (e.RendererName is { } ren) Row(general, "Casting to", ren);
        Row(general, "Engine", "libVLC " + LibVlcRuntime.Version);

        foreach (var t in e.VideoTracks)
        {
            var s = Section("Video" + (t.Selected ? "" : " (inactive)"));
            Row(s, "Codec", t.Codec);
            Row(s, "Resolution", $"{t.Width} × {t.Height}");
            if (t.Fps > 0) Row(s, "Frame rate", $"{t.Fps:0.###} fps");
            if (t.Bitrate > 0) Row(s, "Bitrate", Bitrate(t.Bitrate));
            Row(s, "Orientation", t.Orientation);
            if (t.Spherical) Row(s, "Projection", "360° spherical");
            if (t.Language != null) Row(s, "Language", t.Language);
        }
        foreach (var t in e.AudioTracks)
        {
            var s = Section("Audio" + (t.Selected ? "" : " (inactive)") + " — " + t.Name);
            Row(s, "Codec", t.Codec);
            if (t.Channels > 0) Row(s, "Channels", t.Channels.ToString());
            if (t.SampleRate > 0) Row(s, "Sample rate", $"{t.SampleRate} Hz");
            if (t.Bitrate > 0) Row(s, "Bitrate", Bitrate(t.Bitrate));
            if (t.Language != null) Row(s, "Language", t.Language);
        }
        if (e.TextTracks.Count > 0)
        {
            var s = Section("Subtitles");
            foreach (var t in e.TextTracks) Row(s, t.Label, t.Codec + (t.Selected ? " · on" : ""));
        }

        if (e.Meta.Count > 0)
        {
            var s = Section("Metadata");
            // Sorting by key keeps the metadata rows in the same order from one refresh to the
            // next.
            foreach (var (k, v) in e.Meta.OrderBy(kv => kv.Key)) Row(s, k, v);
        }

        if (e.Stats() is { } st)
        {
            var s = Section("Statistics");
            Row(s, "Input bitrate", Bitrate(st.InputBitrate));
            Row(s, "Demux bitrate", Bitrate(st.DemuxBitrate));
            // ReadBytes is unsigned, so it is capped at long.MaxValue before the cast; a larger
            // value would otherwise become negative.
            Row(s, "Read", Format.Size((long)Math.Min((ulong)long.MaxValue, st.ReadBytes), 1));
            Row(s, "Decoded video", $"{st.DecodedVideo} frames");
            Row(s, "Displayed", $"{st.DisplayedPictures} frames");
            Row(s, "Late / lost", $"{st.LatePictures} / {st.LostPictures}");
            Row(s, "Decoded audio", $"{st.DecodedAudio} blocks");
            Row(s, "Audio played / lost", $"{st.PlayedAudioBuffers} / {st.LostAudioBuffers}");
            Row(s, "Corrupted / disc.", $"{st.DemuxCorrupted} / {st.DemuxDiscontinuity}");
        }
    }

    /// <summary>
    /// Absolute file URIs give the file name, other absolute URIs give only the host, and anything
    /// that does not parse as absolute is treated as a path and reduced to its file name.
    /// </summary>
    static string Source(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var u))
            return u.IsFile ? Path.GetFileName(u.LocalPath) : u.Host;
        return Path.GetFileName(url);
    }

    /// <summary>
    /// Worked values: 2,500,000 gives "2.50 Mb/s" and 640,000 gives "640 kb/s". 999,600 stays under
    /// the threshold and rounds to "1000 kb/s".
    /// </summary>
    public static string Bitrate(double bps) =>
        bps >= 1_000_000 ? $"{bps / 1_000_000d:0.00} Mb/s" : $"{bps / 1000d:0} kb/s";

    /// <summary>
    /// Each section is appended to the content as soon as it is created, so the order of the
    /// Section calls in Refresh is the order on screen.
    /// </summary>
    StackPanel Section(string title)
    {
        var s = VStack(5, Text(title.ToUpperInvariant(), 10, Bold, Theme.Accent).With(t => t.CharacterSpacing = 80));
        _content.Children.Add(s);
        return s;
    }

    /// <summary>
    /// The key column has a fixed width of 108 so that values line up across rows, and values can
    /// be selected so that they can be copied.
    /// </summary>
    static void Row(StackPanel s, string k, string v) =>
        s.Children.Add(SeldaRia.UI.Ui.Row(new UIElement[] { Text(k, 11.5, Regular, Theme.Muted).With(t => t.Width = 108) },
            Text(v, 11.5, Medium, Theme.Text, true).With(t => t.IsTextSelectionEnabled = true), Array.Empty<UIElement>(), 10));
}
