/*
 * A reusable grid card that shows one drive item. The top row holds a cover image with overlays:
 * badges at the top right, a duration chip at the bottom right and a "Making cover…" chip at the
 * bottom left. The fixed bottom row holds a type icon, the name, a meta line and a more-actions
 * button. The constructor builds this tree once, and Bind refills it from a DriveItem and
 * RowContext, so one card can be rebound to other items. The more button and the drop target read
 * Item when they fire, so they act on whatever item was bound last. SetDropHighlight changes the
 * frame's border and background for drag feedback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.App.Drive;

/// <summary>
/// Grid card; Bind updates it in place.
/// </summary>
public sealed class FileCard : Grid
{
    readonly DrivePage _page;
    readonly Border _frame;
    readonly Grid _coverHost;
    /// <summary>
    /// Kept together with _coverCategory, so the cover control is rebuilt only when the category
    /// changes and is reloaded in place otherwise.
    /// </summary>
    CoverImage? _cover;
    FileCategory? _coverCategory;
    readonly StackPanel _badges;
    readonly Border _duration;
    readonly TextBlock _durationText;
    readonly Border _making;
    readonly Grid _iconHost;
    readonly TextBlock _name;
    readonly TextBlock _meta;
    readonly Button _more;

    /// <summary>
    /// Stays null until the first Bind, which is why the more-button handler checks for null.
    /// </summary>
    public DriveItem Item { get; private set; } = null!;

    public FileCard(DrivePage page)
    {
        _page = page;
        Margin = new Thickness(5);

        var stack = new Grid();
        // Row 0 takes the remaining height for the cover, and row 1 is a fixed 54 pixels for the
        // name strip.
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });

        // Only the top corners are rounded, at 11 rather than the frame's 12, so the cover sits
        // inside the frame's 1-pixel border.
        _coverHost = new Grid { CornerRadius = new CornerRadius(11, 11, 0, 0) };
        stack.Children.Add(_coverHost);

        // Badge + duration overlays.
        var overlays = new Grid { Padding = new Thickness(8) };
        _badges = Ui.HStack(4);
        _badges.HorizontalAlignment = HorizontalAlignment.Right;
        _badges.VerticalAlignment = VerticalAlignment.Top;
        overlays.Children.Add(_badges);
        _durationText = Ui.Text("", 11, Ui.SemiBold, Theme.White);
        _duration = new Border
        {
            Background = Theme.Brush(0x000000, 0.6), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 1, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = _durationText
        };
        overlays.Children.Add(_duration);
        _making = new Border
        {
            Background = Theme.Brush(0x000000, 0.55), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 1, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = Ui.Text("Making cover…", 11, Ui.Medium, Theme.White)
        };
        overlays.Children.Add(_making);
        // The overlays share row 0 with _coverHost and are added after it, so they draw on top of
        // the cover.
        stack.Children.Add(overlays);

        _iconHost = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
        _name = Ui.Text("", 13, Ui.Medium);
        _meta = Ui.Text("", 11, Ui.Regular, Theme.Muted);
        _more = Ui.IconButton("\uE712", "More actions", null, 13, Theme.Muted);
        _more.Padding = new Thickness(6);
        _more.VerticalAlignment = VerticalAlignment.Center;
        // Item is read at click time, so the menu opens for the item currently bound, not the one
        // bound when the card was built.
        _more.Click += (_, _) => { if (Item != null) _page.ShowItemMenu(Item, _more); };

        var bottom = Ui.Row(new UIElement[] { _iconHost }, Ui.With(Ui.VStack(1, _name, _meta),
                s => s.VerticalAlignment = VerticalAlignment.Center), new UIElement[] { _more }, 8);
        bottom.Padding = new Thickness(10, 6, 4, 6);
        Grid.SetRow(bottom, 1);
        stack.Children.Add(bottom);

        _frame = new Border
        {
            Background = Theme.Surface, BorderBrush = Theme.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Child = stack
        };
        Children.Add(_frame);

        // The node is passed as a getter, so drops resolve against the node bound at drop time, or
        // null before any Bind.
        DropTargets.AttachRow(this, page, () => Item?.Node);
    }

    public void Bind(DriveItem item, RowContext ctx)
    {
        Item = item;
        var node = item.Node;

        // A new CoverImage is built on the first bind or when the category differs from the last
        // one. Otherwise the existing control just loads the new cover URL.
        if (_cover == null || _coverCategory != node.Category)
        {
            // The placeholder size is 40 for folders and 34 for files.
            _cover = new CoverImage(node.Category, node.CoverUrl, 0, Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                node.IsFolder ? 40 : 34);
            _coverCategory = node.Category;
            _coverHost.Children.Clear(); _coverHost.Children.Add(_cover);
        }
        else _cover.Load(node.CoverUrl);

        // The small icon is replaced on every bind because it depends on the category.
        _iconHost.Children.Clear();
        _iconHost.Children.Add(new FileIcon(node.Category, 22));
        _name.Text = node.Name;
        ToolTipService.SetToolTip(this, node.Blocked ? "Removed for breaking the content rules" : node.Name);
        // Folders show DriveFormat.SizeText unless it is empty or "—", and fall back to "Folder".
        // Files show "size · date", and in trash the date is TrashedAt, or UpdatedAt when that is
        // null.
        _meta.Text = node.IsFolder
            ? DriveFormat.SizeText(node) is { Length: > 0 } s && s != "—" ? s : "Folder"
            : Format.Size(node.Size) + " · " + Format.Date(ctx.IsTrash ? node.TrashedAt ?? node.UpdatedAt : node.UpdatedAt);
        // When enabled, the location of the parent is appended, for example "2 MB · date ·
        // location".
        if (ctx.ShowLocation) _meta.Text += " · " + ctx.Location(node.ParentId);
        // Blocked items and items on the cut clipboard are dimmed to 0.55 opacity.
        Opacity = node.Blocked || ctx.IsCut(node.Id) ? 0.55 : 1;

        // Badges are cleared first so a rebound card never keeps the previous item's badges. They
        // are added in the order removed, shared, password, starred, views.
        _badges.Children.Clear();
        if (node.Blocked)
            _badges.Children.Add(Ui.Badge("Removed", Theme.Brush(0xc81e1e, 0.85), Theme.White));
        if (node.IsShared) _badges.Children.Add(Pill("\uE71B", Theme.White, "Shared with a link"));
        if (node.Share is { HasPassword: true }) _badges.Children.Add(Pill("\uE72E", Theme.White, "Password"));
        // The star badge needs both the node's flag and the context's ShowStar.
        if (node.Starred && ctx.ShowStar) _badges.Children.Add(Pill("\uE735", Theme.Star, "Starred"));
        if (node.Views > 0)
        {
            var views = new Border
            {
                Background = Theme.Brush(0x000000, 0.55), CornerRadius = new CornerRadius(999),
                Padding = new Thickness(6, 2, 7, 3),
                Child = Ui.HStack(3, Ui.With(Ui.Icon("\uE890", 9, Theme.White),
                    i => i.VerticalAlignment = VerticalAlignment.Center),
                    Ui.Text(Format.Count(node.Views), 10, Ui.SemiBold, Theme.White))
            };
            ToolTipService.SetToolTip(views, Format.Plural(node.Views, "view"));
            _badges.Children.Add(views);
        }
        // The duration chip shows only for a positive duration. Its text is set whenever a value
        // exists, even when the chip stays hidden.
        var seconds = node.Media?.DurationS;
        Ui.SetVisible(_duration, seconds is > 0);
        if (seconds is { } s2) _durationText.Text = Format.Duration(s2);
        // The pending-cover chip shows only for files without a cover URL that
        // DriveFormat.CoverPending reports as pending.
        Ui.SetVisible(_making, !node.IsFolder && node.CoverUrl == null && DriveFormat.CoverPending(node));
        AutomationProperties.SetName(_more, "More actions for " + node.Name);
    }

    /// <summary>
    /// Builds a 20×20 round chip; the 999 corner radius is clamped to a full circle.
    /// </summary>
    static Border Pill(string glyph, Microsoft.UI.Xaml.Media.Brush color, string tooltip)
    {
        var pill = new Border
        {
            Background = Theme.Brush(0x000000, 0.55), CornerRadius = new CornerRadius(999),
            Width = 20, Height = 20,
            Child = Ui.With(Ui.Icon(glyph, 9, color), i =>
            {
                i.HorizontalAlignment = HorizontalAlignment.Center;
                i.VerticalAlignment = VerticalAlignment.Center;
            })
        };
        ToolTipService.SetToolTip(pill, tooltip);
        return pill;
    }

    /// <summary>
    /// Drag-over feedback uses an accent border 2 pixels wide and an accent-soft fill, and reverts
    /// to the normal 1-pixel border and surface.
    /// </summary>
    public void SetDropHighlight(bool on)
    {
        _frame.BorderBrush = on ? Theme.Accent : Theme.Border;
        _frame.BorderThickness = new Thickness(on ? 2 : 1);
        _frame.Background = on ? Theme.AccentSoft : Theme.Surface;
    }
}
