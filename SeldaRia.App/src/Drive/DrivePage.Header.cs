/*
 * Builds the header area of the drive page: the breadcrumb path, the list column headers with
 * their sort buttons, the empty, loading or error state, the facts line of counts and sizes, the
 * command bar and the sort menu. Each builder reads shared page state such as _route, _items, the
 * current selection, _sort, _ascending and _gridMode, and fills its own panel. BuildListHeader,
 * RebuildCommands and FillSortMenu clear their target before adding to it. UpdateState also
 * refreshes the facts line, so a change in loading or content state keeps the counts in step.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using WinRT.Interop;

namespace SeldaRia.App.Drive;

/// <summary>The drive on-screen: a folder list, or grid, of the account's content. Browse,
/// preview, move, share, star, rename, trash, restore, delete.</summary>
public sealed partial class DrivePage : UserControl
{
    /// <summary>
    /// The path always starts with the root crumb, whose id is null. Inside a folder it appends the
    /// loaded ancestor chain in _crumbs. If that chain is still empty, it adds a single crumb for
    /// the current folder, named "…" until the folder itself is known.
    /// </summary>
    private void BuildCrumbs()
    {
        var list = new List<(string? Id, string Name)> { (null, "My Drive") };
        if (FolderId is not null)
        {
            if (_crumbs.Count > 0) list.AddRange(_crumbs.Select(c => (c.Id, c.Name)));
            else list.Add((FolderId, _folder?.Name ?? "…"));
        }
        // Long paths: keep the first and the last few crumbs, put the middle ones behind "…".
        var middle = list.Count > 5 ? list.Skip(1).Take(list.Count - 4).ToList() : [];
        // Example with 7 crumbs: middle takes indices 1 to 3 (Skip 1, Take 7−4), and shown keeps
        // index 0 plus indices 4 to 6, so every crumb appears exactly once. With 5 or fewer,
        // middle is empty and all of them are shown.
        var shown = list.Count > 5 ? list.Take(1).Concat(list.Skip(list.Count - 3)).ToList() : list;
        for (var k = 0; k < shown.Count; k++)
        {
            if (k > 0) _crumbsPanel.Children.Add(Chevron());
            // The overflow button goes right before the second shown crumb, with its own chevron
            // after it, giving Root › … › crumb. Each hidden crumb becomes a menu item that
            // navigates to that folder.
            if (k == 1 && middle.Count > 0)
            {
                var more = new Button
                {
                    Content = Ui.Text("…", 15, weight: Ui.Medium, color: Theme.Muted),
                    Background = Theme.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(6, 2, 6, 3)
                };
                more.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
                ToolTipService.SetToolTip(more, "Show the full path");
                AutomationProperties.SetName(more, "Show the full path");
                var flyout = new MenuFlyout();
                foreach (var (crumbId, crumbName) in middle)
                {
                    var target = crumbId;
                    var item = new MenuFlyoutItem
                    {
                        Text = crumbName,
                        Icon = new FontIcon { Glyph = "\uE8B7", FontFamily = Theme.IconFont },
                    };
                    item.Click += (_, _) => _shell.Navigate(new Route.Folder(target));
                    flyout.Items.Add(item);
                }
                more.Flyout = flyout;
                _crumbsPanel.Children.Add(more);
                _crumbsPanel.Children.Add(Chevron());
            }
            var (id, name) = shown[k];
            // The last crumb is the folder being viewed. It is drawn larger and bolder, has
            // transparent hover and pressed backgrounds, and gets no click handler or tooltip, so
            // it reads as a title rather than a link.
            var last = k == shown.Count - 1;
            var b = new Button
            {
                Content = Ui.With(Ui.Text(name, last ? 18 : 15, weight: last ? Ui.SemiBold : Ui.Medium,
                    color: last ? Theme.Text : Theme.Muted), t => t.MaxWidth = 260),
                Background = Theme.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 2, 6, 3), CornerRadius = new CornerRadius(6),
                IsHitTestVisible = true
            };
            b.Resources["ButtonBackgroundPointerOver"] = last ? Theme.Transparent : Theme.Hover;
            b.Resources["ButtonBackgroundPressed"] = last ? Theme.Transparent : Theme.Border;
            AutomationProperties.SetName(b, name);
            if (!last)
            {
                var target = id;
                b.Click += (_, _) => _shell.Navigate(new Route.Folder(target));
                ToolTipService.SetToolTip(b, $"Go to “{name}” · drop items here to move them");
            }
            // Every crumb, including the root and the current folder, accepts dropped items for a
            // move. The callback tints the button with the accent color while a drag hovers over
            // it and resets it to transparent afterwards.
            DropTargets.AttachFolder(b, this, id, name, on => b.Background = on ? Theme.AccentSoft : Theme.Transparent);
            _crumbsPanel.Children.Add(b);
        }
    }

    /// <summary>
    /// Small muted separator glyph placed between crumbs, vertically centered to line up with the
    /// crumb text.
    /// </summary>
    private static FontIcon Chevron() => Ui.With(Ui.Icon("\uE76C", 9, Theme.Muted),
        c => c.VerticalAlignment = VerticalAlignment.Center);

    /// <summary>
    /// Rebuilds the header row from scratch. The column layout depends on whether the location
    /// column is shown. Column indices are fixed, so the Modified and Size cells stay in columns 2
    /// and 3 even when column 1 is left empty.
    /// </summary>
    private void BuildListHeader()
    {
        _listHeader.Children.Clear();
        ListColumns.Apply(_listHeader, _ctx.ShowLocation);
        void Column(int col, string title, DriveSort? sort)
        {
            FrameworkElement cell;
            // A header becomes a sort button only when it has a sort key and the route is not
            // Recent. On Recent, and for Location, it is plain text.
            if (sort is { } key && _route is not Route.Recent)
            {
                var active = _sort == key;
                var label = Ui.HStack(4, Ui.Text(title, 12, weight: active ? Ui.SemiBold : Ui.Medium,
                    color: active ? Theme.Text : Theme.Muted));
                // Only the active column shows the direction arrow, chosen from _ascending, and
                // its title is bolder and uses the normal text color.
                if (active) label.Children.Add(Ui.With(Ui.Icon(_ascending ? "\uE70E" : "\uE70D", 9, Theme.Text),
                    i => i.VerticalAlignment = VerticalAlignment.Center));
                var button = new Button
                {
                    Content = label,
                    Background = Theme.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(4, 2, 6, 2), Margin = new Thickness(-4, 0, 0, 0),
                    CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center
                };
                button.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
                button.Click += (_, _) => ToggleSort(key);
                ToolTipService.SetToolTip(button, $"Sort by {title.ToLowerInvariant()}");
                AutomationProperties.SetName(button, $"Sort by {title.ToLowerInvariant()}");
                cell = button;
            }
            else
            {
                cell = Ui.With(Ui.Text(title, 12, weight: Ui.Medium, color: Theme.Muted),
                    t => t.VerticalAlignment = VerticalAlignment.Center);
            }
            Grid.SetColumn(cell, col);
            _listHeader.Children.Add(cell);
        }
        Column(0, "Name", DriveSort.Name);
        if (_ctx.ShowLocation) Column(1, "Location", null);
        // In the trash the third column is labelled "Trashed" but still sorts with the Modified
        // key.
        Column(2, IsTrash ? "Trashed" : "Modified", DriveSort.Modified);
        Column(3, "Size", DriveSort.Size);
    }

    /// <summary>
    /// Chooses at most one overlay, in priority order: folder not found, then a load error, then
    /// loading, then the route's empty message. The error and loading overlays apply only while the
    /// list is empty. A failed refresh over existing items shows no overlay and keeps the list.
    /// </summary>
    private void UpdateState()
    {
        var empty = _items.Count == 0;
        UIElement? state = null;
        if (_notFound)
        {
            state = Ui.EmptyState("\uE838", "Folder not found",
                "It may have been moved to the trash or deleted.",
                Ui.AccentButton("Back to My Drive", "\uE753", false,
                    (_, _) => _shell.Replace(Route.Root)));
        }
        else if (empty && _error is not null)
        {
            state = Ui.EmptyState("\uF384", "Couldn't load", _error,
                Ui.AccentButton("Try again", "\uE72C", false, (_, _) => LoadAsync(silent: false)));
        }
        else if (empty && (_loading || _loadedKey != Key(_route)))
        {
            // Never show a stale list under a new route's header while its content loads.
            state = Ui.Loading();
        }
        else if (empty)
        {
            state = EmptyState();
        }
        _stateHost.Content = state;
        Ui.SetVisible(_stateHost, state is not null);
        // Shows the active view only when there are items, and always hides the inactive one of
        // list and grid. The column header is visible only in list mode with items.
        Ui.SetVisible(ActiveView, !empty);
        Ui.SetVisible(_gridMode ? _list : _grid, false);
        Ui.SetVisible(_listHeader, !_gridMode && !empty);
        _count.Text = empty ? "" : Format.Plural(_items.Count, "item");
        // The Empty trash button appears only in the trash and only when it has something to
        // delete.
        Ui.SetVisible(_emptyTrashButton, IsTrash && !empty);
        UpdateFacts();
    }

    /// <summary>
    /// Arm order matters. Folder with a null Id is the root and must match before the general
    /// Folder arm, so the root shows the welcome text. The search message trims the query, and
    /// unknown routes get a blank state.
    /// </summary>
    private UIElement EmptyState() => _route switch
    {
        Route.Folder { Id: null } => Ui.EmptyState("\uE753", "Welcome to SeldaRia",
            "Drag and drop files here, or upload files and create folders with the New button.",
            Ui.AccentButton("Upload files", "\uE898", false, (_, _) => PickAndUploadAsync())),
        Route.Folder => Ui.EmptyState("\uE838", "This folder is empty",
            "Drag and drop files here, or upload them.",
            Ui.AccentButton("Upload files", "\uE898", false, (_, _) => PickAndUploadAsync())),
        Route.Recent => Ui.EmptyState("\uE81C", "No recent files",
            "Files you upload or change show up here."),
        Route.Starred => Ui.EmptyState("\uE734", "Nothing starred yet",
            "Star files and folders to find them quickly here."),
        Route.Shared => Ui.EmptyState("\uE71B", "No shared links yet",
            "Share a file or folder to get a link. Everything you've shared shows up here."),
        Route.Trash => Ui.EmptyState("\uE74D", "Trash is empty",
            "Items you move to the trash stay here until you delete them forever."),
        Route.Search s => Ui.EmptyState("\uE721", "No matches",
            $"Nothing is named like “{s.Query.Trim()}”. Try a different or shorter name."),
        _ => Ui.EmptyState("\uE946", ""),
    };

    /// <summary>
    /// With a selection, shows only the total byte size of the selected files. Folders add nothing,
    /// and the text is blank when the sum is 0. Without a selection, it joins folder count, file
    /// count and total file size with " · ", leaving out any part that is 0. For example, 3 folders
    /// and no files gives just the folder count.
    /// </summary>
    private void UpdateFacts()
    {
        var sel = Selected;
        if (sel.Count > 0)
        {
            var size = sel.Where(n => !n.IsFolder).Sum(n => n.Size);
            _facts.Text = size > 0 ? Format.Size(size, 1) : "";
            return;
        }
        if (_items.Count == 0) { _facts.Text = ""; return; }
        var folders = _nodes.Count(n => n.IsFolder);
        var files = _nodes.Count - folders;
        var bytes = _nodes.Where(n => !n.IsFolder).Sum(n => n.Size);
        var parts = new List<string>();
        if (folders > 0) parts.Add(Format.Plural(folders, "folder"));
        if (files > 0) parts.Add(Format.Plural(files, "file"));
        if (bytes > 0) parts.Add(Format.Size(bytes, 1));
        _facts.Text = string.Join(" · ", parts);
    }

    /// <summary>
    /// Three modes. With nothing selected, the Folder route offers New folder and Upload, the trash
    /// with items shows a storage caption, and other routes show nothing. A trash selection offers
    /// only Restore and Delete forever. Any other selection gets the full action set. Each action
    /// captures the selection list as it was when the bar was built.
    /// </summary>
    private void RebuildCommands()
    {
        _commands.Children.Clear();
        var selected = Selected;

        if (selected.Count == 0)
        {
            if (_route is Route.Folder)
            {
                Cmd("New folder", "\uE8F4", () => NewFolderAsync(), "New folder (Ctrl+Shift+N)");
                var upload = new DropDownButton
                {
                    Content = Ui.Label("Upload", "\uE898", Theme.Text, 12, Ui.Medium),
                    Background = Theme.Surface2, BorderBrush = Theme.Border,
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(12, 5, 10, 6),
                    Flyout = new MenuFlyout
                    {
                        Items =
                        {
                            MenuItem("Files…", "\uE7C3", () => PickAndUploadAsync(), "Ctrl+U"),
                            MenuItem("Folder…", "\uE838", () => PickAndUploadAsync(folder: true)),
                        },
                    },
                };
                AutomationProperties.SetName(upload, "Upload");
                ToolTipService.SetToolTip(upload, "Upload files or a folder · or drop them here");
                _commands.Children.Add(upload);
            }
            else if (IsTrash && _items.Count > 0)
                _commands.Children.Add(Ui.With(Ui.Caption("Items in the trash still use your storage until you delete them forever."),
                    t => t.VerticalAlignment = VerticalAlignment.Center));
            return;
        }

        var clear = Ui.IconButton("\uE711", "Clear selection (Esc)", (_, _) => DeselectAll());
        clear.Padding = new Thickness(7);
        _commands.Children.Add(clear);
        _commands.Children.Add(Ui.With(Ui.Text($"{Format.Number(selected.Count)} selected", 13, weight: Ui.SemiBold),
            t => { t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(0, 0, 8, 0); }));

        if (IsTrash)
        {
            Cmd("Restore", "\uE777", () => RestoreAsync(selected));
            Cmd("Delete forever", "\uE74D", () => DeleteForeverAsync(selected), "Delete forever (Delete)", Theme.Danger);
            return;
        }

        // Open and Rename are offered only for a single selected item. Share also needs a single
        // item whose Blocked flag is false.
        var single = selected.Count == 1 ? selected[0] : null;
        if (single is not null) Cmd("Open", single.IsFolder ? "\uE838" : "\uE8A7",
            () => Open(single), "Open (Enter)");
        // The label reads "Download" only for one selected file. A folder or several items read
        // "Download ZIP". Both call the same Download method.
        Cmd(single is { IsFolder: false }
            ? "Download" : "Download ZIP", "\uE896", () => Download(selected), "Download (Ctrl+D)");
        if (single is { Blocked: false }) Cmd("Share", "\uE72D", () => ShareAsync(single));
        Cmd("Move", "\uE8DE", () => MoveWithPickerAsync(selected), "Move to… (or drag onto a folder)");
        // Unstar appears only when every selected item is starred. A mixed selection shows Star,
        // which stars all of them.
        var allStarred = selected.All(n => n.Starred);
        Cmd(allStarred ? "Unstar" : "Star", allStarred ? "\uE735" : "\uE734", () => SetStarredAsync(selected, !allStarred));
        if (single is not null) Cmd("Rename", "\uE8AC", () => RenameAsync(single), "Rename (F2)");
        Cmd("Trash", "\uE74D", () => TrashAsync(selected), "Move to the trash (Delete)", Theme.Danger);
    }

    /// <summary>
    /// One radio item per DriveSort value, in their own "sortKey" group. Picking a key passes true
    /// as SetSort's second argument for Name and Type and false for the others, the same argument
    /// the A-to-Z style item passes.
    /// </summary>
    private void FillSortMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        foreach (var key in Enum.GetValues<DriveSort>())
        {
            var k = key;
            var item = new RadioMenuFlyoutItem
            {
                Text = SortName(k), GroupName = "sortKey", IsChecked = _sort == k,
            };
            item.Click += (_, _) => SetSort(k, k is DriveSort.Name or DriveSort.Type);
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        // The direction labels follow the current key. Name and Type read alphabetically, Size
        // reads by magnitude, and every other key reads by time. For example, Size gives "Smallest
        // first" and "Largest first".
        var (a, d) = _sort switch
        {
            DriveSort.Name or DriveSort.Type => ("A to Z", "Z to A"),
            DriveSort.Size => ("Smallest first", "Largest first"),
            _ => ("Oldest first", "Newest first"),
        };
        // The direction items form a separate "sortDir" radio group, so checking one never
        // unchecks the key item. Both keep the current key and only change the direction.
        var asc = new RadioMenuFlyoutItem { Text = a, GroupName = "sortDir", IsChecked = _ascending };
        asc.Click += (_, _) => SetSort(_sort, true);
        var desc = new RadioMenuFlyoutItem { Text = d, GroupName = "sortDir", IsChecked = !_ascending };
        desc.Click += (_, _) => SetSort(_sort, false);
        menu.Items.Add(asc);
        menu.Items.Add(desc);
    }
}
