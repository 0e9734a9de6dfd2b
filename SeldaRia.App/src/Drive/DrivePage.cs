/*
 * Runs the file actions of a Drive listing: opening, downloading, saving, sharing, creating,
 * renaming, starring, trashing, restoring, deleting forever, moving, cover changes and cut. Many
 * actions first change the visible rows through RemoveLocally or UpdateNode, which both build a
 * new node list and pass it to Render. They then call the server and report partial failures with
 * a toast, some of which offer Undo. Multi-item server calls go through BulkAsync. Most mutating
 * actions end with Changed, which tells the model the drive changed and, when storage use may have
 * moved, restarts the usage timer.
 */
using SeldaRia.App.Common;
using SeldaRia.Core.Api;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using Windows.Storage;

namespace SeldaRia.App.Drive;

/// <summary>
/// The Drive surface for one folder, Trash, or Starred: its listing, and the file management
/// invoked on its items.
/// </summary>
/// <remarks>
/// Built in code rather than from a XAML file.
/// </remarks>
public sealed partial class DrivePage : UserControl
{
    private readonly MainShell _shell;
    private readonly Grid _layout;
    private readonly StackPanel _crumbsPanel;
    private readonly TextBlock _title;
    private readonly ProgressRing _spinner;
    private readonly TextBlock _count;
    private readonly DropDownButton _sortButton;
    private readonly TextBlock _sortLabel;
    private readonly Button _viewButton;
    private readonly Button _detailsButton;
    private readonly Button _refreshButton;
    private readonly Button _shortcutsButton;
    private readonly Button _emptyTrashButton;
    private readonly StackPanel _commands;
    private readonly TextBlock _facts;
    private readonly Grid _listHeader;
    private readonly ListView _list;
    private readonly GridView _grid;
    private readonly ContentControl _stateHost;
    private readonly ColumnDefinition _detailsColumn;
    private readonly DetailsPane _details;
    private readonly Grid _dropOverlay;
    private readonly TextBlock _dropTarget;
    private readonly DispatcherQueueTimer _pollTimer;
    private readonly DispatcherQueueTimer _changeTimer;
    private readonly DispatcherQueueTimer _usageTimer;
    private readonly DispatcherQueueTimer _locationTimer;

    private bool _hasRoute;
    private string _loadedKey;
    private Node _folder;
    private bool _loading;
    private bool _notFound;
    private string _error;
    private int _polls;
    private bool _subscribed;
    private bool _stale;
    private bool _selectionQueued;
    private bool _suppressSelection;
    private bool _focusPending;
    private int _loadVersion;
    private CancellationTokenSource _loadCts;
    /// <summary>
    /// Replaced in Cut with a fresh MakeContext() result just before every row is rebound.
    /// </summary>
    private RowContext _ctx;
    /// <summary>
    /// NewFolderAsync sets this to the new folder's id before reloading, and clears it after a
    /// reload of the current folder.
    /// </summary>
    private ViewState _restore;

    private DriveSort _sort;
    private bool _ascending;

    private bool _gridMode;
    private bool _showDetails;

    private void Changed(bool usage = false)
    {
        // Cached _paths entries are dropped on every change. The usage timer is stopped and
        // started again rather than only started, so its interval counts from the latest change.
        _paths.Clear();
        _model.NotifyDriveChanged();
        if (usage)
        {
            _usageTimer.Stop();
            _usageTimer.Start();
        }
    }

    /// <summary>
    /// Removes nodes from this listing without waiting for a reload.
    /// </summary>
    private void RemoveLocally(IEnumerable<string> ids)
    {
        var removed = ids.ToHashSet();
        var remaining = _nodes.Where(n => !removed.Contains(n.Id)).ToList();
        // When no listed node matches, for example ids from a different folder, the current rows
        // are left as they are and nothing is rendered.
        if (remaining.Count == _nodes.Count) return;
        Render(remaining);
    }

    /// <summary>
    /// A single node gives its quoted name. Any other count goes to Format.Plural with "item".
    /// </summary>
    private static string Describe(IReadOnlyList<Node> nodes)
        => nodes.Count == 1 ? $"“{nodes[0].Name}”" : Format.Plural(nodes.Count, "item");

