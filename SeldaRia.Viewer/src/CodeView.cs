using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using SeldaRia.UI;
using Brush = Microsoft.UI.Xaml.Media.Brush;

namespace SeldaRia.Viewer;

/// <summary>
/// Virtualized source view: only visible rows are materialized (a fixed pool), so tens of
/// thousands of lines cost the same as a hundred. Rather than rendering the whole logical line,
/// rows are independent segments: real lines are cut at word boundaries when wrapping is on
/// (or hard-split at a cap when it's off), so a minified one-line file becomes many scrollable
/// segments instead of one wall. Rows have a fixed height and line numbers sit only in the
/// leading gutter.
/// </summary>
public sealed class CodeView : UserControl
{
    /// <summary>
    /// Longest segment when wrapping is off; longer lines are hard-split so no single row exceeds
    /// it.
    /// </summary>
    private const int MaxSegment = 4000;

    private readonly VirtualRows _rows;
    private TextLines _text;
    private readonly List<Grid> _elements = [];

    private int _builtLines;                 // real lines materialized into the tables below
    /// <summary>
    /// These three tables stay the same length and ordered by line; FirstRowOf relies on _rowLine
    /// never decreasing.
    /// </summary>
    private readonly List<int> _rowLine = [];// visual row → real line,
    private readonly List<int> _rowStart = []; // column where this segment starts,
    private readonly List<int> _rowLen = [];   // and its length (excluding the '\n')
    private bool _wrap;
    private int _wrapCols;
    /// <summary>
    /// Debounces resizes: each width change restarts the timer, so a drag triggers one Rebuild 150
    /// ms after it stops.
    /// </summary>
    private readonly DispatcherTimer _rewrap = new() { Interval = TimeSpan.FromMilliseconds(150) };

    private bool _lineNumbers = true;
    private double _fontSize = 13, _charWidth = 7.8, _gutterWidth = 48;

    private List<TextMatch> _matches = [];
    private Dictionary<int, List<int>> _matchesByLine = [];
    private int _current = -1;
    private readonly Brush _gutterBrush = Theme.Brush(Theme.MutedColor, .55);
    private readonly Brush _gutterCurrent = Theme.Accent;
    private readonly Brush _currentLineBg = Theme.Brush(0xFFFFFF, .035);
    private readonly Brush _selectedBg = Theme.Brush(Theme.AccentColor, .22);

    private int _cursorLine, _cursorCol;           // 0-based; Col is character, not virtual column
    private int? _selAnchor;                       // line anchor of a selection
    private int _selEnd;
    public event Action? CursorChanged;

