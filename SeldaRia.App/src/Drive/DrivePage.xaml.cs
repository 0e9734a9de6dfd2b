/*
 * Browses a drive by route (a folder, Recent, Starred, Shared, Trash or a search) and keeps the
 * shown list in step with the server. Show resets per-route state, renders any cached snapshot at
 * once and then starts LoadAsync. LoadAsync cancels the previous request and tags each call with a
 * version, so only the newest result is cached and rendered. Render either rebuilds the observable
 * item collection or diffs it in place, reusing one DriveItem per node id so bound rows and cards
 * can simply be rebound. Change and upload events are listened to only while subscribed, and each
 * restarts a timer instead of acting at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.App.Drive;

/// <summary>
/// The drive browser: breadcrumbs or title, a sortable list or grid view,
/// multi-select, and a right-side details pane.
/// </summary>
public sealed partial class DrivePage : UserControl
{
    /// <summary>
    /// Builds a one-shot timer on the calling thread's dispatcher queue, so it must be called on a
    /// UI thread; because IsRepeating is false, each Start fires tick once after the interval.
    /// </summary>
    private DispatcherQueueTimer Timer(double seconds, Action tick)
    {
        var t = DispatcherQueue.GetForCurrentThread().CreateTimer();
        t.Interval = TimeSpan.FromSeconds(seconds);
        t.IsRepeating = false;
        t.Tick += (_, _) => tick();
        return t;
    }

    /// <summary>
    /// Builds an item-container style whose content stretches to fill the cell; MinWidth 0 lets
    /// containers shrink below any default minimum width.
    /// </summary>
    private static Style ItemStyle(Type type, Thickness padding, Thickness margin, double minHeight)
        => new(type)
        {
            Setters =
            {
                new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(PaddingProperty, padding),
                new Setter(MarginProperty, margin),
                new Setter(MinHeightProperty, minHeight),
                new Setter(MinWidthProperty, 0d),
            },
        };

    /// <summary>Only load and listen while visible: a page change refreshes too.</summary>
    private void Subscribe(bool on)
    {
        // Makes repeated calls with the same value a no-op, so handlers are never attached twice
        // or detached when not attached.
        if (on == _subscribed) return;
        _subscribed = on;
        if (on)
        {
            _model.DriveChanged += OnDriveChanged;
            _model.Transfers.Uploaded += OnUploaded;
            // Reloads on becoming visible only if the view was marked stale while hidden and a
            // route has already been shown.
            if (_stale && _hasRoute) { _stale = false; _ = LoadAsync(silent: true); }
        }
        else
        {
            _model.DriveChanged -= OnDriveChanged;
            _model.Transfers.Uploaded -= OnUploaded;
            // Polling stops while hidden; SchedulePoll restarts it on the next render.
            _pollTimer.Stop();
        }
    }

    private void OnDriveChanged()
    {
        // Stop then Start restarts the interval, so a burst of change events ends in a single tick
        // after they pause.
        _changeTimer.Stop();
        _changeTimer.Start();
    }

    private void OnUploaded(Node node)
    {
        // Restarted the same way, so several uploads finishing close together lead to one tick.
        _usageTimer.Stop();
        _usageTimer.Start();
    }

    /// <summary>Navigate to a route — the shell calls this with the parsed URL.</summary>
    public void Show(Route route)
    {
        if (!route.IsBrowser) return;
        var key = Key(route);
        // Same route as now shown: only reload, silently if rows already exist so the list is not
        // replaced by the spinner.
        if (_hasRoute && key == Key(_route))
        {
            _ = LoadAsync(silent: _items.Count > 0); // explicit navigation refreshes
            return;
        }

        // Runs before _route is replaced, while the outgoing route is still current.
        SaveViewState();
        var previous = _route;
        _route = route;
        _hasRoute = true;
        _notFound = false;
        _error = null;
        _crumbs = [];
        _folder = null;
        _polls = 0;
        _pollTimer.Stop();
        _restore = _states.GetValueOrDefault(key);
        // With no saved state, moving from one folder to another preselects the folder just left,
        // with a scroll offset of -1. For example, going from folder:B up to folder:A selects B in
        // A's list.
        if (_restore == null && previous is Route.Folder p && p.Id != null && route is Route.Folder)
            _restore = new ViewState(new HashSet<string> { p.Id }, -1);
        _ctx = MakeContext();
        _focusPending = true;

        // A cached snapshot is drawn at once and the full load below still runs to refresh it;
        // without a snapshot the list is cleared.
        if (_cache.TryGetValue(key, out var snapshot))
        {
            _crumbs = snapshot.Crumbs;
            _folder = snapshot.Folder;
            Render(snapshot.Nodes, reset: true);
        }
        else
        {
            Render([], reset: true);
        }
        _ = LoadAsync(silent: false);
    }

    /// <summary>App-wide shortcuts and the title-bar commands.</summary>
    public void HandleCommand(AppCommand command)
    {
        switch (command)
        {
            case AppCommand.Upload:
                _ = PickAndUploadAsync(folder: false);
                break;
            case AppCommand.UploadFolder:
                _ = PickAndUploadAsync(folder: true);
                break;
            case AppCommand.NewFolder:
                _ = NewFolderAsync();
                break;
            case AppCommand.Refresh:
                _ = LoadAsync(silent: _items.Count > 0);
                break;
            case AppCommand.SelectAll:
                SelectAll();
                break;
            case AppCommand.Delete:
                DeleteSelection(permanent: false);
                break;
            case AppCommand.Rename:
                RenameSelection();
                break;
            case AppCommand.Download:
                // Download needs a non-empty selection; Share needs exactly one selected item.
                // Neither runs in Trash.
                if (Selected is { Count: > 0 } d && !IsTrash) Download(d);
                break;
            case AppCommand.Share:
                if (Selected is [var n] && !IsTrash) _ = ShareAsync(n);
                break;
        }
    }

    /// <summary>
    /// Root folder (null id) keys as "folder:", and search queries are trimmed, so " cats " and
    /// "cats" share a cache entry and view state. Other routes key by their type name.
    /// </summary>
    private static string Key(Route r) => r switch
    {
        Route.Folder f => "folder:" + f.Id,
        Route.Search s => "search:" + s.Query.Trim(),
        _ => r.GetType().Name,
    };

    private bool IsTrash => _route is Route.Trash;
    private string? FolderId => (_route as Route.Folder)?.Id;

    /// <summary>The folder uploads go into.</summary>
    private string? UploadTarget => FolderId;

    /// <summary>The readable target for toasts: the current folder's name or "My Drive".</summary>
    private string UploadTargetName =>
        _route is Route.Folder f && f.Id != null
            ? (_folder?.Name ?? _crumbs.LastOrDefault()?.Name ?? "this folder")
            : "My Drive";

    /// <summary>
    /// A folder's title falls back from the loaded folder node to the last breadcrumb, then to
    /// "Folder" while neither is known yet.
    /// </summary>
    private string Title => _route switch
    {
        Route.Folder { Id: null } => "My Drive",
        Route.Folder => _folder?.Name ?? _crumbs.LastOrDefault()?.Name ?? "Folder",
        Route.Recent => "Recent",
        Route.Starred => "Starred",
        Route.Shared => "Shared",
        Route.Trash => "Trash",
        Route.Search s => "Results for “" + s.Query.Trim() + "”",
        _ => "",
    };

    /// <summary>
    /// The cut-state lambda reads _cutIds each time it is called, so rows reflect later cut changes
    /// without a new context. Location is shown only on flat lists that mix items from many
    /// folders.
    /// </summary>
    private RowContext MakeContext()
    {
        var trash = _route is Route.Trash;
        var showLocation = _route is Route.Search or Route.Recent or Route.Starred or Route.Shared;
        return new RowContext(trash, showLocation, _route is not Route.Starred, _route is Route.Shared,
            LocationName, id => _cutIds.Contains(id));
    }

    private string LocationName(string? parentId)
    {
        // A null parent is the root; an unknown parent shows "…" until its name has been recorded
        // in _folderNames from crumbs or a rendered folder.
        if (parentId == null) return "My Drive";
        return _folderNames.TryGetValue(parentId, out var name) ? name : "…";
    }

    private async Task LoadAsync(bool silent)
    {
        // Does nothing before a route is shown or while no API client exists.
        if (!_hasRoute || _model.Api == null) return;
        var route = _route;
        var key = Key(route);
        // Each call takes a new version, and checks against _loadVersion drop the results, errors
        // and spinner changes of any load that a newer call has superseded.
        var version = ++_loadVersion;
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();
        // The spinner is shown for visible loads, and also for silent ones when there is nothing
        // on screen yet.
        SetLoading(!silent || _items.Count == 0);
        try
        {
            var crumbs = new List<Crumb>();
            Node? folder = null;
            List<Node> nodes;
            switch (route)
            {
                case Route.Folder f:
                    var listing = await Api.ListAsync(f.Id, cts.Token);
                    nodes = listing.Items;
                    crumbs = listing.Breadcrumbs;
                    folder = listing.Folder;
                    break;
                case Route.Recent:
                    nodes = await Api.RecentAsync(cts.Token);
                    break;
                case Route.Starred:
                    nodes = await Api.StarredAsync(cts.Token);
                    break;
                case Route.Shared:
                    nodes = await Api.SharedByMeAsync(cts.Token);
                    break;
                case Route.Trash:
                    nodes = await Api.TrashAsync(cts.Token);
                    break;
                case Route.Search s:
                    var query = s.Query.Trim();
                    // A blank query yields an empty list without calling the API.
                    nodes = query.Length == 0 ? [] : await Api.SearchAsync(query, cts.Token);
                    break;
                default:
                    // Unhandled route types return here; the finally block still clears the
                    // spinner.
                    return;
            }

            if (version != _loadVersion) return;
            _cache[key] = new Snapshot(nodes, crumbs, folder);
            // Trimmed right after adding, so the newest snapshot is counted.
            TrimCache();
            _crumbs = crumbs;
            _folder = folder;
            // Breadcrumb names feed LocationName for items shown in other views.
            foreach (var c in crumbs) _folderNames[c.Id] = c.Name;
            _error = null;
            _notFound = false;
            _loadedKey = key;
            Render(nodes, reset: false);
            // Cleared after the first successful load so later refreshes do not move focus into
            // the list.
            _focusPending = false;
        }
        catch (OperationCanceledException)
        {
        }
        catch (ApiException ex) when (ex.Status == 404 && route is Route.Folder)
        {
            // A missing folder drops its cached snapshot so returning to it does not show stale
            // content, and shows an empty not-found state.
            if (version != _loadVersion) return;
            _cache.Remove(key);
            _notFound = true;
            _loadedKey = key;
            Render([], reset: true);
        }
        catch (Exception ex)
        {
            if (version != _loadVersion) return;
            Log.Warn("drive", "load " + key + ": " + ex.Message);
            // API errors show their own message; any other exception gets a generic text.
            _error = ex is ApiException ? ex.Message : "Something went wrong. Please try again.";
            // A toast is used only when rows are still on screen and the load was explicit;
            // otherwise the error appears through UpdateState.
            if (_items.Count > 0 && !silent) Toasts.Show(_error, true, null, null, 4);
            UpdateState();
        }
        finally
        {
            // Only the newest load clears the spinner, so an older load finishing late cannot hide
            // the spinner of one still running.
            if (version == _loadVersion) SetLoading(false);
        }
    }

    private void TrimCache()
    {
        // Above 40 entries, removes entries other than the current route's, in the dictionary's
        // key order, down to 30. For example, with 41 entries, 11 other keys are removed and 30
        // remain.
        if (_cache.Count <= 40) return;
        foreach (var k in _cache.Keys.Where(k => k != Key(_route)).Take(_cache.Count - 30).ToList())
            _cache.Remove(k);
    }

    private void SetLoading(bool on)
    {
        _loading = on;
        Ui.SetVisible(_spinner, on);
        _spinner.IsActive = on;
        UpdateState();
    }

    /// <summary>
    /// _nodes keeps the unsorted list; a full rebuild happens when forced, on a route change or
    /// when nothing is shown, otherwise the list is diffed in place.
    /// </summary>
    private void Render(List<Node> nodes, bool reset = false)
    {
        _nodes = nodes;
        var sorted = Sort(nodes);
        var key = Key(_route);
        foreach (var folder in nodes.Where(n => n.IsFolder)) _folderNames[folder.Id] = folder.Name;
        if (reset || key != _shownKey || _items.Count == 0) ResetItems(sorted, key);
        else DiffItems(sorted);
        ApplyViewChrome();
        UpdateState();
        QueueSelectionUpdate();
        SchedulePoll();
        ResolveLocations();
    }

    private void ResetItems(List<Node> sorted, string key)
    {
        var same = key == _shownKey;
        // Rebuilding the same route keeps the current selection and scroll offset; a new route
        // uses the state prepared by Show.
        var restore = same && _items.Count > 0 ? new ViewState(SelectedIds(), ScrollOffset()) : _restore;
        // On a route change the id map is cleared; on the same route existing DriveItem instances
        // are kept and only their Node is replaced.
        if (!same) _byId.Clear();
        var items = new List<DriveItem>(sorted.Count);
        foreach (var node in sorted)
        {
            if (_byId.TryGetValue(node.Id, out var item)) item.Node = node;
            else _byId[node.Id] = item = new DriveItem(node);
            items.Add(item);
        }
        // Drops map entries for ids no longer listed, so _byId matches the new item set.
        if (_byId.Count > items.Count)
        {
            var keep = sorted.Select(n => n.Id).ToHashSet();
            foreach (var id in _byId.Keys.Where(id => !keep.Contains(id)).ToList()) _byId.Remove(id);
        }

        _items = new ObservableCollection<DriveItem>(items);
        _shownKey = key;
        // The flag is raised around the ItemsSource swap so the selection changes it triggers are
        // marked as not made by the user.
        _suppressSelection = true;
        ActiveView.ItemsSource = _items;
        _suppressSelection = false;

        if (items.Count > 0 && _focusPending)
        {
            _focusPending = false;
            FocusViewSoon();
        }
        if (items.Count > 0 && restore != null)
        {
            _restore = null;
            // Restored at low priority, after the new items have been laid out, so scrolling and
            // selection have containers to act on.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => RestoreView(restore));
        }
        if (_gridMode) DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, UpdateGridItemSize);
    }

    private void DiffItems(List<Node> sorted)
    {
        var target = new List<DriveItem>(sorted.Count);
        var ids = new HashSet<string>();
        foreach (var node in sorted)
        {
            if (_byId.TryGetValue(node.Id, out var item)) item.Node = node;
            else _byId[node.Id] = item = new DriveItem(node);
            target.Add(item);
            ids.Add(node.Id);
        }
        // Counts what the diff must do; for example, with 100 shown, 10 removed and 95 targets,
        // added = 95 - (100 - 10) = 5.
        var removed = _items.Where(i => !ids.Contains(i.Id)).ToList();
        var added = target.Count - (_items.Count - removed.Count);
        // More than 150 removals plus additions are done by a rebuild instead of item-by-item
        // changes.
        if (removed.Count + added > 150)
        {
            ResetItems(sorted, _shownKey!);
            return;
        }

        _suppressSelection = true;
        try
        {
            foreach (var item in removed)
            {
                _items.Remove(item);
                _byId.Remove(item.Id);
            }
            var moves = 0;
            // Walks target positions: an item already in place is skipped, one found further down
            // is moved up, and a new item is inserted.
            for (var i = 0; i < target.Count; i++)
            {
                if (i < _items.Count && ReferenceEquals(_items[i], target[i])) continue;
                var from = -1;
                for (var j = i + 1; j < _items.Count; j++)
                {
                    if (ReferenceEquals(_items[j], target[i])) { from = j; break; }
                }
                if (from >= 0) _items.Move(from, i);
                else _items.Insert(i, target[i]);
                // After more than 200 moves or inserts the diff gives up and rebuilds; the flag is
                // cleared first because ResetItems sets it again.
                if (++moves > 200)
                {
                    _suppressSelection = false;
                    ResetItems(sorted, _shownKey!);
                    return;
                }
            }
            while (_items.Count > target.Count) _items.RemoveAt(_items.Count - 1);
        }
        finally
        {
            _suppressSelection = false;
        }
        // Items kept in place may have received a new Node, so visible rows and cards are rebound
        // to show it.
        RebindAll();
    }

    private void RebindAll()
    {
        foreach (var row in _rows.ToList())
        {
            // Only controls still bound to the live instance for their id are rebound; a control
            // holding a replaced item is left for container recycling to rebind.
            if (row.Item != null && _byId.TryGetValue(row.Item.Id, out var item) && ReferenceEquals(item, row.Item))
                row.Bind(item, _ctx);
        }
        foreach (var card in _cards.ToList())
        {
            if (card.Item != null && _byId.TryGetValue(card.Item.Id, out var item) && ReferenceEquals(item, card.Item))
                card.Bind(item, _ctx);
        }
    }

    private void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers are skipped; only containers being filled with a DriveItem are
        // bound.
        if (args.InRecycleQueue || args.Item is not DriveItem item) return;
        if (args.ItemContainer.ContentTemplateRoot is not Grid root) return;

        if (sender == _grid)
        {
            // One FileCard is created per container and reused. Unloaded drops it from _cards and
            // Loaded adds it back, so RebindAll only reaches cards in the visual tree.
            if (root.Children.Count == 0 || root.Children[0] is not FileCard card)
            {
                card = new FileCard(this);
                root.Children.Clear();
                root.Children.Add(card);
                _cards.Add(card);
                var c = card;
                c.Loaded += (_, _) => { if (!_cards.Contains(c)) _cards.Add(c); };
                c.Unloaded += (_, _) => _cards.Remove(c);
            }
            card.Bind(item, _ctx);
        }
        else
        {
            // Same reuse and tracking as cards, for list rows.
            if (root.Children.Count == 0 || root.Children[0] is not FileRow row)
            {
                row = new FileRow(this);
                root.Children.Clear();
                root.Children.Add(row);
                _rows.Add(row);
                var r = row;
                r.Loaded += (_, _) => { if (!_rows.Contains(r)) _rows.Add(r); };
                r.Unloaded += (_, _) => _rows.Remove(r);
            }
            row.Bind(item, _ctx);
        }
        // Gives each container its node name for screen readers.
        AutomationProperties.SetName(args.ItemContainer, item.Node.Name);
        args.Handled = true;
    }

    private void ApplyViewChrome()
    {
        // Breadcrumbs are rebuilt on every render; folders show them, every other route shows a
        // title.
        _crumbsPanel.Children.Clear();
        var inFolder = _route is Route.Folder;
        Ui.SetVisible(_crumbsPanel, inFolder);
        Ui.SetVisible(_title, !inFolder);
        _title.Text = Title;
        if (inFolder) BuildCrumbs();
        _count.Text = _items.Count > 0 ? Format.Plural(_items.Count, "item") : "";
        // Empty Trash appears only in Trash and only when it has items.
        Ui.SetVisible(_emptyTrashButton, IsTrash && _items.Count > 0);

        var recent = _route is Route.Recent;
        // Recent has a fixed newest-first order, so its sort button is disabled and labeled to say
        // so.
        _sortButton.IsEnabled = !recent;
        ToolTipService.SetToolTip(_sortButton, recent ? "Recent shows the latest changes first" : "Sort");
        _sortLabel.Text = recent ? "Latest first" : SortName(_sort) + (_ascending ? " ↑" : " ↓");
        Glyph(_viewButton, _gridMode ? "\uE8FD" : "\uF0E2", _gridMode ? "Show as list" : "Show as grid");
        _detailsButton.Background = _showDetails ? Theme.AccentSoft : Theme.Transparent;
        Glyph(_detailsButton, "\uE946", _showDetails ? "Hide details (Alt+Enter)" : "Show details (Alt+Enter)");
        BuildListHeader();
    }

    private static void Glyph(Button b, string glyph, string tooltip)
    {
        // The glyph is only changed when the button's content is a FontIcon; the tooltip doubles
        // as the automation name.
        if (b.Content is FontIcon icon) icon.Glyph = glyph;
        ToolTipService.SetToolTip(b, tooltip);
        AutomationProperties.SetName(b, tooltip);
    }

    /// <summary>
    /// In Trash the Modified sort is labeled by trash date; any other value falls back to "Name".
    /// </summary>
    private string SortName(DriveSort sort) => sort switch
    {
        DriveSort.Modified => IsTrash ? "Date trashed" : "Modified",
        DriveSort.Size => "Size",
        DriveSort.Type => "Type",
        _ => "Name",
    };
}
