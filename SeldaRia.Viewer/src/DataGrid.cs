/*
 * DataGrid shows tabular data through a VirtualRows host that creates row canvases on demand and
 * rebinds them while scrolling. Cell text comes from a caller-supplied function rather than stored
 * data. SetData stores the columns, widths and cell callback, then Layout computes cumulative
 * column offsets that header building, row binding, hit testing and resizing all share. The header
 * canvas is shifted by the horizontal scroll offset so it stays aligned with the rows. Pointer and
 * key handlers move the selected cell and rebind the visible rows, while a header click only
 * raises SortRequested for the caller to reorder the data and reload.
 */
using SeldaRia.Core;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;

namespace SeldaRia.Viewer;

/// <summary>Virtualized grid with header sort, resize, cell selection and copy.</summary>
public sealed class DataGrid : UserControl
{
  /// <summary>
  /// Sizes in pixels; RowHeight is also passed to VirtualRows, so the row stride and the canvas
  /// height match.
  /// </summary>
  const double RowHeight = 26, HeaderHeight = 30, CellPad = 10;
  readonly VirtualRows _rows;
  readonly Canvas _header;
  readonly Grid _headerClip;
  readonly RectangleGeometry _headerGeometry;
  readonly TranslateTransform _headerShift;
  readonly List<Canvas> _rowElements = [];
  readonly Brush _gridLine = Theme.Brush(Theme.BorderColor, 0.7);
  readonly Brush _numberBrush = Theme.Brush(Theme.MutedColor, 0.7);

  string[] _columns = [];
  /// <summary>
  /// _lefts has one more entry than there are columns: entry c is the left edge of column c, and
  /// the last entry is the right edge of the final column, all offset by the row-number gutter.
  /// </summary>
  double[] _widths = [], _lefts = [];
  double _numberWidth;
  int _rowCount;
  /// <summary>
  /// Until SetData runs, every cell yields empty text.
  /// </summary>
  Func<int, int, string> _cell = (_, _) => "";
  Func<int, string>? _rowNumber;
  int _sortColumn = -1;
  bool _sortAscending = true;
  (int Row, int Col)? _selected;
  string _highlight = "";

  public event Action<int, bool>? SortRequested;
  public event Action<int, int>? CellSelected;
  public event Action<int>? RowDoubleClicked;
  public (int Row, int Col)? Selected => _selected;

  public DataGrid()
  {
    _rows = new VirtualRows(RowHeight);
    _header = new Canvas { Height = HeaderHeight, Background = Theme.Surface2 };
    _headerClip = new Grid { Height = HeaderHeight, Background = Theme.Surface2 };
    _headerGeometry = new RectangleGeometry();
    _headerClip.Clip = _headerGeometry;
    // The clip follows the visible width, so the header canvas, which is wider and shifted left,
    // does not draw beyond the grid.
    _headerClip.SizeChanged += (_, _) => _headerGeometry.Rect = new Rect(0, 0, _headerClip.ActualWidth, HeaderHeight);
    _headerShift = new TranslateTransform();
    _header.RenderTransform = _headerShift;
    _headerClip.Children.Add(_header);
    _headerClip.BorderBrush = Theme.Border;
    _rows.CreateRow = CreateRow;
    _rows.BindRow = BindRow;
    _rows.RowPressed += OnPressed;
    _rows.KeyDown += OnKey;
    _rows.HorizontalScrolled += x =>
    {
      // The header moves opposite to the scroll offset to track the rows; Refresh is needed
      // because BindRow skips columns outside the viewport.
      _headerShift.X = -x;
      _rows.Refresh();
    };
    _header.PointerMoved += OnHeaderMoved;
    _header.PointerPressed += OnHeaderPressed;
    _header.PointerReleased += (_, e) =>
    {
      // Ends a column-resize drag begun in OnHeaderPressed.
      if (_resizing >= 0) { _resizing = -1; _header.ReleasePointerCapture(e.Pointer); }
    };

    var layout = new Grid();
    layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
    layout.Children.Add(new Border { Child = _headerClip, BorderBrush = Theme.Border, BorderThickness = new Thickness(0, 0, 0, 1) });
    Grid.SetRow(_rows, 1);
    layout.Children.Add(_rows);
    Content = layout;
  }

  public Func<int, int, Brush?>? CellForeground { get; set; }