    public CodeView(TextLines text, bool wrap = false)
    {
        _text = text;
        _wrap = wrap;

        _rows = new VirtualRows(rowHeight: 20, pad: 6)
        {
            CreateRow = CreateRow,
            BindRow = BindRow,
            CaptureAt = x => x < _gutterWidth,  // a press on the gutter is a line gesture, not caret
        };
        _rows.RowPressed += OnPressed;
        _rows.RowDragged += OnDragged;
        _rows.KeyDown += OnKey;
        _rows.SizeChanged += (_, e) =>
        {
            // Only wrapped text depends on width; changes under a pixel are ignored to avoid
            // rebuilds from rounding.
            if (_wrap && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
            { _rewrap.Stop(); _rewrap.Start(); }
        };
        // Stopping first makes the timer one-shot.
        _rewrap.Tick += (_, _) => { _rewrap.Stop(); Rebuild(); };
        Content = _rows;
        ApplyFont();
        Unloaded += (_, _) => _rewrap.Stop();
        // Rebuild runs on Loaded because the viewport width used for wrap columns is not known
        // before layout.
        Loaded += (_, _) => Rebuild();
    }

    public TextLines Text => _text;
    public int CursorLine => _cursorLine;
    public int CursorColumn => _cursorCol;
    /// <summary>
    /// A selection of a single line still counts as 1; no anchor means 0.
    /// </summary>
    public int SelectedLineCount => _selAnchor is { } a ? Math.Abs(_selEnd - a) + 1 : 0;

    public bool Wrap
    {
        get => _wrap;
        set { if (_wrap == value) return; _wrap = value; Rebuild(); }
    }

    public bool ShowLineNumbers
    {
        get => _lineNumbers;
        // The gutter width changes with visibility, so existing rows are resized as well as
        // rebound.
        set { _lineNumbers = value; if (_wrap) Rebuild(); else UpdateGutter(); _rows.Refresh(); }
    }

    public double CodeFontSize
    {
        get => _fontSize;
        set
        {
            // Values within 0.01 of the current size are ignored, so tiny slider jitter doesn't
            // rebuild every row.
            var v = Math.Clamp(value, 8, 40);
            if (Math.Abs(v - _fontSize) < .01) return;
            _fontSize = v;
            ApplyFont();
            Rebuild();  // width (and so wrap cuts) change with the glyphs
        }
    }

    public void SetText(TextLines text)
    {
        _text = text;
        _matches = [];
        _matchesByLine = [];
        _current = -1;
        _cursorLine = _cursorCol = 0;
        _selAnchor = null;
        Rebuild();
        _rows.ScrollTo(0);
    }

    /// <summary>Measures one cell of the mono font and sizes rows to whole pixels.</summary>
    private void ApplyFont()
    {
        // Forty glyphs are measured and averaged, e.g. 312 px wide gives a 7.8 px cell; under 40
        // px the old width is kept.
        var probe = new TextBlock { FontFamily = VUi.Mono, FontSize = _fontSize, Text = new string('0', 40) };
        probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        if (probe.DesiredSize.Width > 40) _charWidth = probe.DesiredSize.Width / 40;
        // Row height is 1.6 times the font, rounded up, e.g. 13 pt gives ceil(20.8) = 21 px.
        _rows.SetRowHeight(Math.Ceiling(_fontSize * 1.6));
        foreach (var g in _elements)
        {
            ((TextBlock)g.Children[0]).FontSize = Math.Max(8, _fontSize - 1.5);
            ((TextBlock)g.Children[1]).FontSize = _fontSize;
        }
    }

    private void UpdateGutter()
    {
        // At least three digits are reserved, so short files don't give a gutter narrower than 999
        // would need.
        var digits = Math.Max(3, _text.Count.ToString().Length);
        // With numbers, e.g. 5 digits at 7.8 px: ceil(5·7.8·.92 + 26) = 62 px; without, a fixed 12
        // px margin.
        _gutterWidth = _lineNumbers ? Math.Ceiling(digits * _charWidth * .92 + 26) : 12;
        foreach (var g in _elements)
        {
            g.ColumnDefinitions[0].Width = new GridLength(_gutterWidth);
            ((TextBlock)g.Children[0]).Visibility = _lineNumbers ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Splits every line into its visual rows.</summary>
    public void Rebuild()
    {
        _rowLine.Clear(); _rowStart.Clear(); _rowLen.Clear();
        _builtLines = 0;
        UpdateGutter();
        // Wrap width in cells after gutter and 16 px padding, never below 20; a zero char width is
        // guarded against by the divisor floor.
        _wrapCols = Math.Max(20, (int)((_rows.ViewportWidth - _gutterWidth - 16) / Math.Max(1, _charWidth)));
        BuildFrom(0);
        Finish(keepTop: false);
    }

    /// <summary>The text grew at its end: only the last built line (which may have grown) and
    /// the new lines are re-split, keeping the scroll position. When the gutter width changed,
    /// the visible rows are refreshed.</summary>
    public void Appended()
    {
        // The last built line is re-split too, because appended text may have extended it.
        var from = Math.Max(0, _builtLines - 1);
        var firstRow = _rowLine.Count;
        while (firstRow > 0 && _rowLine[firstRow - 1] >= from) firstRow--;
        _rowLine.RemoveRange(firstRow, _rowLine.Count - firstRow);
        _rowStart.RemoveRange(firstRow, _rowStart.Count - firstRow);
        _rowLen.RemoveRange(firstRow, _rowLen.Count - firstRow);
        var oldGutter = _gutterWidth;
        UpdateGutter();
        BuildFrom(from);
        Finish(keepTop: true);
        // Rows already bound keep their old gutter column until refreshed.
        if (Math.Abs(oldGutter - _gutterWidth) > .5) _rows.Refresh();
    }

    private void BuildFrom(int from)
    {
        // The wrap cap is 20 columns or more, matching the floor applied in Rebuild.
        var cap = _wrap ? Math.Max(20, _wrapCols) : MaxSegment;
        for (var i = from; i < _text.Count; i++)
        {
            var line = _text[i];
            if (line.Length <= cap)
            {
                _rowLine.Add(i); _rowStart.Add(0); _rowLen.Add(line.Length);
                continue;
            }
            var start = 0;
            while (start < line.Length)
            {
                var len = Math.Min(cap, line.Length - start);
                if (_wrap && start + len < line.Length)
                {
                    // Cut after the last space so words stay whole; if there is none in this
                    // stretch, hard-cut (a single long token has to be split somewhere).
                    var cut = line.LastIndexOf(' ', start + len - 1, len);
                    // A space in the first half is ignored so a row never shrinks below half the
                    // cap; the space stays on the earlier row.
                    if (cut > start + len / 2) len = cut - start + 1;
                }
                _rowLine.Add(i); _rowStart.Add(start); _rowLen.Add(len);
                start += len;
            }
        }
        _builtLines = _text.Count;
    }

    private void Finish(bool keepTop)
    {
        // Horizontal extent: the longest possible segment (the cap when hard-splitting
        // a minified line, so it can still never be unscrollable).
        var maxSeg = Math.Min(_text.MaxLength, MaxSegment);
        // Wrapped text needs no horizontal scroll, so its content width is 0.
        _rows.ContentWidth = _wrap ? 0 : _gutterWidth + 16 + ExpandedWidth(maxSeg) * _charWidth;
        _rows.SetRowCount(_rowLine.Count, keepTop);
    }

    /// <summary>Columns allowed for a span, with headroom for expanded tabs.</summary>
    private static int ExpandedWidth(int cols) => cols + cols / 8;

    /// <summary>First visual row showing <paramref name="line"/> (binary search over the rows).</summary>
    private int FirstRowOf(int line)
    {
        int lo = 0, hi = _rowLine.Count - 1, at = -1;
        // The first row whose line is >= line is then the line's first segment.
        while (lo <= hi)
        {
            var m = (lo + hi) / 2;
            if (_rowLine[m] >= line) { at = m; hi = m - 1; }
            else lo = m + 1;
        }
        // A line beyond the last built row maps to the last row, or 0 when there are no rows.
        return at >= 0 ? at : Math.Max(0, _rowLine.Count - 1);
    }

    /// <summary>Visual row containing a character column: the last segment of the line that
    /// starts at or before the column.</summary>
    private int RowOf(int line, int col)
    {
        var r = FirstRowOf(line);
        while (r + 1 < _rowLine.Count && _rowLine[r + 1] == line && _rowStart[r + 1] <= col) r++;
        return r;
    }

    private FrameworkElement CreateRow()
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_gutterWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new TextBlock
        {
            FontFamily = VUi.Mono, FontSize = Math.Max(8, _fontSize - 1.5), Foreground = _gutterBrush,
            TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0, 0, 14, 0),
            Visibility = _lineNumbers ? Visibility.Visible : Visibility.Collapsed
        });
        var code = new TextBlock
        {
        FontFamily = VUi.Mono, FontSize = _fontSize, Foreground = Theme.Text,
        VerticalAlignment = VerticalAlignment.Center, IsTextSelectionEnabled = true,
        TextWrapping = TextWrapping.NoWrap,
        SelectionHighlightColor = new SolidColorBrush(Theme.Hex(0xFF5708, 0.45)),
        };
        Grid.SetColumn(code, 1);
        g.Children.Add(code);
        _elements.Add(g);
        return g;
    }