    /// <summary>
    /// Runs a bulk action in batches of 500.
    /// </summary>
    private async Task<(int Done, List<BulkFailure> Failed)> BulkAsync(
        string action, IReadOnlyList<string> ids, string? parent = null)
    {
        // 1,234 ids make three requests of 500, 500 and 234, and their Done counts and failure
        // lists are summed. An exception in a later batch propagates after the earlier batches
        // have already been applied on the server.
        var done = 0;
        var failed = new List<BulkFailure>();
        foreach (var batch in ids.Chunk(500))
        {
            var result = await Api.BulkAsync(action, batch, parent);
            done += result.Done;
            failed.AddRange(result.Failed);
        }
        return (done, failed);
    }

    private void ReportFailures(List<BulkFailure> failed, int total, string verb)
    {
        if (failed.Count == 0) return;
        // One item shows the server's error alone. Several show the failed count against the total
        // plus only the first error, for example 2 of 5 … "moved". The toast is flagged as an
        // error and stays for 6 seconds.
        Toasts.Show(total == 1 ? failed[0].Error
                    : $"{failed.Count} of {total} couldn't be {verb}: {failed[0].Error}",
                    true, timeout: 6);
    }

    internal void Open(Node node)
    {
        // Items in Trash don't open, and folders open by navigating to them.
        if (IsTrash) return;
        if (node.IsFolder)
        {
            _shell.Navigate(new Route.Folder(node.Id));
            return;
        }
        try
        {
            // The opener receives the whole listing as its sequence, or just this node when the
            // listing doesn't contain it. Its download callback reuses Download with a one-node
            // list.
            var all = _items.Select(i => i.Node).ToList();
            if (all.All(n => n.Id != node.Id)) all = [node];
            DriveOpener.Open(node, all, n => Download(new[] { n }));
        }
        catch (Exception ex)
        {
            Log.Error("drive", "open", ex);
            Toasts.Show("Couldn't open this file.", true, timeout: 4);
        }
    }

    internal void ShowInFolder(Node node) => _shell.Navigate(new Route.Folder(node.ParentId));

    // MARK: Downloads

    internal void Download(IReadOnlyList<Node> nodes, string? destination = null)
    {
        if (nodes.Count == 0) return;
        var api = Api;
        // Exactly one non-folder node is fetched directly from its file URL. Any other case,
        // meaning several nodes or a single folder, is fetched as a ZIP archive. A missing link
        // throws an ApiException inside the transfer.
        if (nodes is [{ IsFolder: false } file])
        {
            _model.Transfers.Download(file.Name, file.Size,
                async ct => (await api.FileUrlAsync(file.Id, true, ct)) is { } link ? api.Resolve(link.Url) ?? link.Url : throw new ApiException(0, "No download link"),
                destination,
                _ => { });
            Toasts.Show($"Downloading “{file.Name}”…", timeout: 4);
            return;
        }

        var ids = nodes.Select(n => n.Id).ToList();
        var name = ZipName(nodes);
        // The size is an estimate, and a folder without a TotalSize counts as 0. For example, a 5
        // MB file plus such a folder is reported as 5 MB.
        var size = nodes.Sum(n => n.IsFolder ? n.TotalSize ?? 0 : n.Size);
        _model.Transfers.Download(name, size,
            async ct => (await api.ArchiveAsync(ids)) is { } zip ? api.Resolve(zip.Url) ?? zip.Url : throw new ApiException(0, "No download link"),
            destination,
            _ => { });
        Toasts.Show(nodes.Count == 1 ? $"Downloading “{nodes[0].Name}” as a ZIP…"
                                     : $"Downloading {Format.Plural(nodes.Count, "item")} as a ZIP…",
                    timeout: 4);
    }

    /// <summary>
    /// One node gives its name plus ".zip". Several nodes give a name stamped with today's local
    /// date.
    /// </summary>
    private static string ZipName(IReadOnlyList<Node> nodes)
        => nodes.Count == 1 ? nodes[0].Name + ".zip"
                            : $"SeldaRia {DateTime.Now:yyyy-MM-dd}.zip";

    /// <summary>
    /// Shows the standard save picker with the copy as `suggested` and, if one is chosen,
    /// downloads directly to that destination.
    /// </summary>
    internal async Task SaveAsAsync(IReadOnlyList<Node> nodes)
    {
        if (nodes.Count == 0) return;
        // The suggested name matches what Download will produce: the file's own name for one file,
        // or the ZIP name otherwise.
        var suggested = nodes is [{ IsFolder: false } single] ? single.Name : ZipName(nodes);
        string? chosen;
        // A picker failure is logged and aborts the save. A cancelled picker returns null, and
        // then nothing is downloaded.
        try { chosen = await Pickers.SaveAsync(_shell.Window, suggested); }
        catch (Exception ex) { Log.Warn("drive", $"save picker: {ex.Message}"); return; }
        if (chosen is not null) Download(nodes, destination: chosen);
    }