  public void SetData(string[] columns, int rowCount, Func<int, int, string> cell, Func<int, string>? rowNumber = null,
    double[]? widths = null, bool keepWidths = false)
  {
    // Existing widths survive only when the caller asks for it and the column count is unchanged;
    // otherwise the given widths are used, or widths are measured.
    var keep = keepWidths && columns.Length == _columns.Length;
    _columns = columns;
    _rowCount = rowCount;
    _cell = cell;
    _rowNumber = rowNumber;
    if (!keep) _widths = widths ?? MeasureWidths(columns, rowCount, cell);
    // Gutter width follows the digit count of rowCount; 12345 rows gives (5+1)*8+16 = 64, while 99
    // rows gives 40 and is raised to the 44 minimum.
    _numberWidth = rowNumber == null ? 0 : Math.Max(44, (rowCount.ToString().Length + 1) * 8 + 16);
    _selected = null;
    Layout();
    // Row count is set after Layout, so newly bound rows use the new offsets.
    _rows.SetRowCount(rowCount);
  }

  /// <summary>
  /// Keeps columns, widths and the cell callback, and only changes how many rows exist.
  /// </summary>
  public void Reload(int rowCount)
  {
    _rowCount = rowCount;
    _selected = null;
    _rows.SetRowCount(rowCount);
  }

  public string Highlight
  {
    get => _highlight;
    set
    {
      // Null is treated as empty, which turns highlighting off.
      _highlight = value ?? "";
      _rows.Refresh();
    }
  }

  public void SetSortIndicator(int column, bool ascending)
  {
    _sortColumn = column;
    _sortAscending = ascending;
    BuildHeader();
  }

  static double[] MeasureWidths(string[] columns, int rowCount, Func<int, int, string> cell)
  {
    var widths = new double[columns.Length];
    for (var c = 0; c < columns.Length; c++)
    {
      var chars = columns[c].Length + 2;
      // Samples at most the first 200 rows, and each value counts for at most 60 characters.
      for (var r = 0; r < Math.Min(rowCount, 200); r++) chars = Math.Max(chars, Math.Min(60, cell(r, c).Length));
      // Example: header "Name" gives 6 characters; a longest sample of 10 gives 10*7.4+20 = 94,
      // kept within 64..420.
      widths[c] = Math.Clamp(chars * 7.4 + 20, 64, 420);
    }
    return widths;
  }

  void Layout()
  {
    _lefts = new double[_columns.Length + 1];
    var x = _numberWidth;
    for (var c = 0; c < _columns.Length; c++)
    {
      _lefts[c] = x;
      x += _widths[c];
    }

    _lefts[_columns.Length] = x;
    // Padding on both sides leaves room after the last column.
    _rows.ContentWidth = x + CellPad * 2;
    // Row canvases already created are resized so that they fill at least the viewport.
    foreach (var row in _rowElements) row.Width = Math.Max(_rows.ViewportWidth, x + CellPad * 2);
    BuildHeader();
    _rows.Refresh();
  }

  void BuildHeader()
  {
    _header.Children.Clear();
    _header.Width = (_lefts.Length == 0 ? 0 : _lefts[^1]) + CellPad * 2;
    if (_numberWidth > 0)
    {
      var n = new TextBlock
        { Text = "#", FontSize = 11, Foreground = Theme.Muted, Width = _numberWidth - CellPad, TextAlignment = TextAlignment.Right };
      Canvas.SetLeft(n, 0);
      Canvas.SetTop(n, 7);
      _header.Children.Add(n);
    }

    for (var c = 0; c < _columns.Length; c++)
    {
      // The sorted column gets an arrow suffix and accent color.
      var label = _columns[c] + (c == _sortColumn ? (_sortAscending ? "  ▲" : "  ▼") : "");
      var text = new TextBlock
      {
        Text = label,
        FontSize = 12,
        FontWeight = Ui.SemiBold,
        Foreground = c == _sortColumn ? Theme.Accent : Theme.Text,
        Width = Math.Max(CellPad, _widths[c] - CellPad * 2),
        TextTrimming = TextTrimming.CharacterEllipsis
      };
      ToolTipService.SetToolTip(text, _columns[c]);
      Canvas.SetLeft(text, _lefts[c] + CellPad);
      Canvas.SetTop(text, 6);
      _header.Children.Add(text);
      // Resize handle edge.
      var edge = new Border { Width = 1, Height = HeaderHeight, Background = _gridLine };
      // The visible edge sits 1 px left of the column's right boundary, where NearEdge detects
      // drags.
      Canvas.SetLeft(edge, _lefts[c + 1] - 1);
      _header.Children.Add(edge);
    }
  }

  int ColumnAt(double x)
  {
    // Intervals are half-open; x in the gutter or past the last column returns -1.
    for (var c = 0; c < _columns.Length; c++) if (x >= _lefts[c] && x < _lefts[c + 1]) return c;
    return -1;
  }

  int NearEdge(double x)
  {
    // A tolerance of 4 px either side of each right edge; the first match wins.
    for (var c = 0; c < _columns.Length; c++) if (Math.Abs(x - _lefts[c + 1]) <= 4) return c;
    return -1;
  }

