/*
 * Shows how the account's storage quota is spent: a usage bar split by category and trash, a
 * per-category breakdown list, and an upsell for non-premium users. The constructor shows a
 * loading placeholder and starts LoadAsync, which fetches the breakdown from the API, stores it in
 * _data and calls Render to rebuild _body from scratch. Refresh and the error view's retry button
 * reuse that same load path, and a counter discards results from any load that a newer one has
 * overtaken. Emptying the trash asks for confirmation, calls the API, then refreshes the user and
 * reloads the page.
 */
using CommunityToolkit.Mvvm.Messaging;
using SeldaRia.Core.Api;
using SeldaRia.Player;
using SeldaRia.UI;
using SeldaRia.Viewer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SeldaRia.Core.Util;
using Windows.UI;

namespace SeldaRia.App.Account;

/// <summary>Where the account's space is going — one bar for the whole bucket and a row per category.</summary>
public sealed class StoragePage : UserControl, IRefreshable
{
    /// <summary>
    /// Sets the display order of both the bar segments and the breakdown rows; each Key is matched
    /// against the API's category string in Usage, so a key with no match shows zero bytes and zero
    /// files.
    /// </summary>
    private static readonly Category[] Categories =
    [
        new("videos", "Videos", Core.Api.FileCategory.Video),
        new("images", "Images", Core.Api.FileCategory.Image),
        new("audio", "Audio", Core.Api.FileCategory.Audio),
        new("documents", "Documents", Core.Api.FileCategory.Document),
        new("archives", "Archives", Core.Api.FileCategory.Archive),
        new("other", "Other files", Core.Api.FileCategory.Other),
    ];

    private readonly AppModel _model = AppModel.Shared;
    /// <summary>
    /// Last successful breakdown, null until a load succeeds; whether it is set decides if a later
    /// failure shows a toast or the full error state.
    /// </summary>
    private StorageBreakdown? _data;
    private readonly StackPanel _body = Ui.VStack(20);
    /// <summary>
    /// Load generation counter, bumped by every LoadAsync call.
    /// </summary>
    private int _loads;

    public StoragePage()
    {
        var page = Ui.VStack(20, Cards.PageHeader("Storage", "See what's taking up space in your drive."), _body);
        Content = Ui.Page(page);

        // Show a spinner straight away rather than briefly flashing empty cards.
        _body.Children.Add(Ui.With(Ui.Loading(), g => g.MinHeight = 240));
        _ = LoadAsync();
    }