    internal async Task ShareAsync(Node node)
    {
        // Every update the dialog reports is swapped into its row and announced as a drive change.
        await ShareDialog.ShowAsync(Root, node, updated =>
        {
            UpdateNode(updated);
            Changed();
        });
    }

    internal async Task CopyLinkAsync(Node node)
    {
        try
        {
            var shared = node;
            // A link is created only when the node has no share token yet. In that case the
            // refreshed node replaces its row before the URL is copied.
            if (node.ShareToken == null)
            {
                shared = await Api.ShareAsync(node.Id);
                UpdateNode(shared);
                Changed();
            }
            Shell.CopyText(Api.ShareUrl(shared.ShareToken!));
            // The message checks the original node, so a link created just now reads "Link created
            // and copied".
            Toasts.Show(node.ShareToken == null ? "Link created and copied" : "Link copied", timeout: 4);
        }
        catch (Exception ex) { Toasts.Error(ex); }
    }

    private void UpdateNode(Node node)
    {
        // A row replaced by the server is swapped in place, so the selection already on
        // screen never has to travel through a second load to stay meaningful.
        var index = _nodes.FindIndex(n => n.Id == node.Id);
        // Nodes that aren't in this listing are ignored. The copy means Render receives a new list
        // instead of a mutated _nodes.
        if (index < 0) return;
        var copy = _nodes.ToList();
        copy[index] = node;
        Render(copy);
    }

    internal async Task NewFolderAsync()
    {
        // The title mentions My Drive when there is no upload target and the view isn't a folder
        // route.
        var parent = UploadTarget;
        string? createdId = null;
        bool created = await DriveDialogs.NameAsync(Root,
            parent == null && _route is not Route.Folder ? "New folder in My Drive" : "New folder",
            "Create", "Untitled folder", selectStem: false,
            async name => createdId = (await Api.CreateFolderAsync(name, parent)).Id);
        // Returns when the dialog was not confirmed or no folder id was recorded.
        if (!created || createdId == null) return;
        _restore = new ViewState(new HashSet<string> { createdId });
        // When the new folder's parent is the folder on screen, the listing reloads and the new
        // folder is selected if it arrived. Otherwise a toast offers to open it.
        if (_route is Route.Folder && FolderId == parent)
        {
            await LoadAsync(true);
            _restore = null;
            if (_byId.ContainsKey(createdId)) RestoreView(new ViewState(new HashSet<string> { createdId }));
        }
        else
        {
            Toasts.Show("Folder created in My Drive", action: "Open", onAction: () => _shell.Navigate(new Route.Folder(createdId)), timeout: 4);
        }
        Changed();
    }

    internal async Task RenameAsync(Node node)
    {
        if (await DriveDialogs.NameAsync(Root, "Rename", "Rename", node.Name, selectStem: !node.IsFolder,
            async name =>
            {
                // An unchanged name sends no request.
                if (name == node.Name) return;
                UpdateNode(await Api.UpdateAsync(node.Id, name: name));
            }))
        {
            Changed();
        }
    }

    internal async Task SetStarredAsync(IReadOnlyList<Node> nodes, bool starred)
    {
        try
        {
            // One node is updated individually and its returned row swapped in. Several nodes go
            // through the bulk "star" or "unstar" action, which doesn't replace the rows here.
            if (nodes.Count == 1)
            {
                var updated = await Api.UpdateAsync(nodes[0].Id, starred: starred);
                UpdateNode(updated);
            }
            else
            {
                var (_, failed) = await BulkAsync(starred ? "star" : "unstar", nodes.Select(n => n.Id).ToList());
                ReportFailures(failed, nodes.Count, starred ? "starred" : "unstarred");
            }
            // On the Starred view, unstarring takes the nodes out of the listing immediately.
            if (_route is Route.Starred && !starred) RemoveLocally(nodes.Select(n => n.Id));
            Toasts.Show(starred ? $"Added {Describe(nodes)} to Starred" : $"Removed {Describe(nodes)} from Starred", timeout: 4);
        }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed();
    }

