/*
 * Builds a statistics panel for one share link. The constructor checks the shared app model's user
 * for Premium. If the user has it, the constructor starts an async load; otherwise it shows a
 * locked state whose button calls the supplied upgrade action. The load swaps Content from a
 * loading indicator to the built view. It goes back to the locked state if the API reports
 * premium_required, or to an error state whose retry button reruns the load. The built view stacks
 * the total cards, the 30-day chart and, when the link has a download limit, a usage caption.
 */
using System.Globalization;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace SeldaRia.App.Drive;

/// <summary>
/// Opens, plays and downloads for one share link, Premium only: one card per
/// metric, then a 30-day bar chart with grey gridlines at the busiest day and
/// at half of it.
/// </summary>
internal sealed class LinkStatsView : UserControl
{
    /// <summary>
    /// Index order matters: Build and Chart fill their count arrays as opens, plays, downloads and
    /// read Metrics by the same index. Reordering only this array would mislabel and recolor the
    /// data.
    /// </summary>
    private static readonly (string label, uint color, string glyph)[] Metrics =
    [
        ("Opens", 0xFF5708u, "\uE890"),
        ("Plays", 0x60A5FAu, "\uE768"),
        ("Downloads", 0x6EE7B7u, "\uE896"),
    ];

    private readonly Node _node;
    private readonly Action _upgrade;

    public LinkStatsView(Node node, Action upgrade)
    {
        _node = node;
        _upgrade = upgrade;
        // Stats show only when IsPremium is exactly true. A null user or a null flag falls to the
        // locked view, and no request is made.
        if (AppModel.Shared.User?.IsPremium != true)
        {
            Content = Locked();
            return;
        }
        _ = LoadAsync();   // exceptions caught inside LoadAsync
    }

    private StackPanel Locked() => Ui.EmptyState("\uE9D2", "Link stats are part of Premium",
        "See how many people open, play and download this link, day by day for 30 days.",
        Ui.AccentButton("Get Premium", "\uECA5", onClick: (_, _) => _upgrade()));

    private async Task LoadAsync()
    {
        Content = Ui.Loading();
        // Content shows the loading indicator until this line or a catch replaces it. The server
        // can still answer premium_required after the local check passed.
        try { Content = Build(await AppModel.Shared.Api.ShareStatsAsync(_node.Id)); }
        catch (ApiException failure) when (failure.Code == "premium_required") { Content = Locked(); }
        catch (Exception failure)
        {
            // Only an ApiException's message reaches the user; any other exception gets a generic
            // line. Retry discards the new task, as the constructor does.
            Content = Ui.EmptyState("\uE9D2", "Couldn't load stats",
                failure is ApiException api ? api.Message : "Please try again.",
                Ui.GhostButton("Try again", "\uE72C", true, (_, _) => _ = LoadAsync()));
        }
    }

    private UIElement Build(ShareStats stats)
    {
        var totals = new Grid { ColumnSpacing = 10 };
        long[] counts = [stats.Opens, stats.Plays, stats.Downloads];
        for (var i = 0; i < Metrics.Length; i++)
        {
            totals.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var (label, color, glyph) = Metrics[i];
            Border card = Ui.Panel(Ui.VStack(4,
                Ui.HStack(6,
                    Ui.With(Ui.Icon(glyph, size: 12, color: Theme.Brush(color)),
                        x => x.VerticalAlignment = VerticalAlignment.Center),
                    Ui.Caption(label)),
                Ui.Text(Format.CountShort(counts[i]), 22, Ui.Bold)),
                12, 10);
            // The card shows the short count, and the tooltip gives the full number.
            ToolTipService.SetToolTip(card, $"{Format.Number(counts[i])} {label.ToLowerInvariant()} since the link was made");
            Grid.SetColumn(card, i);
            totals.Children.Add(card);
        }

        var content = Ui.VStack(14, totals,
            Ui.VStack(2, Ui.Text("Last 30 days", 13, Ui.SemiBold),
                Ui.Caption("Opens, plays and downloads per day (UTC)")),
            Chart(stats));

        // This runs only when Share is non-null and MaxDownloads has a value, which is bound to
        // limit.
        if (_node.Share is { MaxDownloads: { } limit } share)
            content.Children.Add(Ui.Caption($"{Format.Number(share.DownloadsUsed)} of {Format.Number(limit)} downloads used."));
        return content;
    }