    /// <summary>
    /// Rows are pooled, so every bind clears inlines and highlighters left by the previous row
    /// shown.
    /// </summary>
    private void BindRow(FrameworkElement el, long r)
    {
        var g = (Grid)el;
        var number = (TextBlock)g.Children[0];
        var code = (TextBlock)g.Children[1];
        code.Inlines.Clear();
        code.TextHighlighters.Clear();

        // Out-of-range rows from the pool are shown blank.
        if (r < 0 || r >= _rowLine.Count)
        {
            number.Text = "";
            g.Background = null;
            return;
        }

        var line = _rowLine[(int)r];
        var start = _rowStart[(int)r];
        var len = _rowLen[(int)r];

        var value = _text[line];
        if (start + len > value.Length) len = Math.Max(0, value.Length - start);  // belt-and-braces
        // Only the first segment of a line shows its number.
        number.Text = start == 0 ? (line + 1).ToString() : "";  // continuations have no number
        number.Foreground = line == _cursorLine ? _gutterCurrent : _gutterBrush;
        g.Background = _selAnchor is { } sa && line >= Math.Min(sa, _selEnd) && line <= Math.Max(sa, _selEnd) ? _selectedBg
                     : line == _cursorLine ? _currentLineBg : null;

        var seg = value.AsSpan(start, len);
        // Tabs expand to 4-wide tab stops. Tokens and matches sit at character columns of
        // the segment; `map` translates such a column into its position in the painted
        // text (and map[len] is its width).
        int[]? map = null;
        // Clamped so token or match ends past the segment map to its painted width.
        int vc(int i) => map is null ? i : map[Math.Clamp(i, 0, len)];
        string painted;
        if (seg.IndexOf('\t') >= 0)
        {
            map = new int[len + 1];
            var sb = new System.Text.StringBuilder(len + 16);
            for (var k = 0; k < len; k++)
            {
                map[k] = sb.Length;
                // Tab stops are counted from the segment start, e.g. "ab\t" paints "ab" plus two
                // spaces.
                if (seg[k] == '\t') sb.Append(' ', 4 - sb.Length % 4);
                else sb.Append(seg[k]);
            }
            map[len] = sb.Length;
            painted = sb.ToString();
        }
        else painted = seg.ToString();

        var tokenAt = 0;
        foreach (var t in _text.Tokens(line))
        {
            if (t.Kind == TokenKind.Plain) continue;
            // Tokens are in line columns; shifting by start makes them segment-relative, and
            // tokenAt stops overlaps repainting text.
            var shown = Math.Max(t.Start - start, tokenAt);
            var end = Math.Min(t.Start + t.Length - start, len);
            if (end <= shown) continue;
            if (shown > tokenAt)
                code.Inlines.Add(new Run { Text = painted[vc(tokenAt)..vc(shown)] });
            code.Inlines.Add(new Run { Text = painted[vc(shown)..vc(end)], Foreground = VColors.Token(t.Kind) });
            tokenAt = end;
        }

        // An empty segment still gets one empty run.
        if (tokenAt < len || len == 0)
            code.Inlines.Add(new Run { Text = painted[vc(tokenAt)..] });

        if (!_matchesByLine.TryGetValue(line, out var hits)) return;
        TextHighlighter? back = null, front = null;
        // Matches sit in character columns of the real (unexpanded) line; translate into the
        // painted columns through the tab map, or any match after a tab paints at the wrong column.
        foreach (var i in hits)
        {
            var m = _matches[i];
            var a = Math.Max(m.Column, start) - start;
            var b = Math.Min(m.Column + m.Length, start + len) - start;
            if (b <= a) continue;
            var range = new TextRange { StartIndex = vc(a), Length = vc(b) - vc(a) };
            // The current match gets its own highlighter, added last so it paints over the others.
            if (i == _current)
                (front ??= new TextHighlighter
                {
                    Background = new SolidColorBrush(VColors.CurrentMatchColor), Foreground = Theme.White
                }).Ranges.Add(range);
            else
                (back ??= new TextHighlighter { Background = new SolidColorBrush(VColors.MatchColor) })
                .Ranges.Add(range);
        }
        if (back is not null) code.TextHighlighters.Add(back);
        if (front is not null) code.TextHighlighters.Add(front);
    }