    internal async Task TrashAsync(IReadOnlyList<Node> nodes)
    {
        // Trashing is a no-op on the Trash view itself, and an empty list does nothing.
        if (nodes.Count == 0 || IsTrash) return;
        var ids = nodes.Select(n => n.Id).ToList();
        // Rows disappear before the request, so the listing updates without waiting for the
        // server.
        RemoveLocally(ids);
        try
        {
            var (done, failed) = await BulkAsync("trash", ids);
            ReportFailures(failed, ids.Count, "moved to the trash");
            if (done > 0)
            {
                // Undo restores only the ids that did not fail. For example, with 4 trashed and 1
                // failure, Undo restores the other 3.
                var trashed = ids.Where(id => failed.All(f => f.Id != id)).ToList();
                Toasts.Show(done == 1 && nodes.Count == 1 ? $"“{nodes[0].Name}” moved to the trash"
                                                          : $"{Format.Plural(done, "item")} moved to the trash",
                            action: "Undo", timeout: 6, onAction: () => RestoreIdsAsync(trashed));
            }
        }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed(usage: true);
    }

    internal Task RestoreAsync(IReadOnlyList<Node> nodes)
    {
        // Restored rows leave the Trash listing at once, and the server call follows.
        RemoveLocally(nodes.Select(n => n.Id));
        return RestoreIdsAsync(nodes.Select(n => n.Id).ToList());
    }

    private async Task RestoreIdsAsync(List<string> ids)
    {
        if (ids.Count == 0) return;
        try
        {
            var (done, failed) = await BulkAsync("restore", ids);
            ReportFailures(failed, ids.Count, "restored");
            if (done > 0)
            {
                Toasts.Show(done == 1 ? "Restored" : $"Restored {Format.Plural(done, "item")}", timeout: 4);
            }
        }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed(usage: true);
    }

    internal async Task DeleteForeverAsync(IReadOnlyList<Node> nodes)
    {
        if (nodes.Count == 0) return;
        var label = nodes.Count == 1 ? $"“{nodes[0].Name}”" : Format.Plural(nodes.Count, "item");
        // Declining the confirmation returns before any row is removed or request sent.
        if (!await Dialogs.ConfirmAsync(Root, "Delete forever?",
            $"{label} will be deleted permanently. This can't be undone.", "Delete forever", destructive: true)) return;
        var ids = nodes.Select(n => n.Id).ToList();
        RemoveLocally(ids);
        try
        {
            var (done, failed) = await BulkAsync("delete", ids);
            ReportFailures(failed, ids.Count, "deleted");
            if (done > 0)
            {
                Toasts.Show(done == 1 ? "Deleted forever" : $"{Format.Plural(done, "item")} deleted forever", timeout: 4);
            }
        }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed(usage: true);
    }

    internal async Task EmptyTrashAsync()
    {
        if (!await Dialogs.ConfirmAsync(Root, "Empty trash?", "Everything in the trash will be deleted forever and its storage freed. This can't be undone.", "Empty trash", destructive: true)) return;
        try
        {
            await Api.EmptyTrashAsync();
            // The listing is cleared only when the Trash view is showing.
            if (IsTrash) Render([]);
            Toasts.Show("Trash emptied", timeout: 4);
        }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed(usage: true);
    }

    internal async Task MoveWithPickerAsync(IReadOnlyList<Node> nodes)
    {
        if (nodes.Count == 0) return;
        var title = nodes.Count == 1 ? $"Move “{nodes[0].Name}”" : $"Move {Format.Plural(nodes.Count, "item")}";
        // Folders being moved are passed to the picker so they can't be picked as the target. The
        // picker starts at the current folder, or at the first node's parent when there isn't one.
        var picked = await FolderPickerDialog.PickAsync(Root, title, "Move here",
            nodes.Where(n => n.IsFolder).Select(n => n.Id).ToList(), FolderId ?? nodes[0].ParentId);
        if (picked != null) await MoveAsync(nodes, picked.Id, picked.Name);
    }

