/*
 * Implements a player seek bar that draws the track, the played part, a hover fill, an A-B range
 * and chapter ticks, and turns pointer presses and drags into seek requests. SetState pushes
 * position, duration, A-B points, chapters and video size in from outside, and both it and the
 * pointer handlers end in Layout, which places every piece from the shared fields. While a drag is
 * active, _scrub holds the dragged position in seconds. Dragged raises Scrubbing once at the start
 * plus throttled Seek calls, and EndScrub raises a final Seek followed by Scrubbing(null).
 * UpdateHover places a preview card on a separate overlay canvas with the time, the chapter name
 * and a thumbnail from the Thumbnailer factory.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using SeldaRia.Core.Util;
using SeldaRia.Player.Engine;
using SeldaRia.UI;
using WinColor = Windows.UI.Color;
using static SeldaRia.UI.Ui;

namespace SeldaRia.Player.Views;

/// <summary>
/// 再生位置バー: 進捗・章・A-B区間の可視化、ドラッグ/クリックでのシーク、
/// サムネイル付きプレビュー、シーク中のフレーム表示。
/// </summary>
internal sealed class SeekBar : Grid
{
    /// <summary>
    /// _track spans the full width, while _hoverFill and _played are left-aligned and Layout widens
    /// them to the pointer x and the played fraction.
    /// </summary>
    private readonly Border _track, _hoverFill, _played;
    private readonly Rectangle _ab;
    private readonly Canvas _chapterLayer;
    private readonly Ellipse _knob;
    private readonly Canvas _overlay;

    // プレビュー
    private readonly Border _preview;
    private readonly Grid _thumbBox;
    private readonly Image _thumb;
    private readonly ProgressRing _thumbSpinner;
    private readonly TextBlock _previewTime, _previewChapter;
    /// <summary>
    /// The factory is invoked each time a thumbnailer is needed; a null factory or a null result
    /// means no thumbnail requests and a hidden thumbnail box.
    /// </summary>
    public Func<PreviewThumbnailer>? Thumbnailer { get; set; }

    public event Action<double>? Seek;          // 秒
    /// <summary>スクラブ中(秒)や離した時(null)に通知。</summary>
    public event Action<double?>? Scrubbing;
    /// <summary>
    /// Non-null only while a drag is in progress.
    /// </summary>
    public double? ScrubPosition => _scrub;

    private IReadOnlyList<Chapter> _chapters = [];
    private bool _canSeek = true;
    /// <summary>
    /// Height divided by width; 0.5625 matches 16:9, and SetState replaces it when it gets a video
    /// track with a positive size.
    /// </summary>
    private double _thumbAspect = 0.5625;

    public SeekBar(Canvas overlay)
    {
        // The preview card lives on this external canvas, not inside the bar, so it can be drawn
        // above the bar and outside its bounds.
        _overlay = overlay;
        Height = 18;
        Background = Theme.Transparent;

        _track = new Border { Height = 4, CornerRadius = new(3), Background = PW.White(0.2),
            VerticalAlignment = VerticalAlignment.Center };
        _hoverFill = new Border { Height = 4, CornerRadius = new(3), Background = PW.White(0.22),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Width = 0 };
        _ab = new Rectangle { Height = 8, Fill = Theme.Brush(Theme.StarColor, 0.45),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed };
        _played = new Border { Height = 4, CornerRadius = new(3), Background = Theme.AccentGradient(),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Width = 0 };
        _chapterLayer = new Canvas { IsHitTestVisible = false };
        _knob = new Ellipse { Width = 14, Height = 14, Fill = Theme.White,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0, IsHitTestVisible = false };

        // The insertion order sets the z-order: track at the bottom, then hover fill, A-B range,
        // played part and chapter ticks, with the knob on top.
        foreach (UIElement c in new UIElement[] { _track, _hoverFill, _ab, _played, _chapterLayer, _knob }) Children.Add(c);

        // サムネイル枠
        _thumb = new Image { Stretch = Stretch.Uniform };
        _thumbSpinner = Spinner(18).With(s => { s.Foreground = Theme.White;
            s.HorizontalAlignment = HorizontalAlignment.Center; s.VerticalAlignment = VerticalAlignment.Center; });
        _thumbBox = new Grid { Width = 176, Height = 99, Background = PW.Black(1), CornerRadius = new(8),
            BorderBrush = PW.White(0.22), BorderThickness = new(1) };
        _thumbBox.Children.Add(_thumbSpinner);
        // The spinner is added first so the image covers it once a source is set.
        _thumbBox.Children.Add(_thumb);

        _previewChapter = Text("", 10.5, Medium, PW.White(0.75)).With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.MaxWidth = 170; });
        _previewTime = Text("", 12, SemiBold, Theme.White).With(t => t.HorizontalAlignment = HorizontalAlignment.Center);
        var caption = new Border { Background = PW.Black(0.78), CornerRadius = new(6), Padding = new(8, 3, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Center, Child = VStack(1, _previewChapter, _previewTime) };
        _preview = new Border { Width = 176, IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            Child = VStack(6, _thumbBox, caption) };
        _overlay.Children.Add(_preview);

        // Layout works from ActualWidth, so it has to run again on every resize.
        SizeChanged += (_, _) => Layout();

        // マウス操作
        PointerMoved += (_, e) =>
        {
            // Clamping keeps every position derived from x within 0 to duration.
            double x = Math.Clamp(e.GetCurrentPoint(this).Position.X, 0, ActualWidth);
            _hoverX = x;
            if (_scrub is not null) Dragged(x);     // ドラッグ中はリアルタイムに移動
            UpdateHover();
            Layout();
        };
        PointerExited += (_, _) =>
        {
            // During a drag, leaving the bar keeps the hover and preview state; pointer capture
            // still delivers the release.
            if (_scrub is not null) return;
            _hoverX = null; UpdateHover(); Layout();
        };
        PointerPressed += (_, e) =>
        {
            if (!_canSeek || _duration <= 0) return;
            // A drag only starts if capture succeeds, so release and capture-loss events reach
            // this control.
            if (!CapturePointer(e.Pointer)) return;
            e.Handled = true;
            Dragged(Math.Clamp(e.GetCurrentPoint(this).Position.X, 0, ActualWidth));
        };
        // EndScrub returns at once when no scrub is active, so whichever of these two events comes
        // second does nothing.
        PointerReleased += (_, e) => EndScrub();
        PointerCaptureLost += (_, _) => EndScrub();
    }

    /// <summary>ドラッグ中はその位置へスクラブ、間隔を空けて実際のシークも行う。</summary>
    private void Dragged(double x)
    {
        if (_duration <= 0 || !_canSeek) return;
        _hoverX = x;
        // For example, width 400, x 100 and duration 600 give 150 s; Math.Max(1, ...) prevents a
        // division by zero at zero width.
        double pos = x / Math.Max(1, ActualWidth) * _duration;
        bool first = _scrub is null;
        _scrub = pos;
        if (first) Scrubbing?.Invoke(pos);                 // ドラッグ開始(再生中止の合図)
        Thumbnailer?.Invoke()?.Request(pos);                // 先読みも並行
        long now = Environment.TickCount64;
        // Intermediate seeks go out at most once per 200 ms; EndScrub always sends the final
        // position.
        if (now - _lastLiveSeek > 200) { _lastLiveSeek = now; Seek?.Invoke(pos); }   // ライブ移動
        UpdateHover();
        Layout();
    }

    private void EndScrub()
    {
        if (_scrub is not double pos) return;
        // _scrub is cleared before the capture is released, so if the release raises
        // PointerCaptureLost, the re-entry returns immediately.
        _scrub = null;
        ReleasePointerCaptures();
        Seek?.Invoke(pos);
        Scrubbing?.Invoke(null);
        UpdateHover();
        Layout();
    }

    public void SetState(double position, double? duration, (double?, double?) ab,
        IReadOnlyList<Chapter> chapters, bool canSeek, bool hasVideo, MediaTrack? video)
    {
        _position = position;
        // A null duration becomes 0, which disables pressing, the knob, the A-B range, the ticks
        // and the preview.
        _duration = duration ?? 0;
        _abPoints = ab;
        _canSeek = canSeek; _hasVideo = hasVideo;
        // For example, a 1920×1080 track gives 1080/1920 = 0.5625.
        if (video is not null && video.Width > 0 && video.Height > 0) _thumbAspect = (double)video.Height / video.Width;
        // Chapters are redrawn when a different list instance is passed, or when ticks are still
        // missing once the duration is known. Mutating the same list in place is not picked up.
        if (!ReferenceEquals(_chapters, chapters)
            || (_duration > 0 && chapters.Count > 1 && _chapterLayer.Children.Count == 0))
        { _chapters = chapters; DrawChapters(); }
        Layout();
    }

    /// <summary>抽出状況が更新されたらホバー中のサムネイルを引き直す。</summary>
    public void ThumbnailsChanged() => UpdateHover();

    private double _position, _duration;
    private (double?, double?) _abPoints;
    private bool _hasVideo;
    private double? _hoverX;
    private double? _scrub;          // ドラッグ中の位置。null=通常
    private long _lastLiveSeek;

    private void DrawChapters()
    {
        _chapterLayer.Children.Clear();
        // The first chapter gets no tick; each later chapter's tick stores its start in Tag, and
        // Layout reads that value to position it.
        if (_duration <= 0 || _chapters.Count < 2) return;
        foreach (var ch in _chapters.Skip(1))
        {
            var tick = new Rectangle { Width = 2, Height = 8, Fill = PW.Black(0.85) };
            tick.Tag = ch.Start;
            _chapterLayer.Children.Add(tick);
        }
    }

    private void Layout()
    {
        double w = ActualWidth, h = ActualHeight;
        bool focused = _hoverX is not null || _scrub is not null;
        // Hovering or dragging counts as focused and thickens the track from 4 to 6.
        int trackH = focused ? 6 : 4;
        _track.Height = _hoverFill.Height = _played.Height = trackH;
        // ドラッグ中はツマミの位置を再生位置ではなく掴んでいる位置に合わせる
        double pos = _scrub ?? _position;
        double frac = _duration > 0 ? Math.Clamp(pos / _duration, 0, 1) : 0;
        _played.Width = Math.Max(0, w * frac);
        _hoverFill.Width = _hoverX is { } hx && _duration > 0 ? hx : 0;
        _knob.Opacity = focused && _duration > 0 ? 1 : 0;
        // The knob is 14 wide, so subtracting 7 centres it on the played end; for example, w 400
        // and frac 0.5 give X 193.
        _knob.RenderTransform = new Microsoft.UI.Xaml.Media.TranslateTransform { X = w * frac - 7 };

        if (_duration > 0 && _abPoints.Item1 is { } a)
        {
            // With only A set, b equals a, and the range shrinks to a 2 px marker.
            double b = _abPoints.Item2 ?? a;
            _ab.Visibility = Visibility.Visible;
            // For example, a 60, b 120, duration 600 and w 400 give a width of 40 starting at a
            // margin of 40.
            _ab.Width = Math.Max(2, (b - a) / _duration * w);
            _ab.Height = focused ? 10 : 8;
            _ab.Margin = new(a / _duration * w, 0, 0, 0);
        }
        else _ab.Visibility = Visibility.Collapsed;

        foreach (var tick in _chapterLayer.Children.OfType<Rectangle>())
        {
            if (tick.Tag is not double s || _duration <= 0) continue;
            tick.Height = focused ? 8 : 6;
            // Subtracting 1 centres the 2 px tick on its start time.
            Canvas.SetLeft(tick, s / _duration * w - 1);
            Canvas.SetTop(tick, (h - tick.Height) / 2);
        }
    }

    private void UpdateHover()
    {
        // If the pointer left during a drag, the scrub position is converted back to an x
        // coordinate so the preview follows the knob.
        double? hx = _hoverX ?? (_scrub is double sc && _duration > 0 ? sc / _duration * ActualWidth : null);
        // A null XamlRoot means the overlay is not in a live visual tree, so nothing is shown.
        if (hx is null || _duration <= 0 || ActualWidth <= 0 || _overlay.XamlRoot is null)
        { _preview.Visibility = Visibility.Collapsed; return; }
        double t = hx.Value / ActualWidth * _duration;

        var thumbr = Thumbnailer?.Invoke();
        if (_scrub is null) thumbr?.Request(t);      // スクラブ中は Request(scrub) 済み
        // This picks the last chapter in list order whose start is at or before t.
        var ch = _chapters.LastOrDefault(c => c.Start <= t);
        _previewChapter.Text = ch is not null && _chapters.Count > 1 ? ch.Name : "";
        _previewChapter.Visibility = _previewChapter.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _previewTime.Text = Format.Duration(t);

        bool hasThumb = _hasVideo && thumbr is not null;
        _thumbBox.Visibility = hasThumb ? Visibility.Visible : Visibility.Collapsed;
        if (hasThumb)
        {
            // The height is clamped to 60–176; 16:9 gives 176 × 0.5625 = 99.
            _thumbBox.Height = Math.Clamp(176 * _thumbAspect, 60, 176);
            // A null result means no image is ready yet, so the spinner shows in its place.
            byte[]? jpg = thumbr!.ImageNear(t);
            _thumb.Source = jpg is null ? null : ImageBytes.Get(jpg);
            _thumbSpinner.IsActive = jpg is null;        // 抽出中だけ回す
            _thumbSpinner.Visibility = jpg is null ? Visibility.Visible : Visibility.Collapsed;
        }
        _preview.Visibility = Visibility.Visible;

        // バー上の位置(オーバーレイ座標)に合わせて横方向に収める
        try
        {
            // Any exception while mapping into overlay coordinates or measuring hides the preview
            // instead.
            var origin = TransformToVisual(_overlay).TransformPoint(new Windows.Foundation.Point(0, 0));
            // Measures the card with its new content before ActualHeight is read; if the height is
            // still 0, an estimate is used.
            _preview.UpdateLayout();
            const double pw = 176;
            double ph = _preview.ActualHeight > 0 ? _preview.ActualHeight : (hasThumb ? _thumbBox.Height + 40 : 36);
            // Centres the card on the pointer and keeps it 4 px inside the overlay; Math.Max keeps
            // the range valid when the overlay is narrower than the card.
            double left = Math.Clamp(origin.X + hx.Value - pw / 2, 4, Math.Max(4, _overlay.ActualWidth - pw - 4));
            Canvas.SetLeft(_preview, left);
            // Places the card 10 px above the top of the bar.
            Canvas.SetTop(_preview, origin.Y - ph - 10);
        }
        catch { _preview.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Clears only the hover state; an active scrub in _scrub is left as it is.
    /// </summary>
    public void HidePreview() { _hoverX = null; _preview.Visibility = Visibility.Collapsed; Layout(); }
}
