/*
 * Shows a long list of rows by reusing a small pool of elements made by CreateRow. The elements
 * sit at fixed slots on a Canvas inside a clipped viewport, and BindRow rebinds them to the rows
 * starting at _top. Wheel, keys, edge-drag and both ScrollBars all go through SetTop or
 * SetHorizontal, which clamp the offset, rebind or shift the pooled rows and raise Scrolled or
 * HorizontalScrolled. SyncBars writes the offsets back into the bars under _syncing, so the bars'
 * ValueChanged handlers don't feed them back in. Relayout runs on each resize: it grows the pool,
 * places the rows, then resyncs the bars and rebinds. Pointer input is mapped to a row index and
 * content x by Hit.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace SeldaRia.Viewer;

/// <summary>
/// A row viewport whose scrolling is driven by a BOUNDED scrollbar rather than derived from the
/// wheel's delta alone.
///
/// Bound extent is the contract -- and it is vbar.Maximum, always RowCount-VisibleRows, so there is
/// ONE source of extent and the bar, the cells and the viewport-derived page size cannot differ.
///
/// Rows are pooled: a 62k-row archive costs VisibleRows+1 elements, not 62k.
/// </summary>
public sealed class VirtualRows : UserControl
{
    public double RowHeight { get; private set; } = 24;
    public double TopPadding { get; }
    public Func<FrameworkElement>? CreateRow { get; set; }
    public Action<FrameworkElement, long>? BindRow { get; set; }
    public event Action? Scrolled;
    public event Action<long, double, PointerRoutedEventArgs>? RowPressed, RowDragged, RowReleased;
    /// <summary>
    /// Receives the content x of a left press. Returning false skips focus and pointer capture, so
    /// RowPressed still fires but no RowDragged or RowReleased follow.
    /// </summary>
    public Func<double, bool>? CaptureAt { get; set; } = _ => true;
    public event Action<double>? HorizontalScrolled;

    public void SetRowHeight(double height)
    {
        // The floor of 8 keeps the divisions in VisibleRows and Relayout bounded. Relayout then
        // re-spaces every pooled row at the new pitch.
        RowHeight = Math.Max(8, height);
        Relayout();
    }

    private readonly Grid _grid;
    private readonly Grid _viewport;
    private readonly Canvas _canvas;
    private readonly ScrollBar _vbar, _hbar;
    private readonly RectangleGeometry _clip;
    private readonly List<FrameworkElement> _pool = [];
    /// <summary>
    /// _top is the row bound to the first pooled element and is kept within 0..MaxTop.
    /// </summary>
    private long _rowCount, _top;
    private double _hOffset, _contentWidth;
    /// <summary>
    /// Holds the fractional rows left over from wheel deltas, with their sign.
    /// </summary>
    private double _wheelAccumulator;
    /// <summary>
    /// _syncing mutes the bars' ValueChanged handlers while code sets their Value. _capturing stays
    /// true from a captured press until release or capture loss.
    /// </summary>
    private bool _syncing, _capturing;

    public long RowCount => _rowCount;
    public long TopRow => _top;
    /// <summary>
    /// Truncation leaves out a partial bottom row. Example: height 500, TopPadding 20, RowHeight 24
    /// gives 480/24 = 20. The floor of 1 covers a viewport not yet measured.
    /// </summary>
    public int VisibleRows => Math.Max(1, (int)((_viewport.ActualHeight - TopPadding) / RowHeight));
    public double ViewportWidth => _viewport.ActualWidth;
    public double HorizontalOffset => _hOffset;

    /// Extent of the widest row. Zero means everything fits and the bar hides.
    public double ContentWidth
    {
        get => _contentWidth;
        set
        {
            _contentWidth = value;
            SyncBars();
            // Reapplies RowWidth, which is at least the viewport width, to every pooled row.
            foreach (var row in _pool) row.Width = RowWidth;   // a pooled Canvas child won't widen itself
        }
    }
    /// A row fills past its content so the row TINT spans the viewport; the horizontal extent is still
    /// ContentWidth, so the bar keeps its travel range. One width for every pooled row -- a scrolled-away
    /// row must still come back right.
    private double RowWidth => Math.Max(_viewport.ActualWidth, _contentWidth);

    public VirtualRows(double rowHeight = 24, double pad = 0)
    {
        RowHeight = rowHeight;
        TopPadding = pad;
        var lookup = Application.Current?.Resources;
        Brush Theme(string key, string fallback) => lookup?.TryGetValue(key, out var v) == true && v is Brush b ? b : SeldaRia.UI.Theme.Brush(Convert.ToUInt32(fallback.TrimStart('#'), 16));

        _grid = new Grid { Background = Theme("TreeBackground", "#202428"), RowSpacing = 0 };
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _clip = new RectangleGeometry();
        _viewport = new Grid { Background = new SolidColorBrush(Colors.Transparent), Clip = _clip, IsTabStop = false };
        _canvas = new Canvas();
        _viewport.Children.Add(_canvas);
        _grid.Children.Add(_viewport);

        // Horizontal scrollbar bound to _hOffset, shown only when rows are wider than the viewport.
        _hbar = new ScrollBar { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetRow(_hbar, 1); Grid.SetColumn(_hbar, 0); Grid.SetColumnSpan(_hbar, 2);
        _hbar.ValueChanged += (_, e) => { if (!_syncing) SetHorizontal(e.NewValue); };
        _grid.Children.Add(_hbar);

        _vbar = new ScrollBar { Orientation = Orientation.Vertical, IsTabStop = false, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Right };

        _viewport.PointerWheelChanged += OnWheel;
        _viewport.PointerPressed += OnPressed;
        _viewport.PointerMoved += OnMoved;
        _viewport.PointerReleased += OnReleased;
        // Losing capture without a release ends the drag, so OnMoved stops autoscrolling.
        _viewport.PointerCaptureLost += (_, _) => _capturing = false;
        _viewport.SizeChanged += (_, _) => Relayout();

        // Rounds the bar's double value to a row. fromBar=true skips SyncBars so the thumb under
        // the pointer is not rewritten.
        _vbar.ValueChanged += (_, e) => { if (!_syncing) SetTop((long)Math.Round(e.NewValue), true); };
        Grid.SetColumn(_vbar, 1);
        _grid.Children.Add(_vbar);

        Content = _grid;
    }

    // ---- public: rows ------------------------------------------------------

    public void SetRowCount(long count, bool keepTop = true)
    {
        _rowCount = Math.Max(0, count);
        // keepTop=false resets to the start. Either way the top is clamped to the new MaxTop.
        // Example: top 90, count cut to 50 with 20 visible, gives top 30.
        var top = keepTop ? _top : 0L;
        _top = Math.Clamp(top, 0, MaxTop);
        SyncBars();
        Refresh();
    }

    /// <summary>
    /// The top of the last full page. Example: 62 rows with 20 visible gives 42.
    /// </summary>
    private long MaxTop => Math.Max(0, _rowCount - VisibleRows);

    public void ScrollTo(long row) => SetTop(row, false);

    public void Reveal(long row)
    {
        // Places an off-screen row a third of the way down. Example: row 500 with 21 visible gives
        // top 493.
        if (row < _top || row >= _top + VisibleRows)
            SetTop(row - VisibleRows / 3, false);
    }

    public void RevealX(double x, double width)
    {
        var visible = _viewport.ActualWidth;
        // Leaves a 40-pixel margin on the side the target is scrolled in from.
        if (x < _hOffset) SetHorizontal(Math.Max(0, x - 40));
        else if (x + width > _hOffset + visible) SetHorizontal(x + width - visible + 40);
    }

    private void SetTop(long row, bool fromBar)
    {
        var clamped = Math.Clamp(row, 0, MaxTop);
        // Code-driven calls with an unchanged top still resync the bars and rebind, but only an
        // actual move raises Scrolled.
        if (clamped == _top && fromBar) return;
        var moved = clamped != _top;
        _top = clamped;
        if (!fromBar) SyncBars();
        Refresh();
        if (moved) Scrolled?.Invoke();
    }

    private void SetHorizontal(double x)
    {
        var maxH = Math.Max(0, _contentWidth - _viewport.ActualWidth);
        _hOffset = Math.Clamp(x, 0, maxH);
        // The rows are moved left by the offset; the canvas itself stays put.
        foreach (var row in _pool) Canvas.SetLeft(row, -_hOffset);
        // Setting Value inside _syncing keeps the bar's handler from calling SetHorizontal again.
        _syncing = true; _hbar.Value = _hOffset; _syncing = false;
        HorizontalScrolled?.Invoke(_hOffset);
    }

    private void SyncBars()
    {
        _syncing = true;
        var visible = VisibleRows;
        // The thumb travels with _top, bounded and unreversed (value maps to top directly).
        _vbar.Minimum = 0;
        // Maximum equals MaxTop, so the bar's value is the top row itself.
        _vbar.Maximum = Math.Max(0, _rowCount - visible);
        _vbar.ViewportSize = visible;
        // Paging by visible-1 keeps one row of overlap, matching PageUp and PageDown.
        _vbar.LargeChange = Math.Max(1, visible - 1);
        _vbar.Value = _top;
        _vbar.Visibility = _rowCount > visible ? Visibility.Visible : Visibility.Collapsed;

        // bound horizontal extent. Same shape as the vertical bar.
        var viewW = _viewport.ActualWidth;
        var maxH = Math.Max(0, _contentWidth - viewW);
        _hbar.Minimum = 0;
        _hbar.Maximum = maxH;
        _hbar.ViewportSize = Math.Max(1, viewW);
        _hbar.LargeChange = Math.Max(20, viewW - 40);
        // The bar hides unless content overflows the viewport by more than one pixel.
        _hbar.Visibility = maxH > 1 ? Visibility.Visible : Visibility.Collapsed;
        // A wider viewport or narrower content can leave the offset past the new maximum. It is
        // pulled back, and the event is raised only after _syncing is cleared.
        var pulledBack = _hOffset > maxH;
        if (pulledBack)
        {
            _hOffset = maxH;
            foreach (var row in _pool) Canvas.SetLeft(row, -_hOffset);
        }
        _hbar.Value = _hOffset;
        _syncing = false;
        if (pulledBack) HorizontalScrolled?.Invoke(_hOffset);
    }

    // ---- pool / paint ------------------------------------------------------

    private void Relayout()
    {
        // the clip follows every resize so rows never show past the viewport's edge.
        _clip.Rect = new Windows.Foundation.Rect(0, 0, _viewport.ActualWidth, _viewport.ActualHeight);
        // The ceiling plus one covers a partly shown row at both ends. Example: height 490, pad
        // 10, row 24 gives ceil(20)+1 = 21. The pool never shrinks; surplus rows collapse.
        var need = (int)Math.Ceiling(Math.Max(0, _viewport.ActualHeight - TopPadding) / RowHeight) + 1;
        // With CreateRow unset, no rows are created.
        while (_pool.Count < need && CreateRow is not null)
        {
            var r = CreateRow();
            r.Height = RowHeight;
            _canvas.Children.Add(r);
            _pool.Add(r);
        }
        for (var i = 0; i < _pool.Count; i++)
        {
            var r = _pool[i];
            r.Height = RowHeight;
            r.Width = RowWidth;   // the tint spans the viewport, not the content
            // Slots are fixed: scrolling changes what is bound to them, not where they sit.
            Canvas.SetTop(r, TopPadding + i * RowHeight);
            Canvas.SetLeft(r, -_hOffset);
            r.Visibility = i < need ? Visibility.Visible : Visibility.Collapsed;
        }
        // A resize changes VisibleRows and so MaxTop, so the top is re-clamped before the bars are
        // synced.
        _top = Math.Clamp(_top, 0, MaxTop);
        SyncBars();
        Refresh();
    }

    public void Refresh()
    {
        if (BindRow is null) return;
        for (var i = 0; i < _pool.Count; i++)
        {
            var row = _top + i;
            // Slots past the last row get -1 so the binder can blank them.
            BindRow(_pool[i], row < _rowCount ? row : -1);
        }
    }

    // ---- input -------------------------------------------------------------

    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        var props = e.GetCurrentPoint(_viewport).Properties;
        var delta = props.MouseWheelDelta;
        // Ctrl+wheel is left unhandled; a horizontal wheel or Shift+wheel scrolls sideways.
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control)) return;
        if (props.IsHorizontalMouseWheel || e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift))
        {
            // A horizontal wheel's delta moves right as given; Shift plus a vertical wheel is
            // negated. A 120 notch moves 72 pixels.
            SetHorizontal(_hOffset + (props.IsHorizontalMouseWheel ? delta : -delta) * 0.6);
            e.Handled = true;
            return;
        }
        // Three rows per notch; the accumulator keeps fractional notches until they make a whole row.
        _wheelAccumulator -= delta / 120.0 * 3.0;
        // The cast truncates toward zero, so the remainder keeps its sign for the next event.
        var rows = (long)_wheelAccumulator;
        if (rows != 0) { _wheelAccumulator -= rows; SetTop(_top + rows, false); }
        e.Handled = true;
    }

    private (long, double) Hit(PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(_viewport).Position;   // relative to the viewport
        // Floor maps points above TopPadding to _top-1. The index is not checked against RowCount.
        // X is returned in content coordinates.
        var row = _top + (long)Math.Floor((p.Y - TopPadding) / RowHeight);
        return (row, p.X + _hOffset);
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // Presses with any button but the left are ignored.
        if (!e.GetCurrentPoint(_viewport).Properties.IsLeftButtonPressed) return;
        var (row, x) = Hit(e);
        if (CaptureAt(x))
        {
            Focus(FocusState.Programmatic);
            // _capturing records whether the capture actually took.
            _capturing = _viewport.CapturePointer(e.Pointer);
        }
        RowPressed?.Invoke(row, x, e);
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_capturing) return;
        var p = e.GetCurrentPoint(_viewport).Position;
        // Scrolls one row per move event while the pointer is within 6 pixels of the bottom or 2
        // pixels of the padding.
        if (p.Y > _viewport.ActualHeight - 6) SetTop(_top + 1, false);   // autoscroll at the lip
        else if (p.Y < TopPadding + 2) SetTop(_top - 1, false);
        // Hit runs after the autoscroll, so the row reflects the new top.
        var (row, x) = Hit(e);
        RowDragged?.Invoke(row, x, e);
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_capturing) return;
        _capturing = false;
        _viewport.ReleasePointerCapture(e.Pointer);
        var (row, x) = Hit(e);
        RowReleased?.Invoke(row, x, e);
    }

    public bool ScrollKey(VirtualKey key, bool ctrl)
    {
        switch (key)
        {
            case VirtualKey.Up:       SetTop(_top - 1, false); return true;
            case VirtualKey.Down:     SetTop(_top + 1, false); return true;
            case VirtualKey.PageUp:   SetTop(_top - VisibleRows + 1, false); return true;
            case VirtualKey.PageDown: SetTop(_top + VisibleRows - 1, false); return true;
            // Home without Ctrl goes to the left edge.
            case VirtualKey.Home:     if (ctrl) SetTop(0, false); else SetHorizontal(0); return true;
            // _rowCount is clamped to MaxTop. End without Ctrl falls through to return false,
            // leaving the key to the caller.
            case VirtualKey.End:      if (ctrl) { SetTop(_rowCount, false); return true; } break;
            case VirtualKey.Left:     SetHorizontal(_hOffset - 40); return true;
            case VirtualKey.Right:    SetHorizontal(_hOffset + 40); return true;
        }
        // Unlisted keys return false so the caller can handle them.
        return false;
    }
}
