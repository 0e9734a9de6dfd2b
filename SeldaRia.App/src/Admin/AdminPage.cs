/*
 * Builds an admin console: a header with a segmented picker above a content host that swaps in one
 * of five tab controls created with the page. Picking a segment puts the matching tab in the host
 * and reloads it, and each tab fetches its own data through the shared API client. A 30-second
 * timer, which runs only while the page is loaded, reloads the Overview tab when it is the one
 * shown. Tabs share helpers on AdminPage for cards, spinners, error states, toasts and a currency
 * code fetched once in the background.
 */
using System;
using System.Threading.Tasks;
using SeldaRia.App.Account;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace SeldaRia.App.Admin;

/// <summary>
/// The admin console — five tabs: Overview, Payouts, Reports, Users and
/// Settings.
/// </summary>
public sealed class AdminPage : UserControl, IRefreshable
{
    public AdminPage()
    {
        // Has no row set, so it lands in row 0 of the grid below.
        var header = new StackPanel
        {
            Spacing = 14,
            Padding = new Thickness(28, 24, 28, 16),
            Children =
            {
                Cards.PageHeader("Admin", "Payouts, reports, users and earning rates."),
                _picker,
            },
        };

        // Header and divider rows size to content; the star row gives the tab host all remaining
        // height.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(header);
        var line = Ui.Divider();
        Grid.SetRow(line, 1);
        grid.Children.Add(line);
        Grid.SetRow(_tabHost, 2);
        grid.Children.Add(_tabHost);
        Content = grid;

        _picker.SelectionChanged += Show;
        // Ticks keep firing on every tab, but the cast leaves them doing nothing unless Overview
        // is showing.
        _timer.Tick += (_, _) => (_tabHost.Content as OverviewTab)?.Reload();
        // Starting on Loaded and stopping on Unloaded keeps a page that left the tree from
        // polling.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();

        Show(_picker.Selected);
        // Not awaited, so tabs that format money before it finishes use the default "USD".
        _ = LoadCurrencyAsync();
    }

    /// <summary>
    /// Reloads only the tab currently in the host.
    /// </summary>
    public void Refresh() => (_tabHost.Content as AdminTab)?.Reload();

    // ---- shared presentation helpers ------------------------------------

    internal static Border Card(UIElement child) => Ui.Panel(child, 16, 12);

    internal static UIElement Spinner() => Ui.Loading().With<Grid>(g => g.MinHeight = 200);

    /// <summary>
    /// An ApiException shows its own message; any other exception gets generic text, and the button
    /// calls the supplied retry action.
    /// </summary>
    internal static UIElement Failed(Exception e, Action retry) => Ui.EmptyState(
        "\uE7BA",
        "Couldn't load",
        e is ApiException api ? api.Message : "Please try again.",
        Ui.GhostButton("Try again", "\uE72C", false, (_, _) => retry()));

    /// <summary>
    /// Null when there is no current MainShell, so callers must check.
    /// </summary>
    internal static ToastHost? Toasts => MainShell.Current?.Toasts;

    /// <summary>The shared currency, read once from the admin settings.</summary>
    internal static string Currency { get; set; } = "USD";
    /// <summary>
    /// On failure the error is only logged and Currency keeps its previous value.
    /// </summary>
    private static async Task LoadCurrencyAsync()
    {
        try { Currency = (await AppModel.Shared.Api.AdminSettingsAsync()).Currency; }
        catch (Exception e) { Log.Warn("admin", $"settings: {e.Message}"); }
    }

    private readonly ContentControl _tabHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly AdminTab[] _tabs = [new OverviewTab(), new PayoutsTab(), new ReportsTab(), new UsersTab(), new SettingsTab()];
    private readonly Segmented _picker = new(["Overview", "Payouts", "Reports", "Users", "Settings"]);
    private readonly Microsoft.UI.Xaml.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };

    private void Show(int index)
    {
        // Clamping means an index of -1 shows Overview and anything past 4 shows Settings.
        var tab = _tabs[Math.Clamp(index, 0, _tabs.Length - 1)];
        _tabHost.Content = tab;
        // Reloads on every switch, so returning to a tab always refetches its data.
        tab.Reload();
    }
}

/// <summary>
/// One admin tab. <see cref="LoadAsync{T}"/> is generation-guarded: switching
/// tabs or reloading quickly always shows the newest answer.
/// </summary>
internal abstract class AdminTab : UserControl
{
    protected readonly ApiClient Api = AppModel.Shared.Api;
    /// <summary>
    /// Incremented for each LoadAsync call; the newest call holds the highest number.
    /// </summary>
    private int _loads;

