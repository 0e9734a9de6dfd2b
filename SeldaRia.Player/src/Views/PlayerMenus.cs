/*
 * Builds the contents of the player's popup menus as WinUI element trees, one private method per
 * PlayerMenu value, chosen by Build, with Width giving the panel width for each. Each control
 * reads the current state when the panel is built, from the PlayerController's settings, the
 * engine's tracks and the queue. It writes changes back through controller calls such as Update,
 * SetSpeed or SelectTrack, and most handlers then call refresh so the host rebuilds the panel with
 * the new state. Navigation goes through open: a menu value switches panels, and null is passed
 * before actions that take the user out of the menu. Window actions and window state come in as
 * host delegates, and _showBands is the only state kept across rebuilds.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using SeldaRia.Player.Engine;
using SeldaRia.UI;
using static SeldaRia.UI.Ui;
using static SeldaRia.Player.Engine.PlayerText;

namespace SeldaRia.Player.Views;

/// <summary>
/// In-player settings menus — Speed, Subtitles, Audio, Video, Cast, Playlist and More. Each one is
/// a panel of native controls (toggle switches, segmented chips, sliders) grouped into titled
/// sections.
/// </summary>
internal sealed class PlayerMenus
{
    /// <summary>
    /// Controller read for all state shown and called for every change; its Engine can be null,
    /// which the engine-dependent menus check.
    /// </summary>
    private readonly PlayerController c;
    private readonly Action<PlayerMenu?> open;   // switch to a submenu
    private readonly Action refresh;             // re-render this one
    private readonly Func<Task<string?>> pickSubtitle;
    /// <summary>
    /// Host actions that the More menu and its rows invoke; none of them is called during building,
    /// only from click handlers.
    /// </summary>
    private readonly Action toggleInfo, jump, toggleMini, toggleFullScreen, toggleFloat;
    /// <summary>
    /// Queried only while building More, so labels such as "Exit Mini Player" reflect the window
    /// state as of the last rebuild.
    /// </summary>
    private readonly Func<bool> isMini, isFloating, isFullScreen;
    /// <summary>
    /// Whether the equalizer band sliders are expanded; held on the instance rather than in
    /// settings, so it survives the refresh rebuilds of the Audio menu.
    /// </summary>
    private bool _showBands;

    public PlayerMenus(PlayerController c, Action<PlayerMenu?> open, Action refresh, Func<Task<string?>> pickSubtitle,
                       Action toggleInfo, Action jump, Action toggleMini, Action toggleFullScreen, Action toggleFloat,
                       Func<bool> isMini, Func<bool> isFloating, Func<bool> isFullScreen)
    {
        this.c = c;
        this.open = open;
        this.refresh = refresh;
        this.pickSubtitle = pickSubtitle;
        this.toggleInfo = toggleInfo;
        this.jump = jump;
        this.toggleMini = toggleMini;
        this.toggleFullScreen = toggleFullScreen;
        this.toggleFloat = toggleFloat;
        this.isMini = isMini;
        this.isFloating = isFloating;
        this.isFullScreen = isFullScreen;
    }

    /// <summary>
    /// Read fresh on each access; menus that need it copy it into a local and return an empty panel
    /// when it is null.
    /// </summary>
    private PlayerEngine E => c.Engine;

    /// <summary>
    /// Any value without its own case, Help included, falls through the discard arm to Help().
    /// </summary>
    public UIElement Build(PlayerMenu which) => which switch
    {
        PlayerMenu.Speed => Speed(), PlayerMenu.Subtitles => Subtitles(), PlayerMenu.Audio => Audio(),
        PlayerMenu.Video => Video(), PlayerMenu.Cast => Cast(), PlayerMenu.Playlist => Playlist(),
        PlayerMenu.More => More(), PlayerMenu.Quality => Quality(), _ => Help(),
    };

    /// <summary>
    /// Quality, Cast, Playlist and the rest take the 300 default; Help gets 440 for its two-column
    /// grid.
    /// </summary>
    public static double Width(PlayerMenu which) => which switch
    {
        PlayerMenu.Audio or PlayerMenu.Video => 340,
        PlayerMenu.Help => 440,
        _ => 300,
    };

    /// <summary>
    /// Vertical stack with 14 px between sections, used as the root of most menus.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children) => VStack(14, children);

    /// <summary>
    /// Accent link placed in a section header; clicking it just runs the given action, so callers
    /// include their own refresh.
    /// </summary>
    private static HyperlinkButton ResetLink(Action a)
    {
        HyperlinkButton b = new() { Content = Text("Reset", 11, SemiBold, Theme.Accent), Padding = new Thickness(0) };
        b.Click += (_, _) => a();
        return b;
    }

    // MARK: Speed
    private UIElement Speed()
    {
        // Rate is read once, so the chips, the reset link and the slider all show this snapshot;
        // chip clicks refresh, while slider moves call SetSpeed with no refresh.
        double rate = c.Settings.Rate;
        // Pairs each preset value with its display text, e.g. a value of 1 paired with
        // RateText(1), for the chip row.
        List<(string t, double v)> presets = PlayerController.SpeedPresets.Select(p => (PlayerController.RateText(p), p)).ToList();
        return Stack(
            PW.Section("Playback speed", rate != 1 ? ResetLink(() => { c.SetSpeed(1); refresh(); }) : null,
                PW.Chips(presets, rate, 4, v => { c.SetSpeed(v); refresh(); })),
            PW.Section("Fine",
                null,
                PW.LabeledSlider("Speed", rate, 0.25, 4, 0.05, 1, PlayerController.RateText, v => c.SetSpeed(v)),
                Ui.With(Text("[ slower   ] faster   = normal", 10.5, Regular, Theme.Muted), t => t.FontFamily = Theme.MonoFont))
        );
    }

    // MARK: Subtitles
    private UIElement Subtitles()
    {
        // Empty panel returned as is when there is no engine, so the menu still opens.
        StackPanel root = Stack()!;
        PlayerEngine? p = E;
        if (p == null) return root;

        // The "Off" row is highlighted only when no embedded text track reports Selected.
        IReadOnlyList<MediaTrack> tracks = p.TextTracks;
        StackPanel embedded = PW.Section("Subtitles", null,
            PW.Row("Off", () => { c.SelectTrack(null, TrackKind.Text); refresh(); }, selected: !tracks.Any(t => t.Selected)));
        foreach (MediaTrack track in tracks)
        {
            // Joins only the non-empty of Codec and Encoding, e.g. "subrip" and "UTF-8" give
            // "subrip · UTF-8", while a missing encoding leaves just "subrip".
            string meta = string.Join(" · ", new[] { track.Codec, track.Encoding }.Where(x => !string.IsNullOrEmpty(x)));
            embedded.Children.Add(PW.Row(track.Label, () => { c.SelectTrack(track, TrackKind.Text); refresh(); }, meta, selected: track.Selected));
        }
        root.Children.Add(embedded);

        // Subtitle files found next to the current item; the pattern needs the list to be non-null
        // and non-empty, so the section is skipped when nothing is playing.
        IReadOnlyList<SubtitleSource>? folderSubs = c.Current?.Subtitles;
        if (folderSubs is { Count: > 0 })
        {
            StackPanel found = PW.Section("From this folder", null);
            foreach (SubtitleSource s in folderSubs)
            {
                // A file counts as loaded when its Id is a key in LoadedSubtitles; that flag
                // switches both the glyph and the highlight.
                bool loaded = c.LoadedSubtitles.ContainsKey(s.Id);
                found.Children.Add(PW.Row(s.Name, () => { c.LoadSubtitle(s); refresh(); }, glyph: loaded ? "\uE73E" : "\uE8A5", selected: loaded));
            }
            root.Children.Add(found);
        }

        // The menu is closed with open(null) before awaiting the file picker; when the picker
        // yields a non-null path it is added, and no refresh follows because the menu is already
        // gone.
        root.Children.Add(VStack(2,
            PW.Row("Add Subtitle File…", async () => { open(null); if (await pickSubtitle() is { } f) c.AddSubtitleFile(f); }, glyph: "\uE710"),
            Ui.With(Text("Tip: drop a subtitle file onto the video.", 10.5, Regular, Theme.Muted), t => t.Margin = new Thickness(8, 0, 0, 0))));

        root.Children.Add(Divider());
        // Each step reads p.SubtitleDelay at click time, so repeated clicks accumulate ±0.05 even
        // before a rebuild; the reset action is passed only when the delay is nonzero. Text size
        // runs 0.5–3 and shows as a percentage, e.g. 1.25 → "125%".
        root.Children.Add(PW.Section("Timing & size", null,
            PW.Stepper("Delay", PlayerController.Ms(p.SubtitleDelay), "G / H", () => { c.SetSubtitleDelay(p.SubtitleDelay - 0.05); refresh(); }, () => { c.SetSubtitleDelay(p.SubtitleDelay + 0.05); refresh(); }, p.SubtitleDelay != 0 ? () => { c.SetSubtitleDelay(0); refresh(); } : null),
            PW.LabeledSlider("Text size", c.Settings.SubtitleScale, 0.5, 3, 0.05, 1, v => $"{Math.Round(v * 100)}%", v => c.SetSubtitleScale(v))));
        return root;
    }

    // MARK: Audio
    private UIElement Audio()
    {
        // Same empty-panel fallback as Subtitles when the engine is missing.
        StackPanel root = Stack()!;
        PlayerEngine? p = E;
        if (p == null) return root;
        PlayerSettings s = c.Settings;

        // The track section appears only when the engine lists at least one audio track.
        if (p.AudioTracks.Count > 0)
        {
            StackPanel tracks = PW.Section("Audio track", null);
            foreach (MediaTrack t in p.AudioTracks)
                tracks.Children.Add(PW.Row(t.Label, () => { c.SelectTrack(t, TrackKind.Audio); refresh(); }, detail: Detail(t), selected: t.Selected));
            // "Disable audio" is offered only with two or more tracks and is highlighted when none
            // is selected.
            if (p.AudioTracks.Count > 1)
                tracks.Children.Add(PW.Row("Disable audio", () => { c.SelectTrack(null, TrackKind.Audio); refresh(); }, selected: !p.AudioTracks.Any(x => x.Selected)));
            root.Children.Add(tracks);
        }

        // A muted player shows the volume slider at 0 while the stored Volume is kept; labels use
        // whole percent, e.g. 0.37 → "37%". The audio delay stepper works like the subtitle one,
        // ±0.05 read at click time.
        root.Children.Add(PW.Section("Volume & sync", null,
            PW.LabeledSlider("Volume", s.Muted ? 0 : s.Volume, 0, 1, 0.01, null, v => $"{Math.Round(v * 100)}%", v => c.SetVolume(v, false)),
            PW.Stepper("Delay", PlayerController.Ms(p.AudioDelay), "J / K", () => { c.SetAudioDelay(p.AudioDelay - 0.05); refresh(); }, () => { c.SetAudioDelay(p.AudioDelay + 0.05); refresh(); }, p.AudioDelay != 0 ? () => { c.SetAudioDelay(0); refresh(); } : null)));

        // Both pickers list every value of their enum, labelled by PlayerText.Title; a pick
        // updates the settings record and flashes a toast, without refresh, since the ComboBox
        // already shows the choice.
        root.Children.Add(PW.Section("Channels", null,
            Picker("Stereo mode", ((StereoMode[])Enum.GetValues(typeof(StereoMode))).Select(m => (PlayerText.Title(m), m)).ToList(), s.StereoMode, m => { c.Update(x => x with { StereoMode = m }); c.Flash("Stereo: " + PlayerText.Title(m), "\uE7F5"); }),
            Picker("Mix", ((MixMode[])Enum.GetValues(typeof(MixMode))).Select(m => (PlayerText.Title(m), m)).ToList(), s.MixMode, m => { c.Update(x => x with { MixMode = m }); c.Flash("Audio mix: " + PlayerText.Title(m), "\uE7F5"); })));

        root.Children.Add(Equalizer(s));

        // Devices with an empty Id are dropped before building the list; if none remain the
        // section is omitted.
        List<AudioDevice> devices = p.AudioDevices().Where(d => d.Id.Length > 0).ToList();
        if (devices.Count > 0)
        {
            StackPanel dev = PW.Section("Output device", null);
            foreach (AudioDevice d in devices)
                dev.Children.Add(PW.Row(d.Name, () => { c.Update(x => x with { AudioDevice = d.Id }); c.Flash("Output: " + d.Name, "\uE7F5"); refresh(); }, selected: (p.AudioDeviceId ?? s.AudioDevice) == d.Id));
            root.Children.Add(dev);
        }
        return root;
    }

    /// <summary>
    /// Builds a track's detail line, codec first. Channels map 1 → "Mono", 2 → "Stereo", 6 → "6
    /// ch", and the rate uses integer division, so 44100 → "44 kHz". A full result looks like "aac
    /// · Stereo · 48 kHz"; zero channels or rate are left out.
    /// </summary>
    private static string Detail(MediaTrack t)
    {
        List<string> parts = new() { t.Codec };
        if (t.Channels > 0) parts.Add(t.Channels == 1 ? "Mono" : t.Channels == 2 ? "Stereo" : $"{t.Channels} ch");
        if (t.SampleRate > 0) parts.Add($"{t.SampleRate / 1000} kHz");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Generic enum-style drop-down: labels fill the ComboBox, and the initial index is the first
    /// option equal to selected by default equality, or 0 when none matches (FindIndex's -1 is
    /// clamped). SelectedIndex is set before the handler is attached, so the initial selection
    /// never calls pick; the range check ignores a cleared selection (-1).
    /// </summary>
    private static Grid Picker<T>(string title, IReadOnlyList<(string t, T v)> options, T selected, Action<T> pick)
    {
        ComboBox box = new() { MinWidth = 150, FontSize = 12.5 };
        foreach ((string t, _) in options) box.Items.Add(t);
        box.SelectedIndex = Math.Max(0, options.ToList().FindIndex(o => EqualityComparer<T>.Default.Equals(o.v, selected)));
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0 && box.SelectedIndex < options.Count) pick(options[box.SelectedIndex].v); };
        return Row(Array.Empty<UIElement>(), Ui.With(Text(title, 12.5, Regular, Theme.Text), t => t.VerticalAlignment = VerticalAlignment.Center), new UIElement[] { box }, 8);
    }

    /// <summary>
    /// Equalizer section: an on/off switch in the header, a preset drop-down, a chip that shows or
    /// hides the band sliders, and the sliders themselves when _showBands is set.
    /// </summary>
    private UIElement Equalizer(PlayerSettings settings)
    {
        EqualizerSettings eq = settings.Equalizer;
        ToggleSwitch toggle = new() { IsOn = eq.Enabled, OnContent = "", OffContent = "", MinWidth = 0, Margin = new Thickness(0, -6, -70, -6) };
        toggle.Toggled += (_, _) =>
        {
            // Compares against the live setting, so a Toggled event that wouldn't change the
            // stored state does nothing. IsOn is copied to a local before the Update lambda
            // captures it.
            if (toggle.IsOn == c.Settings.Equalizer.Enabled) return;
            bool on = toggle.IsOn;
            c.Update(x => x with { Equalizer = x.Equalizer with { Enabled = on } });
            c.Flash(on ? "Equalizer on" : "Equalizer off", "\uE9E9");
        };

        // Preset names come from libVLC; the list stays empty if it can't be queried.
        IReadOnlyList<string> names = LibVlcSafe(() => EqualizerSettings.PresetNames, Array.Empty<string>());
        ComboBox box = new() { MinWidth = 160, FontSize = 12.5 };
        if (eq.Preset == null) box.Items.Add("Custom");   // placeholder for a hand-tuned curve
        foreach (string n in names) box.Items.Add(n);
        // Maps the preset to a ComboBox index: Preset null gives -1 + 1 = 0, the "Custom" item;
        // Preset 3 gives 3 + 0 = 3, i.e. names[3] with no placeholder in front.
        box.SelectedIndex = (eq.Preset ?? -1) + (eq.Preset == null ? 1 : 0);
        box.SelectionChanged += (_, _) =>
        {
            // Reverses that mapping using the same eq.Preset the items were built from, e.g. with
            // "Custom" present, index 4 → view 3. Picking "Custom" (view -1), an out-of-range
            // index or the preset already stored is ignored.
            int sel = box.SelectedIndex, view = sel - (eq.Preset == null ? 1 : 0);
            if (view < 0 || view >= names.Count || view == c.Settings.Equalizer.Preset) return;
            c.Update(x => x with { Equalizer = EqualizerSettings.FromPreset(view) });
            c.Flash("Equalizer: " + names[view], "\uE9E9");
            // Rebuilds so the drop-down and the band sliders come from the settings FromPreset
            // produced.
            refresh();
        };

        // Flips _showBands and rebuilds; the chip text shows which way the next click goes.
        Button bandsLink = PW.Chip(_showBands ? "Hide bands" : "Bands…", () => { _showBands = !_showBands; refresh(); });
        StackPanel section = PW.Section("Equalizer", toggle, HStack(8, box, bandsLink));
        if (_showBands) section.Children.Add(Bands(eq));
        return section;
    }

    private UIElement Bands(EqualizerSettings eq)
    {
        // When libVLC can't report frequencies the list is empty and only the "Pre" column is
        // built.
        IReadOnlyList<double> freqs = LibVlcSafe(() => EqualizerSettings.Frequencies, Array.Empty<double>());
        Grid row = new() { ColumnSpacing = 0 };

        // One column of [dB value | vertical slider | frequency label] per slider, "Pre" first.
        void AddBand(string label, double value, Action<double> set)
        {
            // Each call adds an equal-width star column; the new panel is then placed in the last
            // column, so adding the definition must come before SetColumn.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The sectioned format rounds to whole numbers with an explicit sign: 3.4 → "+3", -2.6
            // → "-3", 0 → "0".
            TextBlock valueText = Ui.With(Text(value.ToString("+0;-0;0"), 9, SemiBold, Theme.Muted), t => t.HorizontalAlignment = HorizontalAlignment.Center);
            // The slider range matches the "+20 dB … −20 dB" caption shown under the band row.
            VerticalSlider slider = new(-20, 20, value) { HorizontalAlignment = HorizontalAlignment.Center };
            // Slider moves update the value label in place and write the setting, with no refresh.
            slider.ValueChanged += v => { valueText.Text = v.ToString("+0;-0;0"); set(v); };
            StackPanel column = VStack(4, valueText, slider, Ui.With(Text(label, 9, Medium, Theme.Muted), t => t.HorizontalAlignment = HorizontalAlignment.Center));
            Grid.SetColumn(column, row.ColumnDefinitions.Count - 1);
            row.Children.Add(column);
        }

        // Editing the preamp clears Preset, so the drop-down shows "Custom" after the next
        // rebuild, and it switches the equalizer on.
        AddBand("Pre", eq.Preamp, v => c.Update(x => x with { Equalizer = x.Equalizer with { Preamp = v, Preset = null, Enabled = true } }));
        // Builds one slider per band up to the shorter of the stored bands and the frequency list;
        // stored bands beyond that get no slider.
        for (int i = 0; i < Math.Min(eq.Bands.Length, freqs.Count); i++)
        {
            // The for-loop variable is one variable shared across iterations, so each closure
            // needs its own copy of the index.
            int index = i;
            double f = freqs[i];
            // Frequency labels drop decimals: 1000 → "1k", 16000 → "16k", 60 → "60", 31.25 → "31".
            AddBand(f >= 1000 ? $"{(int)(f / 1000)}k" : $"{(int)f}", eq.Bands[i], v => c.Update(x =>
            {
                // A with-expression copies the array reference only, so the bands are cloned
                // before editing to leave the previous settings' array untouched.
                double[] bands = (double[])x.Equalizer.Bands.Clone();
                bands[index] = v;
                return x with { Equalizer = x.Equalizer with { Bands = bands, Preset = null, Enabled = true } };
            }));
        }

        HyperlinkButton flat = new() { Content = Text("Flat", 11, SemiBold, Theme.Accent), Padding = new Thickness(0) };
        // Replaces the whole equalizer with a new instance on preset 0, keeping only Enabled;
        // every other property takes the type's defaults.
        flat.Click += (_, _) => { c.Update(x => x with { Equalizer = new EqualizerSettings { Enabled = x.Equalizer.Enabled, Preset = 0 } }); refresh(); };
        return new Border
        {
            Background = Theme.Brush(Theme.BgColor, 0.6),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8),
            Child = VStack(6, row, Row(new UIElement[0], (UIElement)Text("+20 dB … −20 dB", 10, Regular, Theme.Muted), new UIElement[] { flat }, 8)),
        };
    }

    /// <summary>
    /// Runs f inside the try, so an exception from the libVLC-backed property is caught and
    /// fallback is returned; any exception type is swallowed.
    /// </summary>
    private static T LibVlcSafe<T>(Func<T> f, T fallback) { try { return f(); } catch { return fallback; } }

    // MARK: Video
    private UIElement Video()
    {
        // Same empty-panel fallback when there is no engine.
        StackPanel root = Stack()!;
        PlayerEngine? p = E;
        if (p == null) return root;
        PlayerSettings s = c.Settings;

        // The track list appears only when there is more than one video track to choose between.
        if (p.VideoTracks.Count > 1)
        {
            StackPanel tracks = PW.Section("Video track", null);
            foreach (MediaTrack t in p.VideoTracks)
                tracks.Children.Add(PW.Row(t.Label, () => { c.SelectTrack(t, TrackKind.Video); refresh(); }, $"{t.Codec} · {t.Width}×{t.Height}", selected: t.Selected));
            root.Children.Add(tracks);
        }

        // The empty string stands for "Default" and is stored as null; null settings map back to
        // "" so the Default chip is highlighted. The toast shows "fill" as "Stretch".
        root.Children.Add(PW.Section("Aspect ratio", null,
            PW.Chips(Aspects, s.AspectRatio ?? "", 5, v => { c.Update(x => x with { AspectRatio = v.Length == 0 ? null : v }); c.Flash("Aspect ratio: " + (v.Length == 0 ? "Default" : v == "fill" ? "Stretch" : v), "\uE714"); refresh(); })));
        // Crop uses the same convention: "" means None and is stored as null.
        root.Children.Add(PW.Section("Crop", null,
            PW.Chips(Crops, s.Crop ?? "", 5, v => { c.Update(x => x with { Crop = v.Length == 0 ? null : v }); c.Flash("Crop: " + (v.Length == 0 ? "None" : v), "\uE7A8"); refresh(); })));
        // Chips use the short zoom label, while the toast uses the full title.
        root.Children.Add(PW.Section("Zoom", null,
            PW.Chips(((VideoZoom[])Enum.GetValues(typeof(VideoZoom))).Select(z => (PlayerText.Short(z), z)).ToList(), s.Zoom, 4, z => { c.Update(x => x with { Zoom = z }); c.Flash("Zoom: " + PlayerText.Title(z), "\uE8A3"); refresh(); })));

        // The mirror toast reads c.Settings.Flip after Update, so it reports the value just
        // written.
        StackPanel quarter = HStack(6, PW.Chip("Left", () => Rotate(-90), "\uE7AD"), PW.Chip("Right", () => Rotate(90), "\uE7AD"), PW.Chip("Mirror", () => { c.Update(x => x with { Flip = !x.Flip }); c.Flash(c.Settings.Flip ? "Mirrored" : "Mirror off", "\uE7AD"); refresh(); }, "\uE8AB"));
        // The reset chip appears only when rotation or mirroring differs from the defaults.
        if (s.Rotation != 0 || s.Flip) quarter.Children.Add(PW.Chip("Reset", () => { c.Update(x => x with { Rotation = 0, Flip = false }); refresh(); }));
        root.Children.Add(PW.Section("Rotate & flip", null, quarter));

        root.Children.Add(PW.Section("Deinterlace", null,
            Picker("Mode", ((Deinterlace[])Enum.GetValues(typeof(Deinterlace))).Select(d => (PlayerText.Title(d), d)).ToList(), s.Deinterlace, d => { c.Update(x => x with { Deinterlace = d }); c.Flash("Deinterlace: " + PlayerText.Title(d), "\uE714"); })));

        VideoAdjust adjust = s.Adjust;
        // The reset link appears only when the picture adjustment differs from default. Hue runs
        // -180 to 180 with 0 as neutral, and its label truncates toward zero, e.g. -45.6 → "-45°";
        // gamma starts at 0.01.
        root.Children.Add(PW.Section("Picture", adjust.IsDefault ? null : ResetLink(() => { c.Update(x => x with { Adjust = new VideoAdjust() }); c.Flash("Picture reset", "\uE714"); refresh(); }),
            Adjust("Brightness", adjust.Brightness, 0, 2, 1, (x, v) => x with { Brightness = v }),
            Adjust("Contrast", adjust.Contrast, 0, 2, 1, (x, v) => x with { Contrast = v }),
            Adjust("Saturation", adjust.Saturation, 0, 3, 1, (x, v) => x with { Saturation = v }),
            PW.LabeledSlider("Hue", adjust.Hue, -180, 180, 1, 0, v => $"{(int)v}°", v => c.Update(x => x with { Adjust = x.Adjust with { Hue = v } })),
            Adjust("Gamma", adjust.Gamma, 0.01, 3, 1, (x, v) => x with { Gamma = v })));

        // Viewpoint controls exist only for spherical media and act directly on the engine, with
        // no refresh.
        if (p.IsSpherical)
            root.Children.Add(PW.Section("360° video", null,
                Text("Drag the video to look around.", 11.5, Regular, Theme.Muted),
                HStack(6, PW.Chip("Zoom in", () => p.MoveViewpoint(0, 0, -10)), PW.Chip("Zoom out", () => p.MoveViewpoint(0, 0, 10)), PW.Chip("Reset view", () => p.ResetViewpoint()))));
        return root;
    }

    /// <summary>
    /// Shared slider for the picture fields, with two-decimal labels in invariant culture (1.5 →
    /// "1.50" in any locale). set receives x.Adjust from inside Update, so only the one field
    /// changes.
    /// </summary>
    private StackPanel Adjust(string title, double value, double min, double max, double neutral, Func<VideoAdjust, double, VideoAdjust> set)
        => PW.LabeledSlider(title, value, min, max, 0.01, neutral, v => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), v => c.Update(x => x with { Adjust = set(x.Adjust, v) }));

    private void Rotate(int by)
    {
        // Double modulo keeps the angle in 0–359 even for negative steps: 0 − 90 = -90, -90 % 360
        // = -90, +360 = 270, % 360 = 270; and 270 + 90 = 360 → 0.
        c.Update(x => x with { Rotation = ((x.Rotation + by) % 360 + 360) % 360 });
        c.Flash($"Rotation {c.Settings.Rotation}°", "\uE7AD");
        refresh();
    }

    // MARK: Cast
    private UIElement Cast()
    {
        // Discovery is shared and started on every build of this menu; the renderer list is read
        // once here, so newly found devices appear only after the panel is rebuilt.
        RendererDiscovery d = RendererDiscovery.Shared;
        d.Start();
        StackPanel section = PW.Section("Play on", null,
            PW.Row("This PC", () => { c.Cast(null); refresh(); }, glyph: "\uE7F8", selected: c.Renderer == null));
        foreach (RendererItem it in d.Items)
        {
            // Capitalises the first letter of the renderer type, e.g. "chromecast" → "Chromecast";
            // an empty type becomes "Renderer".
            string type = it.Type.Length > 0 ? char.ToUpperInvariant(it.Type[0]) + it.Type[1..] : "Renderer";
            // Renderers that can't play video get an " · audio only" suffix; the current renderer
            // is matched by Pointer rather than by name.
            section.Children.Add(PW.Row(it.Name, () => { c.Cast(it); refresh(); }, type + (it.CanVideo ? "" : " · audio only"), glyph: it.CanVideo ? "\uE7F4" : "\uE7F5", selected: c.Renderer?.Pointer == it.Pointer));
        }
        // A spinner and a hint replace the list while no renderers are known.
        if (d.Items.Count == 0)
            section.Children.Add(Ui.With(HStack(8, Spinner(16), Ui.With(Text("Looking for Chromecasts on your network…", 12, Regular, Theme.Muted, wrap: true), t => t.MaxWidth = 230)), (StackPanel h) => h.Margin = new Thickness(8)));
        return Stack(section);
    }

    // MARK: Playlist
    private UIElement Playlist()
    {
        // The header shows the queue length; the repeat pill is highlighted for any mode other
        // than Off and picks its glyph by whether the mode is One.
        StackPanel section = PW.Section($"Up next · {c.Queue.Count}", null,
            HStack(6, Pill("Shuffle", "\uE8B1", c.Shuffle, () => { c.SetShuffle(!c.Shuffle); refresh(); }),
            Pill(PlayerText.Title(c.Repeat), c.Repeat == RepeatMode.One ? "\uE8ED" : "\uE8EE", c.Repeat != RepeatMode.Off, () => { c.CycleRepeat(); refresh(); })));
        for (int i = 0; i < c.Queue.Count; i++)
        {
            // Copied so each row's closure keeps its own position instead of the shared loop
            // variable.
            int index = i;
            MediaItem item = c.Queue[i];
            // The current item gets its own glyph; otherwise a Mime starting with "audio" picks
            // the audio glyph, and a null or other Mime picks the video one.
            string glyph = i == c.Index ? "\uE995" : (item.Mime ?? "").StartsWith("audio") ? "\uE8D6" : "\uE714";
            // Closes the menu before switching items, so no refresh is needed.
            section.Children.Add(PW.Row(item.Title, () => { open(null); c.Select(index); }, glyph: glyph, selected: i == c.Index, iconColor: i == c.Index ? Theme.Accent : Theme.Muted));
        }
        return Stack(section);
    }

    /// <summary>
    /// Rounded toggle-style button; active changes both the text colour and the border, and the
    /// resource override sets its hover background.
    /// </summary>
    private static Button Pill(string text, string glyph, bool active, Action click)
    {
        Button button = new()
        {
            Content = Label(text, glyph, active ? Theme.Accent : Theme.Text, 11.5, SemiBold),
            Height = 26,
            Padding = new Thickness(10, 0, 10, 1),
            Background = PW.White(0.06),
            BorderBrush = active ? Theme.Brush(Theme.AccentColor, 0.6) : Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
        };
        button.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        button.Click += (_, _) => click();
        return button;
    }

    // MARK: More
    private UIElement More()
    {
        // Same empty-panel fallback when there is no engine.
        StackPanel root = Stack()!;
        PlayerEngine? p = E;
        if (p == null) return root;

        StackPanel playback = PW.Section("Playback", null);
        // The Quality row appears only when the controller offers qualities and opens that submenu
        // instead of acting.
        if (c.Qualities.Count > 0)
            playback.Children.Add(PW.Row("Quality", () => open(PlayerMenu.Quality), c.QualityTitle, "\uE93E"));
        playback.Children.Add(PW.Row("Jump to Time…", () => { open(null); jump(); }, glyph: "\uE823", shortcut: "Ctrl+J"));
        // The label follows the loop state: A and B set → "Clear A-B Loop", only A → "Set Loop
        // End", neither → "Set Loop Start"; the row is highlighted once B is set.
        playback.Children.Add(PW.Row(p.AbLoop.A is { } abStart && p.AbLoop.B != null ? "Clear A-B Loop" : (p.AbLoop.A != null ? "Set Loop End" : "Set Loop Start"), () => { c.ToggleAbLoop(); refresh(); }, glyph: "\uE8EE", selected: p.AbLoop.B != null, shortcut: "B"));
        playback.Children.Add(PW.Row(PlayerText.Title(c.Repeat), () => { c.CycleRepeat(); refresh(); }, glyph: c.Repeat == RepeatMode.One ? "\uE8ED" : "\uE8EE", selected: c.Repeat != RepeatMode.Off, shortcut: "L"));
        StackPanel frames = HStack(6, PW.Chip("Prev frame", () => c.StepFrame(false), "\uE892"), PW.Chip("Next frame", () => c.StepFrame(true), "\uE893"));
        frames.Margin = new Thickness(8, 4, 0, 0);
        // Frame stepping is disabled for media without video.
        foreach (Button b in frames.Children.OfType<Button>()) b.IsEnabled = p.HasVideo;
        playback.Children.Add(frames);
        root.Children.Add(playback);

        // Chapters, titles and programs each get a section only when there are at least two to
        // choose from; the current entry is matched by Index, or by Selected for programs.
        if (p.Chapters.Count > 1)
        {
            StackPanel chapters = PW.Section("Chapters", null);
            foreach (Chapter ch in p.Chapters)
            {
                Chapter chapter = ch;
                chapters.Children.Add(PW.Row(ch.Name, () => { p.SelectChapter(chapter); c.Flash(chapter.Name, "\uE8FD"); refresh(); }, Format.Duration(ch.Start), selected: p.CurrentChapter == ch.Index));
            }
            root.Children.Add(chapters);
        }
        if (p.Titles.Count > 1)
        {
            StackPanel titles = PW.Section("Titles", null);
            foreach (TitleInfo t in p.Titles)
            {
                TitleInfo title = t;
                titles.Children.Add(PW.Row(t.Name, () => { p.SelectTitle(title); refresh(); }, t.IsMenu ? "Menu" : Format.Duration(t.Duration), selected: p.CurrentTitle == t.Index));
            }
            root.Children.Add(titles);
        }
        if (p.Programs.Count > 1)
        {
            StackPanel programs = PW.Section("Programs", null);
            foreach (ProgramInfo pr in p.Programs)
            {
                ProgramInfo program = pr;
                programs.Children.Add(PW.Row(pr.Name, () => { p.SelectProgram(program); refresh(); }, pr.Scrambled ? "Scrambled" : null, selected: pr.Selected));
            }
            root.Children.Add(programs);
        }

        StackPanel tools = PW.Section("Tools", null);
        // Snapshot and recording rows appear only when the player options allow recording;
        // snapshot is further disabled without video.
        if (c.Options.AllowsRecording)
        {
            tools.Children.Add(PW.Row("Take Snapshot", () => c.Snapshot(), glyph: "\uE722", shortcut: "S", enabled: p.HasVideo));
            tools.Children.Add(PW.Row(p.Recording ? "Stop Recording" : "Start Recording", () => { c.ToggleRecording(); refresh(); }, glyph: "\uE7C8", selected: p.Recording, shortcut: "R"));
        }
        tools.Children.Add(PW.Row("Media Info & Statistics", () => { open(null); toggleInfo(); }, glyph: "\uE946", shortcut: "I"));
        root.Children.Add(tools);

        StackPanel window = PW.Section("Window", null);
        // Always on Top refreshes and keeps the menu open, while Mini Player and Full Screen close
        // it first.
        window.Children.Add(PW.Row("Always on Top", () => { toggleFloat(); refresh(); }, glyph: "\uE718", selected: isFloating(), shortcut: "T"));
        window.Children.Add(PW.Row(isMini() ? "Exit Mini Player" : "Mini Player", () => { open(null); toggleMini(); }, glyph: "\uEE49", selected: isMini()));
        // Highlighted whenever the engine reports a renderer name, i.e. while casting.
        window.Children.Add(PW.Row("Cast to…", () => open(PlayerMenu.Cast), glyph: "\uEC15", selected: p.RendererName != null));
        // "Up Next" is listed only when the queue holds more than one item.
        if (c.Queue.Count > 1)
            window.Children.Add(PW.Row("Up Next", () => open(PlayerMenu.Playlist), glyph: "\uE8FD"));
        window.Children.Add(PW.Row(isFullScreen() ? "Exit Full Screen" : "Full Screen", () => { open(null); toggleFullScreen(); }, glyph: "\uE740", shortcut: "F"));
        window.Children.Add(PW.Row("Keyboard Shortcuts", () => open(PlayerMenu.Help), glyph: "\uE765", shortcut: "?"));
        root.Children.Add(window);
        return root;
    }

    /// <summary>
    /// Auto is the null choice. Options are listed in reverse of the controller's order; locked
    /// ones carry the premium label and icon and are never highlighted, and their handler closes
    /// the menu before selecting.
    /// </summary>
    private UIElement Quality()
    {
        StackPanel section = PW.Section("Video quality", null,
            PW.Row("Auto", () => { c.SelectQuality(null); open(null); }, "Adjusts to your connection", selected: c.SelectedQuality == null));
        foreach (QualityOption q in c.Qualities.AsEnumerable().Reverse())
        {
            QualityOption option = q;
            if (q.Locked)
                section.Children.Add(PW.Row(q.Label, () => { open(null); c.SelectQuality(option.Height); }, "SeldaRia Premium", "\uE72E", iconColor: Theme.Star));
            else
                section.Children.Add(PW.Row(q.Label, () => { c.SelectQuality(option.Height); open(null); }, q.Height >= 720 ? "HD" : null, selected: c.SelectedQuality == q.Height));
        }
        StackPanel root = Stack(section);
        // The explanatory note is added only when at least one option is locked.
        if (c.Qualities.Any(q => q.Locked))
            root.Children.Add(Text("Shared videos play in SD (below 720p). SeldaRia Premium unlocks HD (720p and up) and original-quality downloads.", 11, Regular, Theme.Muted, wrap: true));
        return root;
    }

    /// <summary>
    /// Values are the strings stored in settings; "" means the engine default, and "fill" is the
    /// stretch mode shown as "Stretch".
    /// </summary>
    private static readonly (string title, string value)[] Aspects =
    {
        ("Default", ""), ("16:9", "16:9"), ("4:3", "4:3"), ("1:1", "1:1"), ("16:10", "16:10"),
        ("2.21:1", "2.21:1"), ("2.35:1", "2.35:1"), ("2.39:1", "2.39:1"), ("5:4", "5:4"), ("Stretch", "fill"),
    };

    /// <summary>
    /// "" means no crop; the other values are ratios stored as written.
    /// </summary>
    private static readonly (string title, string value)[] Crops =
    {
        ("None", ""), ("16:9", "16:9"), ("4:3", "4:3"), ("1:1", "1:1"), ("16:10", "16:10"),
        ("1.85:1", "1.85:1"), ("2.21:1", "2.21:1"), ("2.35:1", "2.35:1"), ("2.39:1", "2.39:1"), ("5:4", "5:4"),
    };

    // MARK: Help
    private static readonly (string group, (string keys, string action)[] entries)[] ShortcutGroups =
    {
        ("Playback", new[] { ("Space", "Play / pause"), ("← / →", "Back / forward 10 s"), ("Shift ← / →", "Back / forward 3 s"), ("Ctrl ← / →", "Back / forward 1 min"), ("E", "Next frame"), ("Shift E", "Previous frame"), ("[ / ]", "Slower / faster"), ("=", "Normal speed"), ("B", "A-B loop"), ("L", "Repeat mode"), ("N / P", "Next / previous item"), ("Ctrl J", "Jump to time") }),
        ("Audio", new[] { ("↑ / ↓", "Volume up / down"), ("M", "Mute"), ("A", "Cycle audio track"), ("J / K", "Audio delay − / +"), ("Wheel", "Volume") }),
        ("Subtitles", new[] { ("V", "Cycle subtitles"), ("G / H", "Subtitle delay − / +"), ("Drop file", "Load subtitle") }),
        ("View & tools", new[] { ("F / F11", "Full screen"), ("Double-click", "Full screen"), ("Esc", "Exit full screen"), ("S", "Snapshot"), ("R", "Record"), ("I", "Media info"), ("T", "Always on top"), ("Shift Wheel", "Seek"), ("?", "This help") }),
    };

    /// <summary>
    /// Static and independent of the controller: shows ShortcutGroups as keycap-style labels next
    /// to wrapped descriptions.
    /// </summary>
    private static UIElement Help()
    {
        Grid grid = new() { ColumnSpacing = 18, RowSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < ShortcutGroups.Length; i++)
        {
            (string group, (string keys, string action)[] entries) = ShortcutGroups[i];
            StackPanel section = PW.Section(group, null);
            foreach ((string keys, string action) in entries)
            {
                Border key = new()
                {
                    Background = Theme.Surface2,
                    BorderBrush = Theme.Border,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 2),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = Ui.With(Text(keys, 10.5, SemiBold, Theme.Text), t => t.FontFamily = Theme.MonoFont),
                };
                section.Children.Add(HStack(8, key, Ui.With(Text(action, 11.5, Regular, Theme.Brush(Theme.TextColor, 0.9), wrap: true), t => t.MaxWidth = 130)));
            }
            // Two fixed columns and rows hold the four groups: i % 2 picks the column and i / 2
            // the row, so Playback and Audio fill the top row, Subtitles and View & tools the
            // second.
            Grid.SetColumn(section, i % 2);
            Grid.SetRow(section, i / 2);
            grid.Children.Add(section);
        }
        return VStack(12, Text("Keyboard shortcuts", 15, SemiBold, Theme.Text), grid);
    }
}