    /// <summary>
    /// 30 bars (UTC days with no activity simply stay empty), scaled against
    /// the busiest day, with one grey gridline at the top and another at half
    /// height.
    /// </summary>
    private static UIElement Chart(ShareStats stats)
    {
        var today = DateTime.UtcNow.Date;
        // For duplicate entries on one day, the first wins. Lookups use the raw Day strings, so
        // they must match the invariant yyyy-MM-dd keys built below.
        var byDay = stats.Daily.GroupBy(d => d.Day).ToDictionary(g => g.Key, g => g.First());
        // i runs from 0 to 29, giving today minus 29 days through today, oldest first; i = 29 is
        // today.
        var days = Enumerable.Range(0, 30).Select(i => today.AddDays(i - 29)).ToList();
        var data = days.Select(d =>
        {
            var key = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A day with no entry gets a fresh ShareStatsDay with only Day set, so its bars use
            // that type's default counts.
            return (day: d, value: byDay.GetValueOrDefault(key) ?? new ShareStatsDay { Day = key });
        }).ToList();
        // max is the largest single metric on any day, floored at 1 so the bar division never
        // divides by zero. With no activity it is 1.
        var max = Math.Max(1, data.Max(p => Math.Max(p.value.Opens, Math.Max(p.value.Plays, p.value.Downloads))));

        var plot = new Grid { Height = 150, BorderBrush = Theme.Border, BorderThickness = new(0, 0, 0, 1) };
        foreach (double y in new double[] { 0, 75 })
            plot.Children.Add(new Rectangle { Height = 1, Fill = Theme.Border,
                VerticalAlignment = VerticalAlignment.Top, Margin = new(0, y, 0, 0), Opacity = 0.6 });

        var bars = new Grid();
        for (var i = 0; i < data.Count; i++)
        {
            bars.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var (day, sample) = data[i];
            long[] counts = [sample.Opens, sample.Plays, sample.Downloads];
            var stack = Ui.HStack(1);
            stack.HorizontalAlignment = HorizontalAlignment.Center;
            stack.VerticalAlignment = VerticalAlignment.Bottom;
            // Bar height is count / max * 144, and nonzero counts are lifted to at least 2 so tiny
            // values stay visible. For example, with max 50, a count of 10 gives 28.8 and a count
            // of 0 gives 0.
            for (var m = 0; m < counts.Length; m++)
                stack.Children.Add(new Rectangle
                {
                    Width = 4,
                    Height = Math.Max(counts[m] > 0 ? 2 : 0, (double)counts[m] / max * 144),
                    RadiusX = 1, RadiusY = 1,
                    Fill = Theme.Brush(Metrics[m].color),
                    VerticalAlignment = VerticalAlignment.Bottom,
                });
            // The transparent background lets the whole column, not just the thin bars, receive
            // pointer input for the tooltip.
            var column = new Grid { Background = Theme.Transparent };
            column.Children.Add(stack);
            ToolTipService.SetToolTip(column, $"{day:MMM d}: {Format.Plural(sample.Opens, "open")} · {Format.Plural(sample.Plays, "play")} · {Format.Plural(sample.Downloads, "download")}");
            Grid.SetColumn(column, i);
            bars.Children.Add(column);
        }
        plot.Children.Add(bars);
        // The overlay appears only when every day sums to zero, and it is drawn over the empty
        // bars.
        if (data.All(p => p.value.Opens + p.value.Plays + p.value.Downloads == 0))
            plot.Children.Add(Ui.Footnote("No activity yet").With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }));

        // The axis label shows max, so it reads 1 when there is no activity.
        TextBlock axis = Ui.Caption(Format.CountShort(max)).With(t => t.HorizontalAlignment = HorizontalAlignment.Left);
        var labels = new Grid();
        // days[15] is 14 days before today, roughly the middle of the range.
        labels.Children.Add(Ui.Caption(days[0].ToString("MMM d", CultureInfo.CurrentCulture)).With(t => t.HorizontalAlignment = HorizontalAlignment.Left));
        labels.Children.Add(Ui.Caption(days[15].ToString("MMM d", CultureInfo.CurrentCulture)).With(t => t.HorizontalAlignment = HorizontalAlignment.Center));
        labels.Children.Add(Ui.Caption("Today").With(t => t.HorizontalAlignment = HorizontalAlignment.Right));

        var legend = Ui.HStack(14);
        foreach (var (name, color, _) in Metrics)
            legend.Children.Add(Ui.HStack(5,
                new Ellipse { Width = 8, Height = 8, Fill = Theme.Brush(color), VerticalAlignment = VerticalAlignment.Center },
                Ui.Caption(name)));

        return Ui.VStack(4, axis, plot, labels,
            legend.With(l => l.Margin = new(0, 6, 0, 0)));
    }
}