    private void OnPressed(long row, double x, PointerRoutedEventArgs e)
    {
        if (row < 0 || row >= _rowLine.Count) return;
        var line = _rowLine[(int)row];
        if (x < _gutterWidth)
        {
            // Shift extends an existing gutter selection; otherwise the press starts a new one.
            if (Keys.Shift && _selAnchor is not null) _selEnd = line;
            else { _selAnchor = line; _selEnd = line; }
        }
        else
        {
            _selAnchor = null;   // caret move, no selection
            // The column is the segment's start plus the click's offset in whole character cells.
            _cursorCol = _rowStart[(int)row] + Math.Max(0, (int)((x - _gutterWidth) / _charWidth));
        }
        _cursorLine = line;
        _rows.Refresh();
        CursorChanged?.Invoke();
    }

    private void OnDragged(long row, double x, PointerRoutedEventArgs e)
    {
        if (_selAnchor is null || _rowLine.Count == 0) return;
        // Drags past either end clamp to the first or last row.
        _selEnd = _rowLine[(int)Math.Clamp(row, 0, _rowLine.Count - 1)];
        _cursorLine = _selEnd;
        _rows.Refresh();
        CursorChanged?.Invoke();
    }

    /// <summary>Copy and select-all; the scroll surface handles the other keys.</summary>
    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        var ctrl = Keys.Ctrl;
        if (ctrl && e.Key == VirtualKey.C && _selAnchor is not null)
        {
            CopySelection();
            e.Handled = true;
        }
        else if (ctrl && e.Key == VirtualKey.A)
        {
            _selAnchor = 0;
            // Max keeps the end at 0 for empty text.
            _selEnd = Math.Max(0, _text.Count - 1);
            _rows.Refresh();
            CursorChanged?.Invoke();
            e.Handled = true;
        }
        else if (_rows.ScrollKey(e.Key, ctrl)) e.Handled = true;
    }

    public bool CopySelection()
    {
        if (_selAnchor is not { } a) return false;
        var lo = Math.Min(a, _selEnd);
        var hi = Math.Max(a, _selEnd);
        Shell.CopyText(_text.Join(lo, hi));
        return true;
    }

    /// <summary>Reveal a 1-based line at its first segment, scrolled to the left edge, and
    /// select it.</summary>
    public void GoToLine(int oneBased)
    {
        if (_text.Count == 0) return;
        var i = Math.Clamp(oneBased - 1, 0, _text.Count - 1);
        _cursorLine = i;
        _cursorCol = 0;
        _selAnchor = i; _selEnd = i;
        _rows.Reveal(FirstRowOf(i));
        // Scrolls horizontally back to the left edge so the start of the line is visible.
        _rows.RevealX(0, 1);
        _rows.Refresh();
        CursorChanged?.Invoke();
    }

    public void ScrollToTop() => _rows.ScrollTo(0);
    public void ScrollToEnd() => _rows.ScrollTo(_rowLine.Count);
    public void FocusView() => _rows.Focus(FocusState.Programmatic);

    public int MatchCount => _matches.Count;
    public int CurrentMatch => _current;

    public async Task<int> FindAsync(string query, bool caseSensitive, bool regex, CancellationToken ct)
    {
        var snapshot = _text.Snapshot();
        // Searches a snapshot off the UI thread, capped at 20000 matches, so appends during the
        // search don't disturb it.
        var results = await Task.Run(() => TextSearch.Find(snapshot, query, caseSensitive, regex, ct, 20000), ct);
        // A cancelled search keeps the previous results.
        if (ct.IsCancellationRequested) return _matches.Count;

        _matches = results;
        _matchesByLine = [];
        for (var i = 0; i < results.Count; i++)
        {
            if (!_matchesByLine.TryGetValue(results[i].Line, out var list))
                _matchesByLine[results[i].Line] = list = [];
            list.Add(i);
        }

        // Start at the first match at or after the cursor.
        _current = results.Count == 0
            ? -1
            : Math.Max(0, results.FindIndex(m => m.Line > _cursorLine || m.Line == _cursorLine && m.Column >= _cursorCol));
        if (_current >= 0) ShowCurrent();
        else _rows.Refresh();
        return results.Count;
    }

    public void StepMatch(int delta)
    {
        if (_matches.Count == 0) return;
        // Double modulo keeps the index non-negative, e.g. from 0 with delta -1 over 5 matches
        // gives 4.
        _current = ((_current + delta) % _matches.Count + _matches.Count) % _matches.Count;
        ShowCurrent();
    }

    private void ShowCurrent()
    {
        var m = _matches[_current];
        _cursorLine = m.Line;
        _cursorCol = m.Column;
        var r = RowOf(m.Line, m.Column);
        _rows.Reveal(r);
        if (!_wrap)
            // horizontal position from the match's column within the segment holding it
            _rows.RevealX(_gutterWidth + (m.Column - _rowStart[r]) * _charWidth, m.Length * _charWidth);
        _rows.Refresh();
        CursorChanged?.Invoke();
    }

    public void ClearFind()
    {
        _matches = [];
        _matchesByLine = [];
        _current = -1;
        _rows.Refresh();
    }
}