    internal async Task MoveAsync(IReadOnlyList<Node> nodes, string parent, string parentName)
    {
        // Nodes that are the target itself or are already inside it are skipped. If none remain,
        // the toast explains which case applied.
        var moving = nodes.Where(n => n.Id != parent && n.ParentId != parent).ToList();
        if (moving.Count == 0)
        {
            Toasts.Show(nodes.Any(n => n.Id == parent) ? "A folder can't go inside itself" : $"Already in “{parentName}”", timeout: 4);
            return;
        }
        // Each node's previous parent is captured before moving so Undo can send it back.
        var origins = moving.ToDictionary(n => n.Id, n => n.ParentId);
        var ids = moving.Select(n => n.Id).ToList();
        // Rows are removed locally only on a folder route, where moved items no longer belong.
        if (_route is Route.Folder) RemoveLocally(ids);
        try
        {
            var (done, failed) = await BulkAsync("move", ids, parent);
            ReportFailures(failed, ids.Count, "moved");
            if (done > 0)
            {
                var moved = ids.Where(id => failed.All(f => f.Id != id)).ToList();
                Toasts.Show(done == 1 && moving.Count == 1 ? $"Moved “{moving[0].Name}” to “{parentName}”"
                                                           : $"Moved {Format.Plural(done, "item")} to “{parentName}”",
                            action: "Undo", timeout: 6, onAction: () => UndoMoveAsync(moved, origins));
            }
        }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed();
    }

    private async Task UndoMoveAsync(List<string> ids, Dictionary<string, string> origins)
    {
        try
        {
            // The moves are cross-parent, so each original folder needs its own request.
            foreach (var group in ids.GroupBy(id => origins.GetValueOrDefault(id)))
            {
                // Items from two different folders make two requests, each with its own origin as
                // the parent. An id missing from origins groups under a null key, which is passed
                // as the parent.
                var (_, failed) = await BulkAsync("move", group.ToList(), group.Key);
                ReportFailures(failed, group.Count(), "moved back");
            }
            Toasts.Show("Moved back", timeout: 4);
        }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed();
    }

    internal async Task ChooseCoverAsync(Node node)
    {
        string? path;
        // Only jpg, jpeg, png, webp and gif files are offered. A picker failure is logged, and a
        // cancelled picker returns null, which stops here.
        try { path = await Pickers.OpenFileAsync(_shell.Window, new[] { "jpg", "jpeg", "png", "webp", "gif" }); }
        catch (Exception ex) { Log.Warn("drive", $"cover picker: {ex.Message}"); return; }
        if (path == null) return;
        try
        {
            var info = new FileInfo(path);
            // 10 × 1024 × 1024 = 10,485,760 bytes. A larger file throws into the catch below, so
            // the error toast shows and nothing is uploaded.
            if (info.Length > 10 * 1024 * 1024)
                throw new ApiException(0, "Covers can be at most 10 MB.");
            var bytes = await File.ReadAllBytesAsync(path);
            // The MIME type is derived from the file name, and the node returned by the server
            // replaces its row.
            UpdateNode(await Api.SetCoverAsync(node.Id, bytes, MimeTypes.For(info.Name)));
            Toasts.Show("Cover updated", timeout: 4);
        }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed();
    }

    internal async Task ResetCoverAsync(Node node)
    {
        // The server's updated node replaces its row before the toast shows.
        try { UpdateNode(await Api.ResetCoverAsync(node.Id)); Toasts.Show("Using the automatic cover", timeout: 4); }
        catch (Exception ex) { Toasts.Error(ex); }
        Changed();
    }

    // MARK: Cut and paste

    private void Cut()
    {
        // Cutting is unavailable in Trash, and an empty selection does nothing.
        if (IsTrash) return;
        var nodes = Selected;
        if (nodes.Count == 0) return;
        // Both the nodes and a set of their ids are kept for the later paste.
        _cut = nodes;
        _cutIds = nodes.Select(n => n.Id).ToHashSet();
        try
        {
            // The clipboard gets a Move request, a custom format holding the comma-joined ids, and
            // plain text holding the names one per line. A clipboard failure is only logged, and
            // the cut state is kept either way.
            var package = new DataPackage { RequestedOperation = DataPackageOperation.Move };
            package.SetData("SeldaRia.DriveItems", string.Join(",", _cutIds));
            package.SetText(string.Join(Environment.NewLine, nodes.Select(n => n.Name)));
            Clipboard.SetContent(package);
        }
        catch (Exception ex) { Log.Warn("drive", $"clipboard: {ex.Message}"); }
        // A new context is built and every row is rebound after the cut set changes.
        _ctx = MakeContext();
        RebindAll();
        Toasts.Show($"Cut {Describe(nodes)} · open a folder and press Ctrl+V to move {(nodes.Count == 1 ? "it" : "them")} there", timeout: 4);
    }
}