    public abstract void Reload();

    protected async Task LoadAsync<T>(Func<Task<T>> fetch, Action<T> show, Action<Exception> fail)
    {
        // Example: two quick reloads take numbers 1 and 2; if reply 1 arrives after call 2 began,
        // 1 != 2 and it is dropped, whether it succeeded or failed.
        var load = ++_loads;
        try
        {
            var value = await fetch();
            if (load == _loads) show(value);
        }
        catch (Exception e)
        {
            Log.Warn("admin", e.Message);
            if (load == _loads) fail(e);
        }
    }

    /// <summary>A page layout: header on top, scrollable list below.</summary>
    protected static Grid ListLayout(UIElement header, out StackPanel list)
    {
        // The header row sizes to content and the scroller fills the rest; the list goes back
        // through the out parameter for the caller to fill.
        var grid = new Grid { Padding = new Thickness(28, 18, 28, 0), RowSpacing = 14 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(header);
        list = Ui.VStack(10);
        list.Padding = new Thickness(0, 0, 0, 28);
        // Horizontal scrolling is off so rows are held to the page width.
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        return grid;
    }
}

/// <summary>Today's headline numbers.</summary>
internal sealed class OverviewTab : AdminTab
{
    /// <summary>
    /// Fixed 214×138 cells wrap left to right as width allows.
    /// </summary>
    private readonly VariableSizedWrapGrid _tiles = new() { Orientation = Orientation.Horizontal, ItemWidth = 214, ItemHeight = 138 };
    /// <summary>
    /// Shows a spinner until the first successful load replaces it.
    /// </summary>
    private readonly ContentControl _host = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = AdminPage.Spinner() };
    private bool _loaded;

    public OverviewTab() => Content = new ScrollViewer { Padding = new Thickness(28), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _host };

    /// <summary>
    /// The error state appears only before any load has succeeded; later failures, such as from
    /// timer reloads, keep the old tiles and are just logged.
    /// </summary>
    public override void Reload() => _ = LoadAsync(Api.AdminOverviewAsync, Show,
        e => { if (!_loaded) _host.Content = AdminPage.Failed(e, Reload); });

    private void Show(AdminOverview d)
    {
        // Once set, later failures no longer replace the tiles.
        _loaded = true;
        var currency = AdminPage.Currency;
        // Clearing first means repeated reloads rebuild the eight tiles instead of appending more.
        _tiles.Children.Clear();
        _tiles.Children.Add(Tile("Users", Format.CountShort(d.Users), "\uE716", Theme.Hex(0x5B7CFA)));
        _tiles.Children.Add(Tile("Files", Format.CountShort(d.Files), "\uE7C3", Theme.Hex(0x8E4EC6)));
        _tiles.Children.Add(Tile("Storage used", Format.Size(d.StorageBytes), "\uE753", Theme.Hex(0x0D9488)));
        _tiles.Children.Add(Tile("Paid views today", Format.CountShort(d.ViewsToday), "\uE890", Theme.AccentColor));
        _tiles.Children.Add(Tile("Paid downloads today", Format.CountShort(d.DownloadsToday), "\uE896", Theme.Hex(0x3B82F6)));
        _tiles.Children.Add(Tile("Creator earnings today", Format.Money(d.EarningsToday, currency), "\uE9D2", Theme.GoodColor));
        // Combines the number of pending withdrawals with their total amount in one value.
        _tiles.Children.Add(Tile("Pending payouts", $"{d.PendingWithdrawals} · {Format.Money(d.PendingWithdrawalAmount, currency)}", "\uE823", Theme.StarColor));
        _tiles.Children.Add(Tile("Open reports", Format.CountShort(d.OpenReports), "\uE7C1", Theme.DangerColor));
        _host.Content = _tiles;
    }

    private static UIElement Tile(string label, string value, string glyph, Color tint)
    {
        // A fixed square rounded bubble tinted with the tile colour, with the icon centred inside.
        var bubble = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(9),
            Background = Theme.Brush(tint, 0.16),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = Ui.Icon(glyph, 15, new SolidColorBrush(tint))
                .With<FontIcon>(i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; }),
        };
        var panel = Ui.VStack(8, bubble, Ui.Text(value, 20, Ui.Bold), Ui.Caption(label));
        // The right and bottom margins make the gaps between wrap-grid cells.
        return Ui.Panel(panel, 14, 14).With<Border>(p => p.Margin = new Thickness(0, 0, 14, 14));
    }
}
