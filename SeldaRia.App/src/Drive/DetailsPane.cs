/*
 * Builds the docked panel's content for the current drive selection and rebuilds it whenever the
 * selection changes. Show is the entry point: a single item is laid out by Details, while no
 * selection gets a hint and several items get a one-line summary. Details stacks a preview, title
 * and status badge, a row of action buttons, a facts section, and cover and sharing sections,
 * passing every action back to the owning page. The location fact arrives later from
 * FillLocationAsync, which checks the shared _version counter so that a result for an older build
 * is dropped. _shownId and _shownJson let a repeated call for an unchanged single item skip the
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldaRia.Core;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;

namespace SeldaRia.App.Drive;

/// <summary>
/// The docked details and sharing panel: the single selected item's preview, metadata and
/// actions, or a summary of the selection.
/// </summary>
public sealed class DetailsPane : UserControl
{
    /// <summary>
    /// Owning page: it supplies the API client, and every button, link and the location lookup call
    /// back into it.
    /// </summary>
    readonly DrivePage _page;
    /// <summary>
    /// The one container that every rebuild clears and refills; it is the scroll viewer's content.
    /// </summary>
    readonly StackPanel _stack;
    int _version;
    /// <summary>
    /// Id and comparison key of the single item on screen; both are null while a hint or summary is
    /// shown.
    /// </summary>
    string? _shownId;
    string? _shownJson;

    public DetailsPane(DrivePage page)
    {
        _page = page;
        _stack = Ui.VStack(16);
        _stack.Padding = new Thickness(16, 14, 16, 24);

        // Only a left border is drawn, at thickness 1, and horizontal scrolling is off, so the
        // panel scrolls vertically only.
        Content = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new ScrollViewer
            {
                Content = _stack,
                HorizontalScrollMode = ScrollMode.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
    }

    public void Show(IReadOnlyList<Node> selected, Route route, IReadOnlyList<Crumb> crumbs, string folderId)
    {
        // Every call that rebuilds the panel bumps the version; a refresh that keeps the panel
        // leaves it as it was. Pending location lookups compare against it so that a late result
        // never lands in a panel built for another selection.
        var version = ++_version;
        if (selected.Count == 1)
        {
            // The key is the item's encoded JSON followed by the trash flag, so either a change to
            // any encoded field or a switch into or out of the trash view produces a different key
            // and forces a rebuild.
            var key = $"{ApiJson.Encode(selected[0])}{route is Route.Trash}";
            // Undoing the bump keeps _version equal to the value handed to the still-visible
            // panel, so its pending location lookup can still fill in the link.
            if (_shownId == selected[0].Id && _shownJson == key) { --_version; return; } // a refresh, changing nothing
            _shownId = selected[0].Id;
            _shownJson = key;
            _stack.Children.Clear();
            Details(selected[0], route is Route.Trash, version);
            return;
        }
        // Clearing these means the next single selection always rebuilds, even when it is the item
        // shown before.
        _shownId = null;
        _shownJson = null;
        _stack.Children.Clear();
        if (selected.Count == 0)
        {
            _stack.Children.Add(Hint("\uE946", "Details", "Select a file or folder to see its details."));
        }
        else
        {
            // Folders count only toward the folder total, and only files add to the byte total.
            // For example, 2 folders plus 3 files gives a folder part, a file part and a size part
            // joined by middle dots, and the size part is left out when the files total 0 bytes.
            var folders = 0;
            foreach (var node in selected)
                if (node.IsFolder) folders++;
            var files = selected.Count - folders;
            long total = 0;
            foreach (var node in selected)
                if (!node.IsFolder) total += node.Size;
            var parts = new List<string>();
            if (folders > 0) parts.Add(Format.Plural(folders, "folder"));
            if (files > 0) parts.Add(Format.Plural(files, "file"));
            if (total > 0) parts.Add(Format.Size(total));
            _stack.Children.Add(Hint("\uE8B3", Format.Number(selected.Count) + " items selected", string.Join(" · ", parts)));
        }
    }

    /// <summary>
    /// Centered placeholder with an icon, a headline and a footnote, placed 60 units below the top.
    /// </summary>
    static StackPanel Hint(string glyph, string title, string message)
    {
        var stack = Ui.VStack(8,
            Ui.With(Ui.Icon(glyph, 26, Theme.Muted), i => i.HorizontalAlignment = HorizontalAlignment.Center),
            Ui.With(Ui.Headline(title), t => t.HorizontalAlignment = HorizontalAlignment.Center),
            Ui.With(Ui.Footnote(message), t =>
            {
                t.HorizontalAlignment = HorizontalAlignment.Center;
                t.TextAlignment = TextAlignment.Center;
            }));
        stack.Margin = new Thickness(0, 60, 0, 0);
        return stack;
    }

    /// <summary>
    /// Appends the sections to _stack in display order. In the trash view the actions become
    /// Restore and Delete forever, and the location, cover and sharing parts are left out.
    /// </summary>
    void Details(Node node, bool trash, int version)
    {
        var client = _page.ApiClient;
        var category = node.Category;

        // The preview: the item's cover, with the running time over it for media.
        var preview = new Grid
        {
            Height = 150,
            CornerRadius = new CornerRadius(12),
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
        };
        preview.Children.Add(new CoverImage(category, node.CoverUrl, 12, Stretch.UniformToFill, 48));
        // The running-time overlay is added only when a duration exists and is above zero; a null
        // or 0 duration shows just the cover.
        if (node.Media?.DurationS is { } duration && duration > 0)
            preview.Children.Add(new Border
            {
                Background = Theme.Brush(0x000000u, 0.6),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = Ui.Text(Format.Duration(duration), 11, Ui.SemiBold, Theme.White),
            });
        _stack.Children.Add(preview);

        var title = Ui.With(Ui.Text(node.Name, 15, Ui.SemiBold, null, wrap: true), t =>
        {
            t.IsTextSelectionEnabled = true;
            t.TextWrapping = TextWrapping.Wrap;
        });

        // The first matching case wins: blocked, then trash, then shared. So a blocked item seen
        // in the trash still reads "Removed".
        var (statusText, statusColor) = node.Blocked ? ("Removed", Theme.Danger)
                                      : trash ? ("In the trash", Theme.Muted)
                                      : node.IsShared ? ("Shared link on", Theme.Good)
                                      : ("Private", Theme.Muted);
        var badge = new Border
        {
            Background = Theme.Surface2,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 2, 9, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = Ui.HStack(6,
                new Ellipse { Width = 6, Height = 6, Fill = statusColor, VerticalAlignment = VerticalAlignment.Center },
                Ui.Text(statusText, 11, Ui.Medium, statusColor)),
        };

        // When SizeText yields the dash placeholder, the caption shows the type name instead.
        var size = DriveFormat.SizeText(node);
        _stack.Children.Add(Ui.VStack(6,
            title,
            Ui.Caption(size != "—" ? size : DriveFormat.TypeName(node)),
            badge));

        // The page's bulk actions take a list, so the single item is wrapped in one.
        var nodes = new List<Node> { node };
        var actions = new Grid { ColumnSpacing = 6 };

        // Each call adds one equal-width star column and places the button at index
        // Children.Count. The buttons therefore line up left to right in call order, for example
        // Open at 0 and Trash at 3.
        void action(string label, string glyph, Action act, bool danger = false, bool enabled = true)
        {
            var button = new Button
            {
                Content = Ui.VStack(4, Ui.With(Ui.Icon(glyph, 15, danger ? Theme.Danger : Theme.Text), i => i.HorizontalAlignment = HorizontalAlignment.Center),
                                       Ui.With(Ui.Text(label, 11, Ui.Medium, danger ? Theme.Danger : Theme.Muted), t => t.HorizontalAlignment = HorizontalAlignment.Center)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(4, 8, 4, 7),
                CornerRadius = new CornerRadius(10),
                Background = Theme.Surface2,
                BorderBrush = Theme.Border,
                IsEnabled = enabled,
            };
            AutomationProperties.SetName(button, label); // icon + text would otherwise read both, or neither well
            button.Click += (_, _) => act();
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(button, actions.Children.Count);
            actions.Children.Add(button);
        }

        // The trash view gets two buttons and the normal view four. Share stays in the row for
        // blocked items but is disabled.
        if (trash)
        {
            action("Restore", "\uE777", () => _page.RestoreAsync(nodes));
            action("Delete forever", "\uE74D", () => _page.DeleteForeverAsync(nodes), danger: true);
        }
        else
        {
            action("Open", node.IsFolder ? "\uE838" : "\uE8A7", () => _page.Open(node));
            action("Share", "\uE72D", () => _page.ShareAsync(node), enabled: !node.Blocked);
            action("Download", "\uE896", () => _page.Download(nodes));
            action("Trash", "\uE74D", () => _page.TrashAsync(nodes), danger: true);
        }
        _stack.Children.Add(actions);

        var info = Ui.VStack(10);

        // "Location" is filled in afterwards, and shown as a link that takes you there.
        info.Children.Add(Fact("Type", node.IsFolder ? "Folder" : DriveFormat.TypeName(node) + (string.IsNullOrEmpty(node.Mime) ? "" : " · " + node.Mime)));
        // Files show a formatted size plus the exact byte count. Folders show a contents line only
        // when ItemCount is known.
        if (!node.IsFolder) info.Children.Add(Fact("Size", $"{Format.Size(node.Size)} ({Format.Number(node.Size)} bytes)"));
        else if (node.ItemCount is not null) info.Children.Add(Fact("Contents", DriveFormat.SizeText(node)));
        if (!trash)
        {
            // The link starts as an ellipsis and already works before the path arrives, because
            // its click only asks the page to show the folder.
            var link = Ui.Link("…", (_, _) => _page.ShowInFolder(node));
            link.HorizontalAlignment = HorizontalAlignment.Left;
            info.Children.Add(Ui.VStack(2, Ui.Caption("Location"), link));
            // Not awaited, so the panel appears at once and the text is swapped in later.
            _ = FillLocationAsync(node, link, version);
        }
        // The streaming text is shown only when MediaStatus returns a value. Its color is danger
        // for "failed", good for "ready", and the star color for any other status.
        if (DriveFormat.MediaStatus(node) is { } streaming)
            info.Children.Add(Fact("Streaming", streaming,
                node.Media?.Status switch { "failed" => Theme.Danger, "ready" => Theme.Good, _ => Theme.Star },
                tooltip: "How shared viewers stream it. You always play the original."));
        // The trash date appears only in the trash view and only when TrashedAt has a value.
        if (trash && node.TrashedAt is { } trashed) info.Children.Add(Fact("Trashed", Format.FullDate(trashed)));
        info.Children.Add(Fact("Modified", Format.FullDate(node.UpdatedAt)));
        info.Children.Add(Fact("Created", Format.FullDate(node.CreatedAt)));
        if (node.Starred) info.Children.Add(Fact("Starred", "Yes", Theme.Star));
        // Shown when either count is above zero. For example, 3 views and 0 downloads still prints
        // both parts.
        if (node.Views > 0 || node.Downloads > 0)
            info.Children.Add(Fact("Activity", $"{Format.Plural(node.Views, "view")} · {Format.Plural(node.Downloads, "download")}"));
        if (node.Blocked) info.Children.Add(Fact("Access", "Removed for breaking the content rules", Theme.Danger));
        _stack.Children.Add(Section("Details", info));

        // The cover section is for files outside the trash only.
        if (!node.IsFolder && !trash)
        {
            // Checked in order: a custom source, then a ready automatic cover, then a pending one,
            // and otherwise none.
            var status = node.CoverSource == "custom" ? "Your own image."
                       : node.CoverStatus == "ready" ? "Made automatically from the file."
                       : DriveFormat.CoverPending(node) ? "Being made…"
                       : "None yet. An icon is shown instead.";
            // The link reads "Change" when a cover URL exists or the status is ready, and "Set"
            // otherwise. The reset link is added only for custom covers.
            var cover = Ui.HStack(14, Ui.Link(node.CoverUrl is not null || node.CoverStatus == "ready" ? "Change cover…" : "Set cover…", (_, _) => _page.ChooseCoverAsync(node)));
            if (node.CoverSource == "custom") cover.Children.Add(Ui.Link("Reset to automatic", (_, _) => _page.ResetCoverAsync(node)));
            _stack.Children.Add(Section("Cover", Ui.VStack(6, Ui.Footnote(status), cover)));
        }

        if (!trash)
        {
            var sharing = Ui.VStack(8);
            // The URL box and its buttons appear only when a share token exists. Without a token,
            // blocked items get the removal note and all others the private note.
            if (node.ShareToken is { } token)
            {
                var url = client.ShareUrl(token);
                var box = new TextBox
                {
                    Text = url,
                    IsReadOnly = true,
                    FontFamily = Theme.MonoFont,
                    FontSize = 11,
                    MinHeight = 32,
                    Padding = new Thickness(8, 6, 8, 6),
                    CornerRadius = new CornerRadius(8),
                };
                AutomationProperties.SetName(box, "Share link");
                var copy = Ui.IconButton("\uE8C8", "Copy link", null, 14);
                // The glyph is swapped on click, and a one-shot timer from this control's
                // dispatcher queue puts the copy glyph back 1.5 seconds later on the UI thread.
                // Each click starts its own timer.
                copy.Click += (_, _) =>
                {
                    Shell.CopyText(url);
                    if (copy.Content is FontIcon icon) icon.Glyph = "\uE73E";
                    var timer = DispatcherQueue.CreateTimer();
                    timer.Interval = TimeSpan.FromSeconds(1.5);
                    timer.IsRepeating = false;
                    timer.Tick += (_, _) =>
                    {
                        if (copy.Content is FontIcon done) done.Glyph = "\uE8C8";
                    };
                    timer.Start();
                };
                var open = Ui.IconButton("\uE8A7", "Open in browser", (_, _) => Shell.OpenUrl(url), 14);
                sharing.Children.Add(Ui.Row([], box, [copy, open], 4));

                var chips = DriveFormat.ShareChips(node.Share).ToList();
                if (chips.Count > 0)
                {
                    var list = Ui.VStack(4);
                    foreach (var item in chips)
                    {
                        // Chips that are framework elements are left-aligned; any other element is
                        // added unchanged.
                        if (item is FrameworkElement element) element.HorizontalAlignment = HorizontalAlignment.Left;
                        list.Children.Add(item);
                    }
                    sharing.Children.Add(list);
                }
                sharing.Children.Add(Ui.Footnote("Anyone with the link can open it in the SeldaRia apps."));
            }
            else if (node.Blocked)
            {
                sharing.Children.Add(Ui.Footnote("This item was removed and can't be shared.", Theme.Danger));
            }
            else
            {
                sharing.Children.Add(Ui.Footnote("Private. Only you can see it."));
            }
            // Blocked items get no sharing link. The label follows IsShared rather than whether a
            // token exists.
            if (!node.Blocked)
                sharing.Children.Add(Ui.Link(node.IsShared ? "Manage sharing…" : "Create a link…", (_, _) => _page.ShareAsync(node)));
            _stack.Children.Add(Section("Sharing", sharing));
        }
    }

    /// <summary>
    /// Asks the page for the path, then writes it only if no rebuild has happened since this panel
    /// was built; otherwise the link belongs to a discarded panel and the result is ignored.
    /// </summary>
    async System.Threading.Tasks.Task FillLocationAsync(Node node, HyperlinkButton link, int version)
    {
        var path = await _page.LocationPathAsync(node);
        if (version != _version) return;
        link.Content = path;
        ToolTipService.SetToolTip(link, "Show in folder");
    }

    /// <summary>
    /// A caption label above selectable, wrapping value text, in Theme.Text unless a color is
    /// given, with an optional tooltip on the value.
    /// </summary>
    static StackPanel Fact(string label, string value, Brush? color = null, string? tooltip = null)
    {
        var text = Ui.With(Ui.Text(value, 13, Ui.Regular, color ?? Theme.Text, wrap: true),
            t => t.IsTextSelectionEnabled = true);
        if (tooltip is not null) ToolTipService.SetToolTip(text, tooltip);
        return Ui.VStack(2, Ui.Caption(label), text);
    }

    /// <summary>
    /// A divider and a section label, with the content below them at a spacing of 10.
    /// </summary>
    static StackPanel Section(string title, UIElement content) =>
        Ui.VStack(10, Ui.Divider(), Ui.SectionLabel(title), content);
}
