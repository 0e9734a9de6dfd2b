using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>
/// A SQLite database, opened read-only: its tables with their row counts, the rows of the one
/// picked, and a box for any read query, its results in a grid.
/// </summary>
public sealed class SqlitePane : FilePane
{
    private SqliteDatabase? _db;
    private readonly DataGrid _grid = new();
    private readonly TextBox _query = new() { PlaceholderText = "SELECT … (read-only)", FontFamily = VUi.Mono, AcceptsReturn = false };
    private readonly TextBlock _result = VUi.Caption("");

    public SqlitePane(ViewerContext ctx) : base(ctx, "Opening database") { }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        _db = new SqliteDatabase(path);
        var tables = await _db.TablesAsync();
        var catalog = tables.Select(t => new SqlTable(t.Name, t.Type, t.Sql)).ToList();
        foreach (var table in catalog) table.Rows = await _db.CountAsync(table.Name);

        var list = new SimpleList<SqlTable>(catalog, t => SideRow.Build(t.Name, t.Rows is { } n ? $"{t.Type} · {n:N0} rows" : t.Type, t.Type == "view" ? "\uE8FD" : "\uE80A"));
        list.Picked += t => _ = RunAsync($"SELECT * FROM {SqliteDatabase.Quote(t.Name)}");
        _query.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            _ = RunAsync(_query.Text);
        };
        var bar = new ViewerToolbar()
            .Add(_query, VUi.Tool("\uE768", "Run the query (Enter)", () => _ = RunAsync(_query.Text)))
            .AddRight(_result);
        _query.Width = 460;

        var main = new Grid();
        main.RowDefinitions.Add(new() { Height = GridLength.Auto });
        main.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        main.Children.Add(bar);
        Grid.SetRow(_grid, 1);
        main.Children.Add(_grid);
        var root = new Grid();
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(VUi.SidePanel(list, 260, start: true));
        Grid.SetColumn(main, 1);
        root.Children.Add(main);
        if (catalog.FirstOrDefault(t => t.Type == "table") is { } first)
        {
            list.Select(first);
            _ = RunAsync($"SELECT * FROM {SqliteDatabase.Quote(first.Name)}");
        }
        return root;
    }

    private async Task RunAsync(string sql)
    {
        if (_db is null || string.IsNullOrWhiteSpace(sql)) return;
        _query.Text = sql;
        try
        {
            var result = await _db.QueryAsync(sql, ct: Ctx.Token);
            _grid.SetData(result.Columns, result.Rows.Count, (r, c) => result.Rows[r][c]);
            _result.Text = $"{result.Rows.Count:N0} rows{(result.Truncated ? " (first ones)" : "")} · {result.Elapsed:0.##} s";
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            _result.Text = e.Message;
        }
    }

    public override bool Handle(ViewerCommand command) => command == ViewerCommand.Copy && _grid.CopySelection();
    public override void Release() => _db?.Dispose();
}
