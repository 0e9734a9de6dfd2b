/*
 * Shows one drive entry as a reusable grid row. The constructor builds every child control once.
 * Bind then refills them from a DriveItem and a RowContext, so the same instance can be rebound to
 * another item. To avoid needless work, the row remembers which column layout and which thumbnail
 * category it last used, and rebuilds those only when they change. SetDropHighlight switches the
 * row's drop-target look on or off.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.App.Drive
{
    /// <summary>A file or folder in the grid: the thumbnail, the name, and the metadata the view asks for.
    /// Everything is looked up through <see cref="RowContext"/>, so the same control serves the drive, search and
    /// trash.</summary>
    public sealed class FileRow : Grid
    {
        private readonly DrivePage _page;

        private readonly Grid _thumbHost;
        /// <summary>
        /// The thumbnail is kept together with its category so that Bind can reuse it and only
        /// change the image URL while the category stays the same.
        /// </summary>
        private CoverImage? _thumb;
        private FileCategory? _thumbCategory;
        private readonly TextBlock _name;
        private readonly StackPanel _badges;
        private readonly TextBlock _location;
        private readonly TextBlock _modified;
        private readonly TextBlock _size;
        private readonly Button _more;
        /// <summary>
        /// This is nullable so that on the first Bind, null never equals ctx.ShowLocation and the
        /// columns are always applied.
        /// </summary>
        private bool? _showsLocation;

        /// <summary>
        /// This is null until the first Bind, so the More button does nothing before the row is
        /// bound.
        /// </summary>
        public DriveItem? Item { get; private set; }

        public FileRow(DrivePage page)
        {
            _page = page;
            Height = 38;
            Background = Theme.Transparent;
            CornerRadius = new CornerRadius(6);

            _thumbHost = new Grid { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center };
            _name = Ui.With(Ui.Text("", 13, Ui.Regular), t =>
            {
                t.VerticalAlignment = VerticalAlignment.Center;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
            });
            _badges = Ui.HStack(6);
            _badges.VerticalAlignment = VerticalAlignment.Center;

            // The name cell sits in the default column 0, with the thumbnail, the name and the
            // badges spaced 10 apart.
            var nameCell = Ui.Row(new[] { _thumbHost }, _name, new[] { _badges }, 10);
            nameCell.Margin = new Thickness(0, 0, 12, 0);
            Children.Add(nameCell);

            _location = Cell(1);
            _modified = Cell(2);
            _size = Cell(3);

            _more = Ui.IconButton("\uE712", "More actions", null, 14, Theme.Muted);
            _more.Padding = new Thickness(6);
            _more.VerticalAlignment = VerticalAlignment.Center;
            _more.HorizontalAlignment = HorizontalAlignment.Right;
            // Item is read when the click happens, so after a rebind the menu opens for the
            // current item.
            _more.Click += (_, _) => { if (Item is { } i) _page.ShowItemMenu(i, _more); };
            SetColumn(_more, 4);
            Children.Add(_more);

            // The lambda is evaluated later, so it returns the node of whatever item is bound at
            // that time.
            DropTargets.AttachRow(this, page, () => Item?.Node);
        }

        private TextBlock Cell(int column)
        {
            var t = Ui.With(Ui.Text("", 12, Ui.Regular, Theme.Muted), x =>
            {
                x.VerticalAlignment = VerticalAlignment.Center;
                x.Margin = new Thickness(0, 0, 10, 0);
            });
            SetColumn(t, column);
            Children.Add(t);
            return t;
        }

        public void Bind(DriveItem item, RowContext ctx)
        {
            Item = item;
            var n = item.Node;
            // The columns are re-laid only when ShowLocation flips, for example from the drive
            // (false) to search (true).
            if (_showsLocation != ctx.ShowLocation) { ListColumns.Apply(this, ctx.ShowLocation); _showsLocation = ctx.ShowLocation; }

            var category = n.Category;
            // A folder followed by another folder keeps its CoverImage and just loads the new URL,
            // while a folder followed by an image builds a new one.
            if (_thumb is null || _thumbCategory != category)
            {
                _thumb = new CoverImage(category, n.CoverUrl, 6, Stretch.UniformToFill, 14);
                _thumbCategory = category;
                _thumbHost.Children.Clear(); _thumbHost.Children.Add(_thumb);
            }
            else _thumb.Load(n.CoverUrl);

            _name.Text = n.Name;
            _name.Foreground = n.Blocked ? Theme.Muted : Theme.Text;
            ToolTipService.SetToolTip(_name, n.Name);
            // Blocked items and items marked as cut in the context are dimmed to 0.55 opacity.
            Opacity = n.Blocked || ctx.IsCut(n.Id) ? 0.55 : 1;

            // The badges are rebuilt on every bind because the row may have shown another item
            // before.
            _badges.Children.Clear();
            if (n.Blocked) _badges.Children.Add(Ui.Badge("Removed", Theme.Brush(0xC81E1E, 0.18), Theme.Danger));
            if (n.IsShared)
            {
                if (ctx.ShowLinkSettings) foreach (var c in DriveFormat.ShareChips(n.Share)) _badges.Children.Add(c);
                _badges.Children.Add(DriveFormat.Glyph("\uE71B", Theme.Muted, "Shared with a link"));
            }
            if (n.Starred && ctx.ShowStar) _badges.Children.Add(DriveFormat.Glyph("\uE735", Theme.Star, "Starred"));
            if (n.Views > 0) _badges.Children.Add(Ui.With(Ui.HStack(3,
                DriveFormat.Glyph("\uE890", Theme.Muted, "Views", 10),
                Ui.With(Ui.Text(Format.Count(n.Views), 11, Ui.Regular, Theme.Muted),
                        t => t.VerticalAlignment = VerticalAlignment.Center)),
                s => ToolTipService.SetToolTip(s, Format.Plural(n.Views, "view"))));
            // The pending-cover glyph appears only for files whose cover is pending and that have
            // no cover URL yet.
            if (!n.IsFolder && DriveFormat.CoverPending(n) && n.CoverUrl is null)
                _badges.Children.Add(Ui.With(DriveFormat.Glyph("\uE8B9", Theme.Muted, "Making a cover…", 10),
                    i => i.Opacity = 0.6));

            _location.Text = ctx.ShowLocation ? ctx.Location(n.ParentId) : "";
            // In trash, the date shown falls back to UpdatedAt when TrashedAt is null.
            var when = ctx.IsTrash ? n.TrashedAt ?? n.UpdatedAt : n.UpdatedAt;
            _modified.Text = Format.Date(when);
            ToolTipService.SetToolTip(_modified, Format.FullDate(when));
            _size.Text = DriveFormat.SizeText(n);

            // A per-item accessible name tells screen-reader users apart the many More buttons.
            AutomationProperties.SetName(_more, "More actions for " + n.Name);
        }

        /// <summary>
        /// Turning the highlight on sets an accent fill and a 1-pixel accent border, and turning it
        /// off clears both.
        /// </summary>
        public void SetDropHighlight(bool on)
        {
            Background = on ? Theme.AccentSoft : Theme.Transparent;
            BorderBrush = on ? Theme.Accent : null;
            BorderThickness = new Thickness(on ? 1 : 0);
        }
    }
}
