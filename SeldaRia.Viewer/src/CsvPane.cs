/*
 * Shows delimited text as a table. When the pane first loads, it reads the document up to a byte
 * cap and converts it to UTF-8. It then parses the text with a detected or chosen delimiter,
 * derives column names and builds a list of row indices. Control flows Loaded, then LoadAsync,
 * then ParseAsync, then Rebuild, then ApplyFilterAsync, and the grid pulls each cell through
 * CellAt. The fields _all, _firstRow and _view must stay consistent, so Rebuild has to run after
 * either the records or the header choice changes.
 */
using System.Text;

using SeldaRia.Core.Util;
using SeldaRia.UI;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace SeldaRia.Viewer;

/// <summary>A sortable, filterable table for delimited text such as CSV and TSV.</summary>
public sealed class CsvPane : PaneBase
{
    /// <summary>
    /// Cap of 256 MiB (268,435,456 bytes); a longer file is read only up to this point and a banner
    /// says so.
    /// </summary>
    const long MaxBytes = 256L * 1024 * 1024;

    readonly DataGrid _grid = new();
    readonly StatusBar _status = new();
    readonly FindBar _filter = new("Filter rows", quiet: false, width: 240);
    readonly ToggleSwitch _headerToggle = new() { OnContent = "", OffContent = "", MinWidth = 0 };
    readonly Button _delimiterButton;
    readonly ContentControl _statsHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    readonly Border _statsPanel;
    readonly Grid _body = new();
    readonly ContentControl _bannerHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };

    byte[] _raw = [];
    List<string[]> _all = []; // one array per record
    string[] _columns = [];
    int _firstRow;           // 1 when _all[0] is taken as the header
    List<int> _view = [];    // indices into _all that passed the filter, in display order
    byte _delimiter = (byte)',';
    bool _hasHeader = true;
    (int col, bool asc)? _sort;
    double _parseSeconds;
    bool _truncated;
    /// <summary>
    /// _started keeps a second Loaded event from reloading; _suppressToggle stops the Toggled
    /// handler from rebuilding when code sets IsOn itself.
    /// </summary>
    bool _started, _suppressToggle;
    /// <summary>
    /// Token source of the newest filter run, linked to the viewer token; each new run cancels the
    /// one before, so only the latest result is applied.
    /// </summary>
    CancellationTokenSource? _filterCts;

    public CsvPane(ViewerContext ctx) : base(ctx)
    {
        var menu = new MenuFlyout();
        // Choosing a delimiter reparses with it forced, which skips header detection and keeps the
        // current header choice.
        foreach (var delimiter in CsvParser.Candidates)
            menu.Items.Add(VUi.MenuItem(CsvParser.Name(delimiter), () => ParseAsync(delimiter)));
        _delimiterButton = VUi.MenuButton("Delimiter: Comma", menu);

        _headerToggle.Toggled += (_, _) =>
        {
            // ParseAsync sets IsOn directly; without this guard every parse would trigger a second
            // Rebuild.
            if (_suppressToggle) return;
            _hasHeader = _headerToggle.IsOn;
            Rebuild();
        };
        _filter.QueryChanged += q => ApplyFilterAsync();
        // Sorting happens on the filtered index list inside ApplyFilterAsync, so a sort request
        // reruns the filter.
        _grid.SortRequested += (col, asc) => { _sort = (col, asc); ApplyFilterAsync(); };
        // A negative column, such as a click outside a data cell, does not update the statistics.
        _grid.CellSelected += (_, col) => { if (col >= 0) StatsAsync(col); };

        // The button is declared before it is assigned so that its own click lambda can refer to
        // it.
        Button? statsButton = null;
        statsButton = VUi.Tool("\uE9D2", "Column statistics", () =>
        {
            var show = _statsPanel.Visibility != Visibility.Visible;
            _statsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            VUi.SetActive(statsButton!, show);
        }, active: true);

        var bar = new ViewerToolbar()
            .Add(_filter, VUi.ToolbarDivider(), VUi.Caption("Header row"), _headerToggle, _delimiterButton)
            .AddRight(statsButton);

        _statsPanel = VUi.SidePanel(_statsHost, 270);
        _statsHost.Content = VUi.Scroll(Ui.Caption("Click a cell to see statistics for its column.").With(t => t.Margin = new(14)));

        _body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        _body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Until parsing ends, the progress panel must stay at _body.Children[0], because the read
        // loop casts that child.
        _body.Children.Add(new ProgressPanel("Reading"));
        Grid.SetColumn(_statsPanel, 1);

        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(bar);
        Grid.SetRow(_bannerHost, 1);
        root.Children.Add(_bannerHost);
        Grid.SetRow(_body, 2);
        root.Children.Add(_body);
        Grid.SetRow(_status, 3);
        root.Children.Add(_status);
        Content = root;

        Loaded += (_, _) =>
        {
            if (_started) return;
            _started = true;
            LoadAsync();
        };
    }

    async Task LoadAsync()
    {
        try
        {
            var provider = Doc.Source;
            var length = await provider.SizeAsync(Ctx.Token);
            // Example: a 300 MiB source gives a limit of 256 MiB and sets _truncated.
            var limit = Math.Min(length, MaxBytes);
            _truncated = length > MaxBytes;

            // The cast is safe because limit never exceeds MaxBytes, which fits in an int.
            using var buffer = new MemoryStream((int)Math.Max(0, limit));
            long read = 0;
            while (read < limit)
            {
                // Reads at most 16 MiB per call, so 40 MiB takes chunks of 16, 16 and 8. An empty
                // chunk ends the loop early with fewer bytes.
                var chunk = await provider.ReadAsync(read, (int)Math.Min(16 * 1024 * 1024, limit - read), Ctx.Token);
                if (chunk.Length == 0) break;
                buffer.Write(chunk);
                read += chunk.Length;
                ((ProgressPanel)_body.Children[0]).Set(read, limit);
            }

            var raw = buffer.ToArray();

            // Decode on a background thread so the parser always sees UTF-8.
            _raw = await Task.Run(() =>
            {
                var detected = TextEncodingDetector.Detect(raw);
                // Bytes that are already UTF-8 are kept unchanged. Other encodings are decoded
                // after skipping the BOM and then re-encoded as UTF-8.
                return detected.Encoding.CodePage == Encoding.UTF8.CodePage
                    ? raw
                    : Encoding.UTF8.GetBytes(detected.Encoding.GetString(raw, detected.BomLength, raw.Length - detected.BomLength));
            });
            await ParseAsync(null);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On failure, the progress panel is replaced by a message that offers to switch to
            // source mode.
            _body.Children.Clear();
            _body.Children.Add(VUi.Message("\uE7BA", "Couldn't read this file", ex.Message,
                ("View as Text", () => Ctx.SetMode(ViewerMode.Source))));
        }
    }

    async Task ParseAsync(byte? delimiter)
    {
        // Fields are copied into locals before Task.Run, so the background work is not affected by
        // later changes to those fields.
        var raw = _raw;
        var ext = Doc.Item.Ext;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var (rows, used) = await Task.Run(() =>
        {
            // A null delimiter means detect one from the bytes and the file extension.
            byte d = delimiter ?? CsvParser.Detect(raw, ext);
            return (CsvParser.Parse(raw, d).rows, d);
        });
        _parseSeconds = sw.Elapsed.TotalSeconds;
        _delimiter = used;
        _all = rows;

        VUi.SetMenuLabel(_delimiterButton, "Delimiter: " + CsvParser.Name(used));

        // The header guess runs only on an auto-detected parse with at least two records. For
        // example, "id,name" followed by "1,Ann" gives a header, while "1,2" followed by "3,4"
        // does not.
        if (delimiter is null && _all.Count > 1)
        {
            // Take the first row as a header unless both it and the next row hold numbers.
            bool first = _all[0].Any(v => CsvParser.TryNumber(v, out _));
            bool second = _all[1].Any(v => CsvParser.TryNumber(v, out _));
            _hasHeader = !first || !second;
        }
        _suppressToggle = true;
        _headerToggle.IsOn = _hasHeader;
        _suppressToggle = false;

        Log.Info("viewer", $"csv: {_all.Count} rows, delimiter {CsvParser.Name(used)}, {_parseSeconds:F2}s");
        _body.Children.Clear();
        _body.Children.Add(_grid);
        _body.Children.Add(_statsPanel);
        if (_truncated)
            _bannerHost.Content = VUi.Banner("\uE946", Ui.Text("Large file: showing the first " + Format.Size(MaxBytes) + ". Use Text or Hex to see the rest."));
        Rebuild();
    }

    void Rebuild()
    {
        // Width comes from the widest record; shorter records show "" for their missing cells
        // through Raw.
        int width = _all.Count == 0 ? 0 : _all.Max(r => r.Length);
        if (_hasHeader && _all.Count > 0)
        {
            var header = _all[0];
            // Blank or missing header cells get a 1-based name. For example, header ["a", ""] with
            // width 3 gives a, Column 2, Column 3.
            _columns = Enumerable.Range(0, width).Select(i => i < header.Length && header[i].Length > 0 ? header[i] : $"Column {i + 1}").ToArray();
            _firstRow = 1;
        }
        else
        {
            _columns = Enumerable.Range(0, width).Select(CsvParser.Letters).ToArray();
            _firstRow = 0;
        }
        // The sort is reset because column meaning and row set may have changed.
        _sort = null;
        _grid.SetSortIndicator(-1, ascending: true);
        _view = Enumerable.Range(0, Math.Max(0, _all.Count - _firstRow)).ToList();
        // _firstRow is 1 exactly when _hasHeader is true, so the label reduces to _view[r] + 1. It
        // therefore shows each record's data-row position: a filter leaving data rows 4 and 9
        // shows labels 5 and 10.
        _grid.SetData(_columns, _view.Count, CellAt, r => (_view[r] + 1 + _firstRow - (_hasHeader ? 1 : 0)).ToString("N0"));
        ApplyFilterAsync();
    }

    string Raw(int dataRow, int c)
    {
        // dataRow counts data rows only; adding _firstRow skips the header record.
        var row = _all[dataRow + _firstRow];
        return c < row.Length ? row[c] : "";
    }

    /// <summary>
    /// Rows past the end of the current view read as empty, in case the grid asks before Reload has
    /// shrunk its count.
    /// </summary>
    string CellAt(int r, int c) => r < _view.Count ? Raw(_view[r], c) : "";

    async Task ApplyFilterAsync()
    {
        _filterCts?.Cancel();
        var cts = _filterCts = CancellationTokenSource.CreateLinkedTokenSource(Ctx.Token);
        var query = _filter.Query;
        int total = Math.Max(0, _all.Count - _firstRow);
        var sort = _sort;

        List<int> view;
        try
        {
            view = await Task.Run(() =>
            {
                // An empty query keeps every data row in file order. Otherwise a row passes when
                // any cell contains the query, ignoring case.
                var rows = query.Length == 0
                    ? Enumerable.Range(0, total).ToList()
                    : Enumerable.Range(0, total).Where(i => _all[i + _firstRow].Any(v => v.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
                // Checked between filtering and sorting so that a superseded run skips the sort.
                cts.Token.ThrowIfCancellationRequested();
                if (sort is { } s) rows = CsvParser.Sorted(rows, Raw, s.col, s.asc);
                return rows;
            }, cts.Token);
        }
        catch (OperationCanceledException) { return; }
        // A newer call may have cancelled this run after its task finished; dropping the result
        // keeps an older list from overwriting a newer one.
        if (cts.IsCancellationRequested) return;

        _view = view;
        _grid.Reload(_view.Count);
        _grid.Highlight = query;
        _filter.SetStatus(query.Length == 0 ? null : $"{_view.Count:N0} rows");
        UpdateStatus();
    }

    async Task StatsAsync(int column)
    {
        // A column beyond the known names gets an empty title.
        var name = column < _columns.Length ? _columns[column] : "";
        int total = Math.Max(0, _all.Count - _firstRow);
        // Statistics cover every data row, not only the rows that passed the filter.
        var stats = await Task.Run(() => ColumnStats.Compute(total, r => Raw(r, column), name));
        _statsHost.Content = StatsView(stats);
    }

    static UIElement StatsView(ColumnStats s)
    {
        var stack = Ui.VStack(10).With(p => p.Padding = new(12));
        stack.Children.Add(VUi.Section(s.Name, "\uF0E2", VUi.InfoList(
            ("Type", s.Numeric ? "Numeric" : "Text"),
            ("Values", (s.Count - s.Empty).ToString("N0")),
            ("Empty", s.Empty.ToString("N0")),
            ("Distinct", s.Distinct.ToString("N0") + (s.DistinctCapped ? "+" : "")),
            ("Min", s.Min),
            ("Max", s.Max),
            ("Mean", s.Mean is { } mean ? ColumnStats.Num(mean) : null),
            ("Median", s.Median is { } med ? ColumnStats.Num(med) : null),
            ("Sum", s.Sum is { } sum ? ColumnStats.Num(sum) : null))));

        if (s.Top.Count > 0)
        {
            var bars = Ui.VStack(6);
            // Bar widths scale to the first Top entry's count, and Math.Max(1, …) avoids dividing
            // by zero. For example, counts 50 and 10 give 220 and 44 pixels, with a minimum of 4.
            int max = Math.Max(1, s.Top[0].count);
            foreach (var (value, count) in s.Top)
            {
                var row = Ui.Row(Array.Empty<UIElement>(), Ui.Text(value.Length == 0 ? "(empty)" : value, 11.5), new UIElement[] { Ui.Text(count.ToString("N0"), 11, null, SeldaRia.UI.Theme.Muted) }, 6);
                var bar = new Border { Height = 4, CornerRadius = new(2), Background = SeldaRia.UI.Theme.Brush(SeldaRia.UI.Theme.AccentColor, 0.7), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(4, 220.0 * count / max) };
                bars.Children.Add(Ui.VStack(3, row, bar));
            }
            stack.Children.Add(VUi.Section("Most common", "\uE9D2", bars));
        }
        return VUi.Scroll(stack, false);
    }

    void UpdateStatus()
    {
        int total = Math.Max(0, _all.Count - _firstRow);
        var items = new List<string> { $"{total:N0} rows", $"{_columns.Length} columns" };
        // "shown" appears only while a filter query is active.
        if (_filter.Query.Length > 0) items.Add($"{_view.Count:N0} shown");
        _status.Set(items, [$"Parsed in {_parseSeconds:F2}s", Format.Size(Doc.Size)]);
    }

    /// <summary>
    /// Find focuses the filter box, Copy reports whether the grid copied anything, and any other
    /// command returns false so the caller can handle it.
    /// </summary>
    public override bool Handle(ViewerCommand command)
    {
        switch (command)
        {
            case ViewerCommand.Find:
                _filter.FocusBox();
                return true;
            case ViewerCommand.Copy:
                return _grid.CopySelection();
            default:
                return false;
        }
    }

    /// <summary>
    /// Cancels any filter run still in progress.
    /// </summary>
    public override void Release() => _filterCts?.Cancel();
}