    public void Refresh() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        // Only the call holding the latest number may touch the UI after the await; for example,
        // two refreshes give loads 1 and 2, and if 1 returns after 2 then 1 != 2 and its result is
        // dropped.
        var load = ++_loads;
        try
        {
            var breakdown = await _model.Api.StorageBreakdownAsync();
            if (load != _loads) return;
            _data = breakdown;
            Render();
        }
        catch (Exception ex)
        {
            if (load != _loads) return;
            Log.Warn("storage", ex.Message);
            if (_data is not null)
            {
                MainShell.Current?.Toasts.Error(ex); // a failed refresh keeps what we already had
                return;
            }
            // With no data to keep, the spinner is replaced by an error state; only ApiException
            // messages reach the user, any other exception gets a generic hint.
            _body.Children.Clear();
            _body.Children.Add(Ui.EmptyState("\uF384", "Couldn't load storage",
                ex is ApiException ? ex.Message : "Please try again.",
                Ui.AccentButton("Try again", null, false, (_, _) => _ = LoadAsync())));
        }
    }

    private static Windows.UI.Color Light(Category c) => Theme.Tint(c.Tint).Item1;
    /// <summary>
    /// Yields zeros when no data is loaded or the category is absent, so callers need no null
    /// checks.
    /// </summary>
    private (long Bytes, long Files) Usage(string key)
    {
        var cat = _data?.Categories.FirstOrDefault(x => x.Category == key);
        return (cat?.Bytes ?? 0, cat?.Files ?? 0);
    }

    private void Render()
    {
        if (_data is not { } data) return;
        _body.Children.Clear();
        _body.Children.Add(UsageCard(data));
        _body.Children.Add(Cards.Card("What's using your space", Breakdown(data)));
        // The upsell appears only for a known, non-premium user; a null user shows none.
        if (_model.User is { IsPremium: false }) _body.Children.Add(Upsell());
    }

    // MARK: used / quota

    private UIElement UsageCard(StorageBreakdown data)
    {
        // Clamping the quota to at least 1 keeps the percent and segment widths from dividing by
        // zero when the API reports no quota.
        var quota = Math.Max(data.QuotaBytes, 1);
        // For example, 7.5 GB used of 15 GB gives 50.
        var percent = (double)data.UsedBytes / quota * 100;

        var readout = Ui.HStack(8,
            Ui.Text(Format.Size(data.UsedBytes, 1), size: 30, weight: Ui.Bold),
            Ui.With(Ui.With(Ui.Text($"of {Format.Size(data.QuotaBytes, 0)}", size: 15, color: Theme.Muted,
                weight: Ui.Regular), t => t.VerticalAlignment = VerticalAlignment.Bottom),
                t => t.Margin = new Thickness(0, 0, 0, 5)));

        // Coloured segments sit on top of a neutral track.
        var track = new Grid { Height = 14, CornerRadius = new CornerRadius(5), Background = Theme.Brush(0xFFFFFF, 0.06) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        track.Children.Add(row);

        var segments = Categories
            .Select(c => (Label: c.Label, Color: Light(c), Bytes: Usage(c.Key).Bytes))
            .ToList();
        // Trash still counts toward usage, so it gets its own muted segment when non-empty.
        if (data.TrashBytes > 0) segments.Add(("Trash", Theme.MutedColor, data.TrashBytes));
        // Drops empty entries so neither the bar nor the legend shows zero-byte items.
        segments.RemoveAll(p => p.Bytes <= 0);

        // Proportions are fractions of the track, which needs its real width — so lay them
        // out when it's measured.
        var borders = segments.Select(p =>
        {
            var segment = new Border
            {
                Background = new SolidColorBrush(p.Color),
                CornerRadius = new CornerRadius(4),
            };
            ToolTipService.SetToolTip(segment, $"{p.Label}: {Format.Size(p.Bytes, 1)}");
            return (Segment: segment, p.Bytes);
        }).ToList();
        foreach (var (segment, _) in borders) row.Children.Add(segment);
        // Each segment is the track width times its share of the quota, but never under 0.6% of
        // the track so tiny categories stay visible; on a 600 px track with a 100 GB quota, 1 GB
        // gives 6 px while 10 MB is raised from 0.06 px to 3.6 px.
        track.SizeChanged += (_, e) =>
        {
            foreach (var (segment, bytes) in borders)
                segment.Width = Math.Max(e.NewSize.Width * 0.006, e.NewSize.Width * bytes / quota);
        };

        // Clamped to zero so an over-quota account never shows negative free space.
        var free = Math.Max(0, data.QuotaBytes - data.UsedBytes);
        // A share strictly between 0 and 1 would round to "0%", so it reads "Less than 1" instead;
        // exactly 0 still shows 0%.
        var caption = Ui.Footnote((percent is > 0 and < 1 ? "Less than 1" : Math.Round(percent).ToString("0")) + "% used · " + Format.Size(free, 1) + " free");
        // Above 90% used, the caption turns to the danger colour as a warning.
        if (percent > 90) caption.Foreground = Theme.Danger;

        // Legend — wraps onto more rows rather than being clipped.
        var legend = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 150, ItemHeight = 22 };
        foreach (var (label, color, bytes) in segments)
            legend.Children.Add(Ui.HStack(6,
                new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center },
                Ui.Caption($"{label} · {Format.Size(bytes, 1)}")));

        var stack = Ui.VStack(12, Ui.Caption("Used"), readout, track, caption);
        // The legend is left out entirely when no category or trash has any bytes.
        if (segments.Count > 0) stack.Children.Add(legend);
        return Ui.Panel(stack, 20, 14);
    }

    private UIElement Breakdown(StorageBreakdown data)
    {
        var rows = new List<UIElement>();
        // Unlike the usage bar, every category gets a row here, including empty ones.
        foreach (var c in Categories)
        {
            var (bytes, files) = Usage(c.Key);
            rows.Add(CategoryRow(new FileIcon(c.Tint, 34), Light(c), c.Label,
                Format.Plural(files, "file"), bytes, data.UsedBytes));
        }

        var trashIcon = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = Theme.Hover,
            Child = Ui.With(Ui.Icon("\uE74D", 15, Theme.Muted), i =>
            {
                i.HorizontalAlignment = HorizontalAlignment.Center;
                i.VerticalAlignment = VerticalAlignment.Center;
            }),
        };
        var trashText = Ui.VStack(2,
            Ui.Text("Trash", size: 13, weight: Ui.Medium),
            Ui.Caption("Still counts toward your storage until it's emptied", wrap: true));
        trashText.VerticalAlignment = VerticalAlignment.Center;
        var trailing = Ui.HStack(14);
        trailing.VerticalAlignment = VerticalAlignment.Center;
        // The review link and empty button appear only when there is trash; its size is shown
        // either way.
        if (data.TrashBytes > 0)
        {
            trailing.Children.Add(Ui.With(Ui.Link("Review trash", (_, _) => _model.Navigate(new Route.Trash())),
                l => l.VerticalAlignment = VerticalAlignment.Center));

            var empty = Cards.DangerButton("Empty trash", "\uE74D");
            // The button itself is handed on so the busy wrapper in EmptyTrashAsync receives it
            // while the request runs.
            empty.Click += async (_, _) => await EmptyTrashAsync(empty);
            trailing.Children.Add(empty);
        }
        trailing.Children.Add(Ui.With(Ui.Text(Format.Size(data.TrashBytes, 1), size: 13, weight: Ui.SemiBold),
            t => t.VerticalAlignment = VerticalAlignment.Center));

        var trashRow = Ui.Row([trashIcon], trashText, [trailing], 12);
        trashRow.Padding = new Thickness(18, 12, 18, 12);
        rows.Add(trashRow);

        return Cards.Rows([.. rows]);
    }

    private static UIElement CategoryRow(UIElement icon, Windows.UI.Color color, string title, string subtitle,
        long bytes, long used)
    {
        // How full this bar is against everything you use.
        var track = new Grid { Height = 4, CornerRadius = new CornerRadius(2), Background = Theme.Brush(0xFFFFFF, 0.06), Margin = new Thickness(0, 4, 0, 0) };
        var fill = new Border { CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(color), HorizontalAlignment = HorizontalAlignment.Left };
        track.Children.Add(fill);
        // The fill is a share of used space, not the quota, capped at 1; for example, 2 GB out of
        // 8 GB used fills a quarter of the track.
        var fraction = used > 0 ? Math.Min(1, (double)bytes / used) : 0;
        // A non-empty category gets at least 4 px so it stays visible; a zero-byte one gets no
        // fill.
        track.SizeChanged += (_, e) => fill.Width = bytes > 0 ? Math.Max(4, e.NewSize.Width * fraction) : 0;

        var text = Ui.VStack(2, Ui.Text(title, size: 13, weight: Ui.Medium), Ui.Caption(subtitle), track);
        text.VerticalAlignment = VerticalAlignment.Center;

        var size = Ui.With(Ui.Text(Format.Size(bytes, 1), size: 13, weight: Ui.SemiBold), t =>
        {
            t.VerticalAlignment = VerticalAlignment.Center;
            t.MinWidth = 80;
            t.TextAlignment = TextAlignment.Right;
        });

        var row = Ui.Row([icon], text, [size], 12);
        row.Padding = new Thickness(18, 12, 18, 12);
        return row;
    }

    private async Task EmptyTrashAsync(Button button)
    {
        // Nothing is deleted unless the user confirms; the dialog quotes the trash size from the
        // last loaded data, or 0 if none.
        var confirm = await Dialogs.ConfirmAsync(XamlRoot,
            "Empty trash?",
            $"Everything in the trash ({Format.Size(_data?.TrashBytes ?? 0, 1)}) will be deleted for good. This can't be undone.",
            "Empty trash", true);
        if (!confirm) return;

        var ok = await Cards.BusyAsync(button, _model.Api.EmptyTrashAsync, null, MainShell.Current?.Toasts);
        // A false result from BusyAsync ends the flow with no success toast and no reload.
        if (!ok) return;
        MainShell.Current?.Toasts.Show("Trash emptied");
        // The user is refreshed before the reload so Render sees current quota and premium state
        // when it decides on the upsell.
        _model.NotifyDriveChanged();
        await _model.RefreshUserAsync();
        await LoadAsync();
    }

    private UIElement Upsell()
    {
        var text = Ui.VStack(4,
            Ui.Text("Need more room?", size: 15, weight: Ui.SemiBold),
            Ui.Footnote("SeldaRia Premium gives you 5 TB of storage, plus HD shared videos and more control over your links.", wrap: true));
        // Opens the premium dialog without awaiting it.
        var learn = Ui.AccentButton("Learn more", null, true, (_, _) => Premium.PremiumDialog.ShowAsync(XamlRoot));
        learn.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Panel(Ui.Row([Cards.PremiumTile(40)], text, [learn], 14), 18, 14);
    }

    /// <summary>
    /// Key matches the API's category string, Label is shown to the user, and Tint picks the colour
    /// and the file icon.
    /// </summary>
    private sealed record Category(string Key, string Label, FileCategory Tint);
}
