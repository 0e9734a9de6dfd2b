/*
 * Shows an audio track as a full-window panel: a faint, enlarged copy of the artwork behind a
 * darkening gradient, the artwork itself, a title with an artist/album line, and nine animated
 * equalizer bars. Update reads text and artwork from the controller and engine, rebuilds the
 * images only when the displayed source changes, and then passes the engine's playing state to
 * SetPlaying. The bar timer runs only while the view is both visible and playing, so SetPlaying
 * and SetShown each check the other condition before starting it.
 */
using SeldaRia.Core.Api;
using SeldaRia.Player.Engine;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace SeldaRia.Player.Views;

/// <summary>Audio-only presentation (no video track): full-window black with a blurred-artwork
/// ambient, the cover art (cover URL, embedded artwork or category placeholder), title/artist/album
/// read from the Meta dictionary, and an animated equalizer whose bars idle when paused. Pure WinUI
/// vocabulary (no Composition Aurora needed).</summary>
internal sealed class AudioOnlyView : Grid
{
    private readonly Grid _backdrop;   // blurred artwork ambient (per FRONTEND-UX §2.23)
    private readonly Grid _art;        // the cover shown in the middle panel
    private readonly TextBlock _title, _subtitle;
    private readonly StackPanel _bars; // equalizer column of Rectangles
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// With _coverUrl, records which artwork source is on screen; Update leaves at most one of the
    /// two non-null. Arrays compare by reference, so a new array holding the same bytes still
    /// triggers a rebuild.
    /// </summary>
    private byte[]? _artworkShown;
    private string? _coverUrl;
    /// <summary>
    /// Starts false, so an initial SetPlaying(false) returns early; the bars already begin flat at
    /// 0.15 from the constructor.
    /// </summary>
    private bool _playing;
    private readonly Random _random = new();

