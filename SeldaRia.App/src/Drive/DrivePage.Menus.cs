/*
 * Builds the right-click menus for selected items and for empty space in the drive view. Entries
 * are chosen from whether the view is the trash, how many nodes are selected and each node's
 * flags, and each entry starts its action fire-and-forget. It also fills the Location column:
 * ResolveLocations fetches breadcrumbs for unseen parent folders on a worker and restarts a
 * UI-thread timer to redraw, while LocationPathAsync answers for one node; both share the _paths
 * and _folderNames caches. A poll helper restarts a timer while any cover is pending.
 */
using CommunityToolkit.Mvvm.Messaging;
using SeldaRia.Core.Api;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Button = Microsoft.UI.Xaml.Controls.Button;

namespace SeldaRia.App.Drive;

/// <summary>The file browser: the list/grid, rows, sort, keys and right-click.</summary>
public sealed partial class DrivePage : UserControl
{
    /// <summary>
    /// Expects a non-empty list, because the single-item branch reads nodes[0]. The trash gets
    /// restore and delete entries, more than one node gets bulk entries, and a single node gets the
    /// full per-node menu.
    /// </summary>
    private MenuFlyout ItemMenu(List<Node> nodes)
    {
        var menu = new MenuFlyout();

        if (IsTrash)
        {
            var one = nodes.Count == 1;
            // One node gets the plain label; several get the count from Format.Plural added to it.
            Item(one ? "Restore" : $"Restore {Format.Plural(nodes.Count, "item")}", "\uE777", () => _ = RestoreAsync(nodes));
            Item("Delete forever…", "\uE74D", () => _ = DeleteForeverAsync(nodes), accel: "Delete", danger: true);
            if (one) Item("Details", "\uE946", () => ShowDetailsFor(nodes[0]), accel: "Alt+Enter");
            menu.Items.Add(new MenuFlyoutSeparator());
            Item("Empty trash…", "\uE74D", () => _ = EmptyTrashAsync(), danger: true);
            return menu;
        }

        if (nodes.Count > 1)
        {
            Item($"Download {Format.Plural(nodes.Count, "item")} (ZIP)", "\uE896", () => Download(nodes), accel: "Ctrl+D");
            Item("Save ZIP as…", "\uE74E", () => _ = SaveAsAsync(nodes));
            menu.Items.Add(new MenuFlyoutSeparator());
            Item("Move to…", "\uE8DE", () => _ = MoveWithPickerAsync(nodes));
            Item("Cut", "\uE8C6", Cut, accel: "Ctrl+X");
            // Stars are added unless every node is already starred, so a mixed selection shows
            // "Add to Starred" and sets all of them to true.
            var all = nodes.All(n => n.Starred);
            Item(all ? "Remove from Starred" : "Add to Starred", all ? "\uE735" : "\uE734", () => _ = SetStarredAsync(nodes, !all));
            menu.Items.Add(new MenuFlyoutSeparator());
            Item("Move to the trash", "\uE74D", () => _ = TrashAsync(nodes), accel: "Delete", danger: true);
            return menu;
        }

        var node = nodes[0];
        Item("Open", node.IsFolder ? "\uE838" : "\uE8A7", () => Open(node), accel: "Enter");
        if (_route is not Route.Folder) Item("Show in folder", "\uE8B7", () => ShowInFolder(node));
        menu.Items.Add(new MenuFlyoutSeparator());
        Item(node.IsFolder ? "Download (ZIP)" : "Download", "\uE896", () => Download(nodes), accel: "Ctrl+D");
        Item(node.IsFolder ? "Save ZIP as…" : "Save as…", "\uE74E", () => _ = SaveAsAsync(nodes));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Blocked nodes get no Share or link entries.
        if (!node.Blocked)
        {
            Item("Share…", "\uE72D", () => _ = ShareAsync(node));
            Item(node.IsShared ? "Copy link" : "Get link", "\uE71B", () => _ = CopyLinkAsync(node));
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        Item("Rename…", "\uE8AC", () => _ = RenameAsync(node), accel: "F2");
        Item("Move to…", "\uE8DE", () => _ = MoveWithPickerAsync(nodes));
        Item("Cut", "\uE8C6", Cut, accel: "Ctrl+X");
        Item(node.Starred ? "Remove from Starred" : "Add to Starred", node.Starred ? "\uE735" : "\uE734", () => _ = SetStarredAsync(nodes, !node.Starred));
        if (!node.IsFolder)
        {
            // The label reads Change when a cover URL exists or the cover status is "ready", and
            // Set otherwise.
            Item(node.CoverUrl is not null || node.CoverStatus == "ready" ? "Change cover…" : "Set cover…", "\uE8B9", () => _ = ChooseCoverAsync(node));
            // Reset is offered only for a cover whose source is "custom".
            if (node.CoverSource == "custom") Item("Reset cover", "\uE72C", () => _ = ResetCoverAsync(node));
        }
        Item("Details", "\uE946", () => ShowDetailsFor(node), accel: "Alt+Enter");
        menu.Items.Add(new MenuFlyoutSeparator());
        Item("Move to the trash", "\uE74D", () => _ = TrashAsync(nodes), accel: "Delete", danger: true);
        return menu;

        // Local helper that appends to the menu being built; it captures menu, so it only works
        // after menu has been created above.
        void Item(string text, string glyph, Action action, string? accel = null, bool danger = false) =>
            menu.Items.Add(MenuItem(text, glyph, action, accel, danger));
    }

    private MenuFlyout BackgroundMenu()
    {
        var menu = new MenuFlyout();
        if (IsTrash)
        {
            // Empty trash is hidden when the list is empty, but Refresh always stays.
            if (_items.Count > 0) menu.Items.Add(MenuItem("Empty trash…", "\uE74D", () => _ = EmptyTrashAsync(), danger: true));
            menu.Items.Add(MenuItem("Refresh", "\uE72C", () => _ = LoadAsync(silent: false), accel: "F5"));
            return menu;
        }

        menu.Items.Add(MenuItem("New folder…", "\uE8F4", () => _ = NewFolderAsync(), accel: "Ctrl+Shift+N"));
        menu.Items.Add(MenuItem("Upload files…", "\uE898", () => _ = PickAndUploadAsync(folder: false), accel: "Ctrl+U"));
        menu.Items.Add(MenuItem("Upload a folder…", "\uE838", () => _ = PickAndUploadAsync(folder: true)));
        // The paste entry needs both something cut and a folder route, since its label promises a
        // move "here".
        if (_cut.Count > 0 && _route is Route.Folder)
            menu.Items.Add(MenuItem($"Move {Describe(_cut)} here", "\uE77F", () => _ = PasteAsync(), accel: "Ctrl+V"));
        menu.Items.Add(new MenuFlyoutSeparator());
        if (_items.Count > 0) menu.Items.Add(MenuItem("Select all", "\uE8B3", SelectAll, accel: "Ctrl+A"));
        menu.Items.Add(MenuItem("Refresh", "\uE72C", () => _ = LoadAsync(silent: false), accel: "F5"));
        return menu;
    }

    /// <summary>Selects the node and shows it in the details pane.</summary>
    internal void ShowDetailsFor(Node node)
    {
        // Runs first so that Selected holds just this node when the pane reads it.
        SelectOnly(node);
        // An open pane is refreshed in place with the current route and crumbs; a closed one is
        // opened through SetDetails(true).
        if (_showDetails) _details.Show(Selected, _route, _crumbs, FolderId);
        else SetDetails(true);
    }

    /// <summary>Starts the poll while any cover is still pending, up to 120 times.</summary>
    private void SchedulePoll()
    {
        // Stopping first means repeated calls restart the timer instead of stacking. _polls is not
        // reset here, so after 120 scheduled polls no further poll starts.
        _pollTimer.Stop();
        if (!_nodes.Any(DriveFormat.CoverPending) || _polls >= 120) return;
        _polls++;
        _pollTimer.Start();
    }

    /// <summary>Fills the Location column from the breadcrumb trail of one visible item per folder not already seen.</summary>
    private void ResolveLocations()
    {
        if (!_ctx.ShowLocation) return;
        // Collects the distinct non-null parent ids of visible nodes that are neither cached nor
        // in flight, at most 60 per call. Marking them in _resolving before the worker starts
        // keeps a later call from fetching the same ids again.
        var missing = _nodes.Select(n => n.ParentId).OfType<string>().Distinct().Where(id => !_paths.ContainsKey(id) && !_resolving.Contains(id)).Take(60).ToList();
        if (missing.Count == 0) return;
        foreach (var id in missing) _resolving.Add(id);
        // Captured here so the worker can post back to the UI thread.
        var queue = DispatcherQueue;
        _ = Task.Run(async () =>
        {
            foreach (var id in missing)
            {
                try
                {
                    var listing = await Api.ListAsync(id).ConfigureAwait(false);
                    foreach (var crumb in listing.Breadcrumbs) _folderNames[crumb.Id] = crumb.Name;
                    // For example, breadcrumbs Projects then Reports give "My Drive / Projects /
                    // Reports".
                    var path = string.Join(" / ", new[] { "My Drive" }.Concat(listing.Breadcrumbs.Select(c => c.Name)));
                    // Once there are more than 200 entries the whole cache is cleared, which
                    // bounds its size at the cost of refetching.
                    if (_paths.Count > 200) _paths.Clear();
                    _paths[id] = path;
                    // The rows are redrawn with the new path on the UI thread, because this runs on
                    // a worker.
                    queue.TryEnqueue(() => { _locationTimer.Stop(); _locationTimer.Start(); });
                }
                catch { } // A folder the user may not traverse; the name we have is what the column shows.
            }
        });
    }

    /// <summary>Where the node lives, as a path from My Drive, for the Location column.</summary>
    internal async Task<string> LocationPathAsync(Node node)
    {
        // A node without a parent sits directly in My Drive.
        if (node.ParentId is null) return "My Drive";
        // For the folder being shown, the path comes from the current breadcrumbs without a
        // request.
        if (_route is Route.Folder && node.ParentId == FolderId)
            return string.Join(" / ", new[] { "My Drive" }.Concat(_crumbs.Select(c => c.Name)));
        if (_paths.TryGetValue(node.ParentId, out var cached)) return cached;
        try
        {
            var listing = await Api.ListAsync(node.ParentId);
            foreach (var crumb in listing.Breadcrumbs) _folderNames[crumb.Id] = crumb.Name;
            var path = string.Join(" / ", new[] { "My Drive" }.Concat(listing.Breadcrumbs.Select(c => c.Name)));
            if (_paths.Count > 200) _paths.Clear();
            _paths[node.ParentId] = path;
            return path;
        }
        catch { return LocationName(node.ParentId); }
    }

    internal ApiClient ApiClient => Api;

    internal bool IsTrashView => IsTrash;

    private ApiClient Api => _model.Api;
    /// <summary>
    /// Falls back to the shell's XamlRoot when this control has none.
    /// </summary>
    private XamlRoot Root => XamlRoot ?? _shell.XamlRoot;
    private ToastHost Toasts => _shell.Toasts;

    /// <summary>The view on screen: the grid in grid mode, the list otherwise.</summary>
    private ListViewBase ActiveView => _gridMode ? _grid : _list;
}