  void OnHeaderMoved(object sender, PointerRoutedEventArgs e)
  {
    var x = e.GetCurrentPoint(_header).Position.X;
    // New width is the start width plus the drag distance, at least 40; for example, width 120
    // pressed at x=300 and dragged to 260 gives 80.
    if (_resizing >= 0) _widths[_resizing] = Math.Max(40, _resizeStartWidth + x - _resizeStartX);
    else ProtectedCursor = NearEdge(x) >= 0 ? Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast) : null;
    // Each move during a drag reruns Layout, rebuilding the header and rebinding the rows.
    if (_resizing >= 0) Layout();
  }

  /// <summary>
  /// -1 means no resize drag is active.
  /// </summary>
  int _resizing = -1;
  double _resizeStartX, _resizeStartWidth;

  void OnHeaderPressed(object sender, PointerRoutedEventArgs e)
  {
    var x = e.GetCurrentPoint(_header).Position.X;
    var edge = NearEdge(x);
    // A press near an edge starts a resize and never sorts.
    if (edge >= 0)
    {
      _resizing = edge;
      _resizeStartX = x;
      _resizeStartWidth = _widths[edge];
      _header.CapturePointer(e.Pointer);
      return;
    }

    var c = ColumnAt(x);
    if (c < 0) return;
    // Clicking the sorted column flips its direction; any other column starts ascending.
    var ascending = c == _sortColumn ? !_sortAscending : true;
    SetSortIndicator(c, ascending);
    SortRequested?.Invoke(c, ascending);
  }

  FrameworkElement CreateRow()
  {
    // Child 0 is the selected-cell highlight; text blocks for cells follow it.
    var row = new Canvas { Height = RowHeight, Width = Math.Max(_rows.ViewportWidth, _lefts.Length == 0 ? 0 : _lefts[^1] + CellPad * 2) };
    row.Children.Add(new Border
    {
      Height = RowHeight,
      Background = Theme.Brush(Theme.AccentColor, 0.35),
      Visibility = Visibility.Collapsed
    });
    _rowElements.Add(row);
    return row;
  }

  TextBlock Cell(Canvas row, int index)
  {
    // Shifted by one because child 0 is the highlight border.
    index += 1;
    // Text blocks are added lazily and then reused across bindings.
    while (row.Children.Count <= index)
      row.Children.Add(new TextBlock
      {
        FontSize = 12.5, Foreground = Theme.Text, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        Padding = new Thickness(CellPad, 4, CellPad, 0), Height = RowHeight
      });
    return (TextBlock)row.Children[index];
  }

  void BindRow(FrameworkElement el, long rowIndex)
  {
    var row = (Canvas)el;
    var r = (int)rowIndex;
    var selBorder = (Border)row.Children[0];
    selBorder.Visibility = Visibility.Collapsed;
    // Indices outside the data hide every child, so recycled canvases show nothing.
    if (rowIndex < 0 || r >= _rowCount)
    {
      foreach (var child in row.Children) child.Visibility = Visibility.Collapsed;
      row.Background = null;
      return;
    }

    // The cell highlight appears only when the selected column index is valid.
    if (_selected is var (sr, sc) && sr == r && sc >= 0 && sc < _columns.Length)
    {
      selBorder.Visibility = Visibility.Visible;
      selBorder.Width = _widths[sc];
      Canvas.SetLeft(selBorder, _lefts[sc]);
    }

    // The selected row gets a light tint, and odd rows a faint stripe.
    row.Background = _selected?.Row == r
      ? Theme.Brush(Theme.AccentColor, 0.1)
      : (r % 2 == 1 ? Theme.Brush(0xFFFFFF, 0.018) : null);

    // idx counts the text blocks used in this binding; the row number takes the first one.
    var idx = 0;
    if (_rowNumber != null)
    {
      var n = Cell(row, idx++);
      n.Visibility = Visibility.Visible;
      n.Text = _rowNumber(r);
      n.Foreground = _numberBrush;
      n.FontFamily = VUi.Mono;
      n.FontSize = 11;
      n.TextAlignment = TextAlignment.Right;
      n.Width = _numberWidth;
      n.TextHighlighters.Clear();
      Canvas.SetLeft(n, 0);
    }

    var viewLeft = _rows.HorizontalOffset;
    var viewRight = viewLeft + _rows.ViewportWidth;
    for (var c = 0; c < _columns.Length; c++)
    {
      // Columns wholly outside the horizontal viewport are skipped, so their text blocks are
      // reused by visible columns.
      if (_lefts[c + 1] < viewLeft || _lefts[c] > viewRight) continue;
      var txt = Cell(row, idx++);
      txt.Visibility = Visibility.Visible;
      var value = _cell(r, c);
      // Display text is cut to 500 characters and line breaks become spaces so that it fits one
      // line.
      txt.Text = (value.Length > 500 ? value[..500] : value).Replace('\n', ' ').Replace('\r', ' ');
      txt.Foreground = CellForeground?.Invoke(r, c) ?? Theme.Text;
      txt.FontFamily = Theme.TextFont;
      txt.FontSize = 12.5;
      // Values that parse as numbers are right-aligned.
      txt.TextAlignment = value.Length > 0 && CsvParser.TryNumber(value, out _) ? TextAlignment.Right : TextAlignment.Left;
      txt.Width = _widths[c];
      txt.TextHighlighters.Clear();
      if (_highlight.Length > 0)
      {
        // Only the first case-insensitive match in the displayed, possibly truncated, text is
        // highlighted.
        var at = txt.Text.IndexOf(_highlight, StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
        {
          var hl = new Microsoft.UI.Xaml.Documents.TextHighlighter { Background = new SolidColorBrush(VColors.MatchColor) };
          hl.Ranges.Add(new Microsoft.UI.Xaml.Documents.TextRange { StartIndex = at, Length = _highlight.Length });
          txt.TextHighlighters.Add(hl);
        }
      }

      Canvas.SetLeft(txt, _lefts[c]);
    }

    // Starts at idx+1 because child 0 is the highlight border; leftover blocks from earlier
    // bindings are hidden.
    for (var i = idx + 1; i < row.Children.Count; i++) row.Children[i].Visibility = Visibility.Collapsed;
  }

  void OnPressed(long row, double x, PointerRoutedEventArgs e)
  {
    if (row < 0 || row >= _rowCount) return;
    var col = ColumnAt(x);
    var now = Environment.TickCount64;
    // Counts as a double-click when the same cell is pressed again within 450 ms; the press still
    // selects afterward.
    if ((int)row == _lastPressCell.Row && col == _lastPressCell.Col && now - _lastPressTicks < 450)
      RowDoubleClicked?.Invoke((int)row);
    _lastPressCell = ((int)row, col);
    _lastPressTicks = now;
    Select((int)row, col);
  }

  long _lastPressTicks;
  (int Row, int Col) _lastPressCell = (-1, -1);

  void Select(int row, int col)
  {
    _selected = (row, col);
    _rows.Refresh();
    CellSelected?.Invoke(row, col);
  }

  void OnKey(object sender, KeyRoutedEventArgs e)
  {
    var ctrl = Keys.Ctrl;
    if (ctrl && e.Key == VirtualKey.C)
    {
      // Ctrl+C copies the selected cell; with Shift held, it copies the whole row.
      CopySelection(Keys.Shift);
      e.Handled = true;
      return;
    }

    if (_selected is var (r, c))
      switch (e.Key)
      {
        case VirtualKey.Up: r = Math.Max(0, r - 1); break;
        case VirtualKey.Down: r = Math.Min(_rowCount - 1, r + 1); break;
        case VirtualKey.Left: c = Math.Max(0, c - 1); break;
        case VirtualKey.Right: c = Math.Min(_columns.Length - 1, c + 1); break;
        // Page keys move by the visible row count minus one, so one row stays in view.
        case VirtualKey.PageUp: r = Math.Max(0, r - _rows.VisibleRows + 1); break;
        case VirtualKey.PageDown: r = Math.Min(_rowCount - 1, r + _rows.VisibleRows - 1); break;
        case VirtualKey.Enter: RowDoubleClicked?.Invoke(r); e.Handled = true; return;
        // Other keys go to scrolling and leave the selection unchanged.
        default: if (_rows.ScrollKey(e.Key, ctrl)) e.Handled = true; return;
      }
    else
    {
      if (_rows.ScrollKey(e.Key, ctrl)) e.Handled = true;
      return;
    }

    e.Handled = true;
    // Scrolls the target row and column into view before selecting, so the refresh binds visible
    // rows.
    _rows.Reveal(r);
    if (c >= 0 && c < _columns.Length) _rows.RevealX(_lefts[c], _widths[c]);
    Select(r, c);
  }

  public bool CopySelection(bool wholeRow = false)
  {
    // Returns false when nothing is selected.
    if (_selected is not var (r, c)) return false;
    // A column of -1, from a press in the gutter, also copies the row as tab-separated values.
    var text = wholeRow || c < 0
      ? string.Join("\t", Enumerable.Range(0, _columns.Length).Select(cc => _cell(r, cc)))
      : _cell(r, c);
    Shell.CopyText(text);
    return true;
  }

  public void FocusGrid() => _rows.Focus(FocusState.Programmatic);
}