    public AudioOnlyView()
    {
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
        Background = PW.Black();

        // The backdrop is drawn at 1.25 scale about its centre and 0.32 opacity, so it reads as an
        // ambient glow.
        _backdrop = new Grid { Opacity = 0.32, RenderTransformOrigin = new(0.5, 0.5), RenderTransform = new ScaleTransform { ScaleX = 1.25, ScaleY = 1.25 } };
        Children.Add(_backdrop);
        // Darkening overlay so the adjacent player chrome stays legible against any cover.
        Children.Add(new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new(0, 0), EndPoint = new(0, 1),
                GradientStops = { new GradientStop { Color = Theme.Hex(0x00000000, 0.35), Offset = 0 }, new GradientStop { Color = Theme.Hex(0x00000000, 0.85), Offset = 1 } },
            },
        });

        _art = new Grid
        {
            Width = 230, Height = 230, CornerRadius = new(20), BorderBrush = PW.White(0.12), BorderThickness = new(1),
            RenderTransformOrigin = new(0.5, 0.5), RenderTransform = new ScaleTransform { ScaleX = 0.94, ScaleY = 0.94 },
        };
        _title = Ui.Text("", 20, Ui.Bold, Theme.White, true).With(t => { t.TextAlignment = TextAlignment.Center; t.HorizontalAlignment = HorizontalAlignment.Center; t.MaxLines = 2; t.MaxWidth = 520; });
        _subtitle = Ui.Text("", 13.5, Ui.Medium, PW.White(0.65)).With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; });

        _bars = Ui.HStack(4);
        _bars.HorizontalAlignment = HorizontalAlignment.Center;
        _bars.Height = 28;
        for (int i = 0; i < 9; i++) _bars.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        { Width = 4, Height = 28, RadiusX = 2, RadiusY = 2, Fill = Theme.Accent, VerticalAlignment = VerticalAlignment.Bottom, RenderTransformOrigin = new(0.5, 1), RenderTransform = new ScaleTransform { ScaleY = 0.15 }, Opacity = 0.85 });

        var content = Ui.VStack(18, _art, Ui.VStack(5, _title, _subtitle), _bars);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        content.Margin = new(30, 0, 30, 90);
        Children.Add(content);

        // ~140 ms tick (FRONTEND-UX §2.23). The bars are random synthetic motion and idle flat when paused.
        _timer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(140);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Animate();
    }

    /// <summary>Refresh title/subtitle/artwork from the current item and engine metadata.</summary>
    public void Update(PlayerController c, PlayerEngine e)
    {
        var m = e.Meta;
        // A missing or empty "Title" entry falls back to the base name of the controller's title.
        _title.Text = m.TryGetValue("Title", out var t) && t.Length > 0 ? t : PlayerController.BaseName(c.Title);
        // Missing or empty values are dropped: both present gives "Artist — Album", one gives just
        // that value, and none collapses the subtitle.
        var sub = new[] { m.GetValueOrDefault("Artist"), m.GetValueOrDefault("Album") }.Where(x => !string.IsNullOrEmpty(x)).ToList();
        _subtitle.Text = string.Join(" — ", sub);
        _subtitle.Visibility = sub.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A cover URL wins over an embedded artwork stream (FRONTEND-UX §2.23). Each branch
        // rebuilds ONLY its own source's images — the opposite source's art is cleared.
        if (c.Current?.CoverUrl is { } cover)
        {
            // An unchanged URL skips the rebuild, so repeated Update calls keep the existing
            // images.
            if (cover != _coverUrl)
            {
                _coverUrl = cover; _artworkShown = null;
                SetArt(() => new CoverImage(FileCategory.Audio, cover, 20, Stretch.UniformToFill, 64), () => new CoverImage(FileCategory.Audio, cover, 0, Stretch.UniformToFill, 1));
            }
        }
        else if (e.Artwork is { } data)
        {
            if (data != _artworkShown) { _artworkShown = data; _coverUrl = null; SetArt(() => Picture(data), () => Picture(data)); }
        }
        else if (_artworkShown != null || _coverUrl != null || _art.Children.Count == 0)
        {
            // Reached when switching away from a cover URL or artwork, or on the first call while
            // _art is empty; once the placeholder is showing, later calls skip this branch.
            _artworkShown = null; _coverUrl = null;
            SetArt(() => new CoverImage(FileCategory.Audio, (string?)null, 20, Stretch.UniformToFill, 64), () => new Microsoft.UI.Xaml.Controls.Grid { Background = Theme.Gradient(Theme.Tint(FileCategory.Audio).From, Theme.Tint(FileCategory.Audio).To, false, true) });
        }
        SetPlaying(e.IsPlaying);
    }

    private static Microsoft.UI.Xaml.Controls.Image Picture(byte[] data)
        => new() { Source = ImageBytes.Get(data), Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };

    private void SetArt(Func<UIElement> art, Func<UIElement> backdrop)
    {
        // The factories run after clearing, so every call adds freshly built elements.
        _art.Children.Clear(); _art.Children.Add(art());
        _backdrop.Children.Clear(); _backdrop.Children.Add(backdrop());
    }

    private void SetPlaying(bool playing)
    {
        if (playing == _playing) return;
        _playing = playing;
        // Paused artwork shrinks to 0.94, matching its initial scale, and grows to full size while
        // playing.
        if (_art.RenderTransform is ScaleTransform sc) sc.ScaleX = sc.ScaleY = playing ? 1 : 0.94;
        // While hidden the timer stays off; SetShown starts it once the view becomes visible and
        // _playing is true.
        if (playing && Visibility == Visibility.Visible) { _timer.Start(); return; }
        _timer.Stop();
        foreach (var bar in _bars.Children.OfType<Microsoft.UI.Xaml.Shapes.Rectangle>())
            if (bar.RenderTransform is ScaleTransform st) st.ScaleY = 0.15;
    }

    public void SetShown(bool shown)
    {
        Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // Hiding stops the timer but leaves the bars at whatever height they last reached.
        if (shown && _playing) _timer.Start(); else _timer.Stop();
    }

    private void Animate()
    {
        int i = 0;
        foreach (var bar in _bars.Children.OfType<Microsoft.UI.Xaml.Shapes.Rectangle>())
        {
            if (bar.RenderTransform is not ScaleTransform st) continue;
            // The range narrows away from the middle bar: at i = 4 the target spans 0.2 to 1.0,
            // while at i = 0 or 8 the extra is 0.8 − 0.32 = 0.48, giving 0.2 to 0.68. Bars without
            // a ScaleTransform do not advance i.
            double target = 0.2 + _random.NextDouble() * (0.8 - Math.Abs(i - 4) * 0.08);
            // Each tick moves 55% of the way to the target, for example 0.15 toward 0.9 gives
            // 0.0675 + 0.495 = 0.5625.
            st.ScaleY = st.ScaleY * 0.45 + target * 0.55; // damped toward the new target
            i++;
        }
    }

    /// <summary>
    /// Halts the animation without changing visibility or _playing, so a later SetShown(true) can
    /// restart it.
    /// </summary>
    public void Stop() => _timer.Stop();
}
