/*
 * Shows a shared link in a window of its own and lets the recipient view, play, download, save,
 * report or block what it holds. A static map keyed by the link token keeps one window per link,
 * so Open either builds a window or hands the route to the open one through Reopen. LoadAsync and
 * OpenFolder fetch a listing and replace _listing and _selected, and Render then picks the body: a
 * blocked notice, the password gate, the expired notice, the main layout, a failure view or a
 * spinner. RenderSidebar, RenderStage and RenderDetails only draw from that shared state. Work
 * resumed after an await goes through Post or checks _closed first, and a load generation counter
 * drops answers that a newer load has overtaken.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SeldaRia.App.Common;
using SeldaRia.App.Premium;
using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using SeldaRia.Player;
using SeldaRia.Viewer;
using Windows.System;

namespace SeldaRia.App.Share;

// A window opened from a link someone sent you. It looks and behaves like the app's own window: the folder stands in
// for the sidebar and the open file plays in the middle.
// Anyone holding the link can use it, signed in or not: open the file, download it at the quality it was shared at,
// or save it to their own drive, which takes a SeldaRia account.
public sealed class ShareWindow : AppWindowBase {
    /// <summary>
    /// Shown by Download when the server answers with the download_limit code.
    /// </summary>
    private const string LimitMessage =
        "This link has reached its download limit. You can still view and play it here; ask the person who shared it for a new link to download.";
    /// <summary>
    /// Shown under the title by RenderDetails whenever IsSdOnly holds for the file on stage.
    /// </summary>
    private const string SdHint = "Free: SD (below 720p) · HD with Premium";

    // One window per link. Opening the same link again brings the window that is already open to the front.
    private static readonly Dictionary<string, ShareWindow> OpenWindows = [];
    /// <summary>
    /// Matched exactly against Format.Extension of each name. Matching files become subtitle tracks
    /// for videos and are left out of the queue of a separate viewer window.
    /// </summary>
    private static readonly HashSet<string> SubtitleExtensions =
        ["srt", "vtt", "ass", "ssa", "sub", "smi", "ttml"];

    private readonly AppModel _app = AppModel.Shared;
    private readonly Grid _layout;
    private readonly Grid _sidebar;
    private readonly StackPanel _sidebarHeader;
    private readonly ProgressBar _folderProgress;
    private readonly ScrollViewer _crumbsRow;
    private readonly StackPanel _crumbs;
    private readonly TextBlock _itemsLabel;
    private readonly ListView _list;
    private readonly TextBlock _sidebarEmpty;
    private readonly Grid _stageHost;
    private readonly GridView _cards;
    private readonly Border _details;
    private readonly StackPanel _downloads;
    /// <summary>
    /// Kept newest first and in the same order as _downloads.Children. Track trims it to three
    /// rows.
    /// </summary>
    private readonly List<DownloadRow> _downloadRows = [];
    /// <summary>
    /// Keyed by node id and guarded by a lock, because MediaItemFor's play-session code adds to it
    /// after ConfigureAwait(false) while StopPlayback clears it on the window's thread.
    /// </summary>
    private readonly Dictionary<string, ViewCounter> _counters = [];

    /// <summary>
    /// Replaced by Reopen. Token and every request read the link through it.
    /// </summary>
    private ShareRoute _route;
    private SharedView? _listing;
    private PublicNode? _selected;
    /// <summary>
    /// Set only for load errors that HandleLinkState did not take. Render shows it through
    /// FailureView while there is no listing.
    /// </summary>
    private ApiException? _failure;
    private bool _loading;
    /// <summary>
    /// _locked and _expired are set by HandleLinkState and cleared by the next successful load.
    /// </summary>
    private bool _locked;
    private bool _expired;
    /// <summary>
    /// Set while OpenFolder fetches, so further folder clicks are ignored until the fetch ends. It
    /// also drives the visibility of the sidebar progress bar.
    /// </summary>
    private bool _folderLoading;
    private bool _saveBusy;
    /// <summary>
    /// Makes a Save route ask to save once per load cycle. LoadAsync sets it after the first
    /// successful load, and Reopen clears it when the link now points elsewhere.
    /// </summary>
    private bool _autoDone;
    private bool _closed;
    /// <summary>
    /// Incremented by each LoadAsync. A response whose captured generation no longer matches is
    /// dropped.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Plan as last reported by the server through play or download quality. Null falls back to the
    /// signed-in user's plan in ViewerIsPremium.
    /// </summary>
    private bool? _viewerPremium;
    // A save the signed-out path handed off to the main window, done the moment the sign-in lands.
    private PublicNode? _pendingSave;
    /// <summary>
    /// Which control the stage currently holds. Idle means the poster or the folder's cards.
    /// </summary>
    private Stage _stage = Stage.Idle;
    /// <summary>
    /// Error from the last Play attempt, shown on the poster with a retry button.
    /// </summary>
    private string? _stageError;
    private MediaPlayerView? _player;
    private UniversalViewer? _viewer;
    /// <summary>
    /// Cached while the link is locked, so repeated renders keep the same gate. Render drops it
    /// once the link is no longer locked.
    /// </summary>
    private SharePasswordGate? _gate;

    /// <summary>
    /// Builds the whole layout once. Render later swaps Body between this layout and the state
    /// views. Shortcuts are added after _layout exists because they attach to it, and Render shows
    /// the spinner before LoadAsync starts the first fetch.
    /// </summary>
    private ShareWindow(ShareRoute route) : base("Shared with you", 1100, 720) {
        _route = route;
        SetMinSize(760, 520);

        _sidebarHeader = Ui.VStack(10);
        _sidebarHeader.Padding = new Thickness(16, 12, 16, 12);

        _folderProgress = new ProgressBar {
            IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new Thickness(16, 0, 16, 4)
        };
        _crumbs = Ui.HStack(4);
        _crumbs.VerticalAlignment = VerticalAlignment.Center;
        _crumbsRow = new ScrollViewer {
            Content = _crumbs, HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(10, 0, 16, 6)
        };
        _itemsLabel = Ui.SectionLabel("").With(t => t.Margin = new Thickness(16, 4, 16, 6));
        _list = new ListView {
            SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true,
            Padding = new Thickness(6, 0, 6, 12)
        };
        // Fills each realized row by hand from ShareParts.Row. Containers going into the recycle
        // queue, or items that are not nodes, are left untouched.
        _list.ContainerContentChanging += (_, e) => {
            if (e.InRecycleQueue || e.Item is not PublicNode node) {
                return;
            }
            e.ItemContainer.Content = ShareParts.Row(node);
            e.ItemContainer.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Each row gets its own context menu bound to its node.
            e.ItemContainer.ContextFlyout = ItemMenu(node);
            e.Handled = true;
        };
        _list.ItemClick += (_, e) => {
            if (e.ClickedItem is PublicNode node) {
                OpenItem(node);
            }
        };
        _sidebarEmpty = Ui.Footnote("This folder is empty").With(t => t.Margin = new Thickness(20));

        _sidebar = new Grid { Background = Theme.Surface, BorderBrush = Theme.Border,
            BorderThickness = new Thickness(0, 0, 1, 0) };
        // Four auto rows hold the header, the progress bar, the breadcrumbs and the item count.
        // The fifth, star-sized row holds the list.
        for (var i = 0; i < 4; i++) {
            _sidebar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        _sidebar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        AddAt(_sidebar, _sidebarHeader, 0);
        AddAt(_sidebar, _folderProgress, 1);
        AddAt(_sidebar, _crumbsRow, 2);
        AddAt(_sidebar, _itemsLabel, 3);
        AddAt(_sidebar, _list, 4);
        // Shares the list's row. RenderSidebar shows it only when the folder has no items.
        AddAt(_sidebar, _sidebarEmpty, 4);

        // Grid of the folder's items, shown on the stage while no file is picked. Clicks and
        // context menus behave like the sidebar list.
        _cards = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true,
            Padding = new Thickness(8) };
        _cards.ContainerContentChanging += (_, e) => {
            if (e.InRecycleQueue || e.Item is not PublicNode node) {
                return;
            }
            e.ItemContainer.Content = ShareParts.Card(node);
            e.ItemContainer.ContextFlyout = ItemMenu(node);
            e.Handled = true;
        };
        _cards.ItemClick += (_, e) => {
            if (e.ClickedItem is PublicNode node) {
                OpenItem(node);
            }
        };

        // RenderStage flips this background and border: dark and bordered for a file, transparent
        // and borderless for the cards.
        _stageHost = new Grid {
            Background = Theme.Brush(0x000000),
            CornerRadius = new CornerRadius(16),
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1)
        };

        _details = new Border { Padding = new Thickness(4, 0, 4, 0) };
        _downloads = Ui.VStack(6);

        // The stage takes the remaining height. Details and the download rows sit under it at
        // their natural size.
        var right = new Grid { Padding = new Thickness(16, 8, 16, 16), RowSpacing = 14 };
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddAt(right, _stageHost, 0);
        AddAt(right, _details, 1);
        AddAt(right, _downloads, 2);

        _layout = new Grid();
        // The sidebar column starts 300 wide. RenderSidebar sets it to 0 for a link to a single
        // file.
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _layout.Children.Add(_sidebar);
        Grid.SetColumn(right, 1);
        _layout.Children.Add(right);

        AddShortcuts();
        _app.PropertyChanged += OnAppChanged;
        // Closing runs the teardown in OnClosed, which the async paths then detect through
        // _closed.
        Closed += (_, _) => OnClosed();
        Render();
        LoadAsync();
    }

    private static void AddAt(Grid grid, FrameworkElement child, int row) {
        Grid.SetRow(child, row);
        grid.Children.Add(child);
    }

    // Opens a shared link in a window of its own, bringing the one that is already open for this link to the front.
    public static void Open(ShareRoute route) {
        try {
            // A second open of the same token raises the existing window and lets Reopen decide
            // whether to reload.
            if (OpenWindows.TryGetValue(route.Token, out var open)) {
                open.BringToFront();
                open.Reopen(route);
                return;
            }
            var window = new ShareWindow(route);
            // The window is registered before activation, so an open that follows at once finds
            // it.
            OpenWindows[route.Token] = window;
            window.Activate();
        } catch (Exception e) {
            Log.Error("share", "open window", e);
        }
    }

    private ApiClient Api => _app.Api;
    private string Token => _route.Token;
    /// <summary>
    /// An owner is blocked through the shared BlockedOwners list, checked with the listing's owner
    /// key.
    /// </summary>
    private bool IsBlocked => BlockedOwners.Contains(_listing?.OwnerKey);
    private bool IsFolderShare => _listing?.Root.IsFolder ?? false;
    /// <summary>
    /// A server-reported plan wins. Without one, a signed-out viewer (no User) counts as not
    /// Premium, because null == true is false.
    /// </summary>
    private bool ViewerIsPremium => _viewerPremium ?? _app.User?.IsPremium == true;
    // The file the window is about: the one picked from a folder share, or the link's own file.
    private PublicNode? StageFile => _selected ?? (_listing is { Root.IsFolder: false } l ? l.Root : null);

    /// <summary>
    /// The map entry is removed only if it still points at this instance. The app-model handler is
    /// dropped, the stage is torn down, and every download row is detached so its transfer stops
    /// calling into removed controls.
    /// </summary>
    private void OnClosed() {
        _closed = true;
        if (OpenWindows.TryGetValue(Token, out var open) && ReferenceEquals(open, this)) {
            OpenWindows.Remove(Token);
        }
        _app.PropertyChanged -= OnAppChanged;
        StopPlayback();
        foreach (var row in _downloadRows) {
            row.Detach();
        }
        _downloadRows.Clear();
    }

    // This link's window is already open and someone opened the link again. Jump to what the link now points at.
    private void Reopen(ShareRoute route) {
        // Same content means the new route names no item, the item already routed, or the file now
        // selected. Example: routed item A, selected B, new route names B gives true and nothing
        // reloads; naming C gives false.
        var sameContent = (route.Item == null || route.Item == _route.Item)
            || route.Item == _selected?.Id;
        // The route is stored before any reload, because LoadAsync and SaveTarget read _route.
        _route = route;
        // It also reloads when nothing is listed and no load is running, such as after a failure
        // or while the gate is shown. Clearing _autoDone lets a Save route ask again.
        if (!sameContent || (_listing == null && !_loading)) {
            _autoDone = false;
            LoadAsync();
            return;
        }
        // On an already loaded link, a Save route asks to save right away.
        if (route.Action == ShareAction.Save && _listing is { } listing && !IsBlocked) {
            RequestSave(SaveTarget(listing));
        }
    }

    // Work that continues after an await, re-entered on the window's own thread. Once the window is closed there is
    // nothing left to show it on, so these continue quietly instead of reattaching to a window that no longer exists.
    private void Post(Action action) {
        // The result of TryEnqueue is not checked. The _closed test runs when the action is
        // dequeued, not when it is posted.
        DispatcherQueue.TryEnqueue(() => {
            if (!_closed) {
                action();
            }
        });
    }

    /// <summary>
    /// Returns the XamlRoot that dialogs need. Before the window's root is loaded, it waits for
    /// Loaded for up to five seconds and then returns whatever XamlRoot is, which may still be
    /// null. Callers then skip their dialog.
    /// </summary>
    private async Task<XamlRoot?> RootAsync() {
        if (Root.XamlRoot is { } root) {
            return root;
        }
        var loaded = new TaskCompletionSource();
        void handler(object? sender, RoutedEventArgs e) {
            // The handler removes itself the first time it fires.
            Root.Loaded -= handler;
            loaded.TrySetResult();
        }
        Root.Loaded += handler;
        await Task.WhenAny(loaded.Task, Task.Delay(5000));
        return Root.XamlRoot;
    }

    // Signing in (done from the main window, picked up here) switches the plan's views and saves allowed.
    private void OnAppChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (_closed || e.PropertyName != nameof(AppModel.User)) {
            return;
        }
        // Dropping the server-reported plan lets ViewerIsPremium follow the new user until a play
        // or download reports again.
        _viewerPremium = null;
        // Details are redrawn only while the main layout is showing, because the buttons and SD
        // hint exist only there.
        if (_listing != null && !_locked && !_expired && !IsBlocked) {
            RenderDetails();
        }
        if (_app.IsSignedIn && _pendingSave is { } pending) {
            // The pending save is cleared before the picker opens, so a later user change cannot
            // start it a second time.
            _pendingSave = null;
            BringToFront();
            _ = PickAndSaveAsync(pending);
        }
    }

    // MARK: Loading

    private async Task LoadAsync() {
        var generation = ++_loadGeneration;
        _loading = true;
        // The spinner is shown only on a first load. A reload keeps the current content visible
        // until the answer arrives.
        if (_listing == null) {
            Render();
        }
        try {
            SharedView listing;
            PublicNode? selected;
            if (_route.Item is { } item) {
                listing = await Api.SharedItemAsync(Token, item);
                // An item that is a folder or missing leaves nothing selected, so the stage shows
                // the folder's cards.
                selected = listing.Items.FirstOrDefault(i => i.Id == item && !i.IsFolder);
            } else {
                listing = await Api.SharedAsync(Token);
                selected = listing.Root.IsFolder ? null : listing.Root;
            }
            // Another load began during the await, or the window closed. The newer load owns the
            // state.
            if (_closed || generation != _loadGeneration) {
                return;
            }
            // The current player or viewer is torn down before the new listing replaces it.
            StopPlayback();
            _listing = listing;
            _selected = selected;
            _failure = null;
            _locked = false;
            _expired = false;
            _stageError = null;
            Render();
            // Render has already shown the blocked notice. Nothing plays and no save is offered.
            if (IsBlocked) {
                return;
            }
            // Example: the first load of a Save route finds _autoDone false, so it asks to save
            // once. A Retry reload keeps _autoDone true and does not ask again. A Save route never
            // autoplays the selected file.
            var autoplay = !_autoDone;
            _autoDone = true;
            if (_route.Action == ShareAction.Save) {
                if (autoplay) {
                    RequestSave(SaveTarget(listing));
                }
            } else if (selected != null) {
                Play(selected);
            }
        } catch (Exception e) {
            if (_closed || generation != _loadGeneration) {
                return;
            }
            // A lock or expiry becomes its own view. Any other error is kept for FailureView, and
            // a non-API exception is wrapped with status 0.
            if (!HandleLinkState(e)) {
                _failure = e as ApiException ?? new ApiException(0, $"Something went wrong. {e.Message}");
                Log.Warn("share", $"load: {e.Message}");
                Render();
            }
        } finally {
            // Only the newest load clears _loading, so an older load finishing late cannot mark a
            // newer one done.
            if (generation == _loadGeneration) {
                _loading = false;
            }
        }
    }

    // A ?item= link is the only way to save a single file from a folder share.
    private PublicNode SaveTarget(SharedView listing) {
        // Without an item, the link's root is saved. Otherwise it is the matching listed item,
        // then the current folder if the id names it, and the root as a last resort. Example: an
        // ?item= naming the open folder itself, which is not among its own Items, resolves to
        // listing.Folder.
        if (_route.Item is not { } id) {
            return listing.Root;
        }
        var node = listing.Items.FirstOrDefault(i => i.Id == id);
        if (node is null && id == listing.Folder.Id) {
            node = listing.Folder;
        }
        return node ?? listing.Root;
    }

    private void Retry() {
        // Clearing the failure makes Render show the spinner while the reload runs.
        _failure = null;
        Render();
        _ = LoadAsync();
    }

    // A link that has been locked or has run out is not a fetch failure: it replaces the listing with what the
    // recipient can do about it, and closes the stage.
    private bool HandleLinkState(Exception error) {
        // Returns true only when it took the error. Every caller otherwise shows its own error.
        if (error is not ApiException e) {
            return false;
        }
        // A share lock leads to the password gate. An "expired" code leads to the expired notice.
        // Other codes are left to the caller.
        if (e.IsShareLock) {
            _locked = true;
        } else if (e.Code == "expired") {
            _expired = true;
        } else {
            return false;
        }
        StopPlayback();
        _listing = null;
        _selected = null;
        // A parked save is dropped, because its target is no longer shown.
        _pendingSave = null;
        Render();
        return true;
    }

    /// <summary>
    /// Handed to SharePasswordGate. An error from UnlockShareAsync is not caught here, so it
    /// reaches the gate. On success the listing is cleared so Render shows the spinner, and the
    /// share is loaded again.
    /// </summary>
    private async Task UnlockAsync(string password) {
        await Api.UnlockShareAsync(Token, password);
        if (_closed) {
            return;
        }
        _locked = false;
        _listing = null;
        Render();
        await LoadAsync();
    }

    // The id a node goes by in a request; the link's own item goes by none.
    private string? FileId(PublicNode? node) => node is { } n && n.Id != _listing?.Root.Id ? n.Id : null;

    // MARK: Navigation

    private void OpenItem(PublicNode node) {
        // A folder navigates in place. A file is selected and started at once.
        if (node.IsFolder) {
            OpenFolder(node.Id);
        } else {
            Select(node, autoplay: true);
        }
    }

    private void Select(PublicNode node, bool autoplay) {
        // Picking the file already selected starts it only while the stage is idle. After a failed
        // Play left an error poster, picking the file again retries it.
        if (_selected?.Id == node.Id) {
            if (autoplay && _stage == Stage.Idle) {
                Play(node);
            }
            return;
        }
        // Switching files stops the old stage first, then redraws all three areas before the new
        // file starts.
        StopPlayback();
        _selected = node;
        _stageError = null;
        RenderSidebar();
        RenderStage();
        RenderDetails();
        if (autoplay) {
            Play(node);
        }
    }

    /// <summary>
    /// Leaves playback and goes back to the folder's cards, as the back button and Alt+Left do.
    /// </summary>
    private void Deselect() {
        StopPlayback();
        _selected = null;
        _stageError = null;
        RenderSidebar();
        RenderStage();
        RenderDetails();
    }

    /// <summary>
    /// Ignored while another folder fetch runs or before anything is listed. The root's own id is
    /// sent as null, so the root comes back as the initial load had it.
    /// </summary>
    private async void OpenFolder(string id) {
        if (_folderLoading || _listing is not { } listing) {
            return;
        }
        _folderLoading = true;
        _folderProgress.Visibility = Visibility.Visible;
        try {
            var next = await Api.SharedAsync(Token, id == listing.Root.Id ? null : id);
            if (_closed) {
                return;
            }
            // A successful fetch replaces the listing and clears the selection, so the stage shows
            // the new folder's cards.
            StopPlayback();
            _listing = next;
            _selected = null;
            _stageError = null;
        } catch (Exception e) {
            if (_closed) {
                return;
            }
            // On a failure other than a lock or expiry, the current folder stays listed and a
            // toast reports the error.
            if (!HandleLinkState(e)) {
                Toasts.Error(e);
            }
        } finally {
            // Cleared in finally, so a failed fetch does not block later navigation. The render
            // then hides the progress bar again.
            _folderLoading = false;
            if (!_closed) {
                Render();
            }
        }
    }

    /// <summary>
    /// Nothing happens without a listing or while the owner is blocked.
    /// </summary>
    private void Back() {
        if (_listing is not { } listing || IsBlocked) {
            return;
        }
        // The first step leaves a selected file and returns to the folder.
        if (listing.Root.IsFolder && _selected != null) {
            Deselect();
            return;
        }
        // The next step opens the parent crumb. Example: crumbs [Root, A, B] open A. With one
        // crumb or none, nothing happens.
        if (listing.Breadcrumbs.Count > 1) {
            OpenFolder(listing.Breadcrumbs[^2].Id);
        }
    }

    // Alt+Left and the mouse's back button work like the folder window.
    private void AddShortcuts() {
        var back = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        back.Invoked += (_, e) => {
            Back();
            e.Handled = true;
        };
        _layout.KeyboardAccelerators.Add(back);
        // The hidden placement keeps the accelerator out of tooltips.
        _layout.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // The handler also receives presses that controls already handled, so the mouse back
        // button works over the list and the player too.
        _layout.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) => {
            if (e.GetCurrentPoint(_layout).Properties.IsXButton1Pressed) {
                Back();
            }
        }), handledEventsToo: true);
    }

    // MARK: Stage

    private void Play(PublicNode file) {
        if (file.IsFolder || _listing == null || _closed) {
            return;
        }
        StopPlayback();
        _stageError = null;
        try {
            if (ShareParts.IsMedia(file)) {
                var nodes = MediaQueue(file);
                var subtitles = SubtitleSources();
                var items = nodes.Select(n => MediaItemFor(n, subtitles)).ToList();
                // The start index is kept at 0 or above in case the file is not found in the
                // queue.
                var start = Math.Max(0, nodes.FindIndex(n => n.Id == file.Id));
                var player = new MediaPlayerView(items, start, new PlayerOptions {
                    AllowsRecording = false, ShowsTitle = false,
                    AutoplayNext = Account.Prefs.AutoplayNext, RememberPosition = Account.Prefs.RememberPosition,
                    OnCurrentChanged = index => {
                        // Called when the player moves to another queue entry. Only the selection
                        // and the two panels are redrawn, because Select would stop the playing
                        // queue. Indexes outside the queue and the file already selected are
                        // ignored.
                        if (_closed || index < 0 || index >= nodes.Count || _selected?.Id == nodes[index].Id) {
                            return;
                        }
                        _selected = nodes[index];
                        RenderSidebar();
                        RenderDetails();
                    }
                });
                _player = player;
                _stage = Stage.Media;
            } else {
                var item = ViewerItemFor(file);
                // The viewer's own download hook goes through this window's Download, so download
                // limits and quality rules apply.
                var viewer = new UniversalViewer(item, [item], new ViewerOptions {
                    AllowsExport = false, OnDownload = () => Download(file)
                });
                _viewer = viewer;
                _stage = Stage.Viewer;
            }
        } catch (Exception e) {
            Log.Error("share", "play", e);
            StopPlayback();
            _stageError = $"This file couldn't be opened. {e.Message}";
        }
        RenderStage();
        RenderDetails();
    }

    /// <summary>
    /// The fields are cleared before the controls shut down, so a nested call finds nothing left to
    /// stop. Errors on shutdown are only logged. View counters go too, because they belong to the
    /// sessions just ended.
    /// </summary>
    private void StopPlayback() {
        var player = _player;
        var viewer = _viewer;
        _player = null;
        _viewer = null;
        _stage = Stage.Idle;
        if (player != null) {
            try {
                player.Shutdown();
            } catch (Exception e) {
                Log.Warn("share", $"player shutdown: {e.Message}");
            }
            _stageHost.Children.Remove(player);
        }
        if (viewer != null) {
            try {
                viewer.Close();
            } catch (Exception e) {
                Log.Warn("share", $"viewer close: {e.Message}");
            }
            _stageHost.Children.Remove(viewer);
        }
        lock (_counters) {
            _counters.Clear();
        }
    }

    // A video plays in the list's own order, the way the folder windows queue theirs.
    private List<PublicNode> MediaQueue(PublicNode file) {
        if (_listing is not { } listing) {
            return [file];
        }
        // A folder share queues all of its media items in list order. A link to a single file
        // queues only its root.
        var items = listing.Root.IsFolder ? listing.Items : [listing.Root];
        var nodes = items.Where(ShareParts.IsMedia).ToList();
        // A file that is not in the current listing plays alone.
        return nodes.Any(n => n.Id == file.Id) ? nodes : [file];
    }

    // A media item asks the server for a play session when it is played. A session that counts views gets a counter
    // that reports the watching back, and a link locked mid-playback stops only the file going on.
    private MediaItem MediaItemFor(PublicNode node, IReadOnlyList<SubtitleSource> subtitles) {
        // The API, token and file id are captured when the item is built. The play session runs
        // later, off the window's thread after ConfigureAwait(false), and keeps the link it was
        // made for even if Reopen changes the route.
        var api = Api;
        var token = Token;
        var file = FileId(node);
        var key = node.Id;
        // Picking a locked quality opens the Premium dialog on the window's thread.
        void onLocked(QualityOption option) => Post(() => ShowPremiumAsync());
        async Task<PlaybackStart> create(CancellationToken _) {
            PlayResponse play;
            try {
                play = await api.PlayAsync(token, file).ConfigureAwait(false);
            } catch (Exception e) {
                // A lock or expiry is shown by the window, and the error is rethrown so the player
                // also sees the start fail.
                Post(() => HandleLinkState(e));
                throw;
            }
            var quality = play.Quality;
            if (quality != null) {
                // The quality the link serves this at tells whether the viewer is on Premium.
                Post(() => {
                    if (_viewerPremium != quality.ViewerPremium) {
                        _viewerPremium = quality.ViewerPremium;
                        if (_listing != null) {
                            RenderDetails();
                        }
                    }
                });
            }
            // The plain URL is the source unless an HLS master URL resolves. Options then start
            // with Auto, followed by the variants from lowest to highest. Example: variants 1080
            // locked and 480 open give Auto, 480p, and 1080p marked locked with no URL.
            var source = api.Resolve(play.Url) ?? play.Url;
            var options = new List<QualityOption>();
            if (play.Hls is { } hls) {
                if (api.Resolve(hls.MasterUrl) is { } master) {
                    source = master;
                    options.Add(new QualityOption(null, "Auto", master));
                    foreach (var variant in hls.Variants.OrderBy(v => v.Height)) {
                        // A variant counts as locked when the server marks it so or sends no URL.
                        var locked = variant.Locked || string.IsNullOrEmpty(variant.Url);
                        options.Add(new QualityOption(variant.Height, $"{variant.Height}p",
                            locked ? null : api.Resolve(variant.Url), locked));
                    }
                }
            }
            // With no playable URL at all, the start fails as offline.
            if (string.IsNullOrEmpty(source)) {
                throw ApiException.Offline;
            }
            var session = play.SessionId;
            ViewCounter? counter = null;
            PlaybackStart start;
            // Only a session with a qualifying time gets a counter. Player progress feeds it, and
            // its outcome is logged. It is stored under the node id, so playing the file again
            // replaces the earlier counter.
            if (session != null && play.QualifyAfter is { } qualifyAfter) {
                Log.Info("share", $"view session {session} needs {qualifyAfter}s");
                counter = new ViewCounter(api, token, session, qualifyAfter);
                counter.PropertyChanged += (_, e) => {
                    if (e.PropertyName == nameof(ViewCounter.Outcome)) {
                        Log.Info("share", $"view outcome {counter.Outcome} after {counter.Watched:0.0}s (session {session})");
                    }
                };
                lock (_counters) {
                    _counters[key] = counter;
                }
                start = new PlaybackStart(source) {
                    OnProgress = counter.Update, Qualities = options, OnLockedQuality = onLocked
                };
            } else {
                start = new PlaybackStart(source) { Qualities = options, OnLockedQuality = onLocked };
            }
            return start;
        }
        // The title is the masked name, and the cover URL is resolved through the API.
        return new MediaItem(node.Id, Format.Masked(node.Name), node.Mime, api.Resolve(node.CoverUrl), create) {
            Subtitles = subtitles
        };
    }

    // Every subtitle file in the folder share, from which a video picks a track to show.
    private List<SubtitleSource> SubtitleSources() {
        if (_listing is not { } listing) {
            return [];
        }
        var api = Api;
        var token = Token;
        // Each track's URL is fetched only when a video asks for it, by a play request for that
        // subtitle file.
        return listing.Items
            .Where(n => !n.IsFolder && SubtitleExtensions.Contains(Format.Extension(n.Name)))
            .Select(n => {
                var file = FileId(n);
                return new SubtitleSource(n.Id, Format.Masked(n.Name), async _ => {
                    var play = await api.PlayAsync(token, file).ConfigureAwait(false);
                    return api.Resolve(play.Url) ?? play.Url;
                });
            })
            .ToList();
    }

    /// <summary>
    /// The file's URL is fetched only when the viewer loads it. A lock or expiry on that request is
    /// also handed to HandleLinkState.
    /// </summary>
    private ViewerItem ViewerItemFor(PublicNode node) {
        var api = Api;
        var token = Token;
        var file = FileId(node);
        return new ViewerItem(node.Id, ShareParts.ViewerName(node.Name), node.Mime, node.Size, async _ => {
            try {
                var original = await api.PlayAsync(token, file).ConfigureAwait(false);
                return api.Resolve(original.Url) ?? original.Url;
            } catch (Exception e) {
                Post(() => HandleLinkState(e));
                throw;
            }
        });
    }

    // MARK: Download

    // A new window for the open file, with the rest of the folder queued behind it.
    private void OpenViewerWindow(PublicNode file) {
        if (_listing == null) {
            return;
        }
        // The queue holds the listing's files that are neither media nor subtitles, in list order.
        var items = (_listing.Root.IsFolder ? _listing.Items : (IReadOnlyList<PublicNode>)[_listing.Root])
            .Where(n => !n.IsFolder && !ShareParts.IsMedia(n) && !SubtitleExtensions.Contains(Format.Extension(n.Name)))
            .Select(ViewerItemFor)
            .ToList();
        // If the file is not among them, for example a media file, the window gets that file
        // alone.
        var selected = items.FirstOrDefault(i => i.Id == file.Id) ?? ViewerItemFor(file);
        if (!items.Contains(selected)) {
            items = [selected];
        }
        try {
            ViewerWindow.Open(selected, items, new ViewerOptions {
                AllowsExport = false, OnDownload = () => Download(file)
            });
        } catch (Exception e) {
            Log.Error("share", "viewer window", e);
            Toasts.Error(e);
        }
    }

    /// <summary>
    /// Videos count as SD-only for any viewer not on Premium. This drives the download label, the
    /// SD hint and the Premium menu entry.
    /// </summary>
    private bool IsSdOnly(PublicNode node) => ShareParts.IsVideo(node) && !ViewerIsPremium;

    /// <summary>
    /// Example: a video for a free viewer reads "Download SD". Any other file reads "Download".
    /// </summary>
    private string DownloadTitle(PublicNode node) => IsSdOnly(node) ? "Download SD" : "Download";

    // A download goes to Downloads in SeldaRia as a transfer, shown in a row under the stage.
    private async void Download(PublicNode node) {
        if (node.IsFolder || _listing is not { } listing) {
            return;
        }
        var api = Api;
        var token = Token;
        var file = FileId(node);
        try {
            var signed = await api.SharedDownloadAsync(token, file);
            if (_closed) {
                return;
            }
            // Any quality other than empty or "original" is a reduced rendition. Example: Trip.mov
            // served at quality q is saved as "Trip (q).mp4" with size 0 and type video/mp4, since
            // the original's size no longer applies.
            var quality = signed.Quality is { Length: > 0 } q && q != "original" ? q : null;
            var name = node.Name;
            long size = node.Size;
            var mime = node.Mime;
            if (quality != null) {
                name = $"{Path.GetFileNameWithoutExtension(node.Name)} ({quality}).mp4";
                size = 0;
                mime = "video/mp4";
                // A video offered below the original means the viewer isn't on Premium.
                _viewerPremium = false;
            } else if (signed.Quality == "original" && ShareParts.IsVideo(node)) {
                _viewerPremium = true;
            }
            // The signed link goes to the first attempt; a retry signs a fresh one rather than reusing a link that
            // may have expired.
            var handedOut = 0;
            var transfer = _app.Transfers.DownloadShared(name, size, mime, token, listing.SharedBy,
                async _ => {
                    // Exchange returns 0 only on the first attempt, so only that attempt uses the
                    // URL already signed, even if attempts run on different threads.
                    if (Interlocked.Exchange(ref handedOut, 1) == 0) {
                        return (api.Resolve(signed.Url) ?? signed.Url, signed.Quality);
                    }
                    var next = await api.SharedDownloadAsync(token, file).ConfigureAwait(false);
                    return (api.Resolve(next.Url) ?? next.Url, next.Quality);
                });
            Track(transfer);
            Toasts.Show(quality == null
                    ? "Downloading to Downloads in SeldaRia"
                    : $"Downloading in {quality} to Downloads in SeldaRia. SeldaRia Premium downloads the original.",
                action: "Show Downloads", onAction: ShareParts.ShowDownloads, timeout: 6);
            RenderDetails();
        } catch (ApiException e) when (e.Code == "download_limit") {
            // A reached limit gets an alert instead of a toast. Without a XamlRoot, the alert is
            // skipped.
            if (await RootAsync() is { } root) {
                await Dialogs.AlertAsync(root, "Download limit reached", LimitMessage);
            }
        } catch (Exception e) {
            if (_closed) {
                return;
            }
            if (!HandleLinkState(e)) {
                Toasts.Error(e);
            }
        }
    }

    private void Track(Transfer transfer) {
        // New rows go on top. Once there are more than three, the oldest are dismissed, which also
        // detaches them from their transfers.
        var row = new DownloadRow(transfer, Dismiss);
        _downloadRows.Insert(0, row);
        _downloads.Children.Insert(0, row);
        while (_downloadRows.Count > 3) {
            Dismiss(_downloadRows[^1]);
        }
    }

    private void Dismiss(DownloadRow row) {
        row.Detach();
        _downloadRows.Remove(row);
        _downloads.Children.Remove(row);
    }

    // MARK: Save to My Drive

    // Signed out, the same window asks you to sign in, and the save runs by itself when the main window signs you in.
    private async void RequestSave(PublicNode node) {
        if (_app.IsSignedIn) {
            await PickAndSaveAsync(node);
            return;
        }
        // The save is parked before the dialog opens. OnAppChanged picks it up when a sign-in
        // lands. Cancel clears it.
        _pendingSave = node;
        if (await RootAsync() is not { } root) {
            return;
        }
        var dialog = Dialogs.Create(root, "Sign in to save",
            $"Saving puts a copy of “{Format.Masked(node.Name)}” in your own SeldaRia drive, so you need to be signed in. Sign in in the main SeldaRia window and the save continues here.",
            "Sign in", "Cancel");
        if (await Dialogs.ShowAsync(dialog) == ContentDialogResult.Primary && !_closed) {
            // Only brings the main window forward. The save itself waits for OnAppChanged.
            ShareParts.ShowInMainWindow(null);
        } else {
            _pendingSave = null;
        }
    }

    private async Task PickAndSaveAsync(PublicNode node) {
        // One save at a time. A second request while one runs, or after closing, does nothing.
        if (_saveBusy || _closed) {
            return;
        }
        if (await RootAsync() is not { } root) {
            return;
        }
        FolderPick? pick;
        try {
            // A picker that fails shows a toast. A cancelled pick returns null and nothing is
            // saved.
            pick = await FolderPickerDialog.PickAsync(root, $"Save “{Format.Masked(node.Name)}” to…", "Save here");
        } catch (Exception e) {
            Toasts.Error(e);
            return;
        }
        if (pick == null || _closed) {
            return;
        }
        SetSaveBusy(true);
        try {
            var result = await Api.SaveAsync(Token, FileId(node), pick.Id);
            // After a save, the drive is flagged as changed and the user is refreshed, without
            // waiting for the refresh.
            _app.NotifyDriveChanged();
            _ = _app.RefreshUserAsync();
            // Example: one file that is not a folder reads "Saved to Docs". A folder with three
            // files reads "Saved 3 files to Docs", as Format.Plural words it.
            var what = result.Files == 1 && !result.Node.IsFolder ? "Saved" : $"Saved {Format.Plural(result.Files, "file")}";
            // A folder saves inside the folder picked, so the toast reveals what the server actually created.
            var reveal = result.Node.IsFolder ? result.Node.Id : pick.Id;
            Toasts.Show($"{what} to {pick.Name}", action: "Show", onAction: () => ShareParts.ShowInMainWindow(new Route.Folder(reveal)), timeout: 8);
        } catch (ApiException e) when (e.Status == 413 || e.Code == "quota_exceeded") {
            Toasts.Show("Not enough storage left to save this. SeldaRia Premium gives you more space.",
                error: true, action: "Premium", onAction: () => _ = ShowPremiumAsync(), timeout: 8);
        } catch (ApiException e) when (e.Code == "download_limit") {
            await Dialogs.AlertAsync(root, "Download limit reached",
                "This link has reached its download limit, so it can't be saved to your drive. You can still view and play it here.");
        } catch (Exception e) {
            if (!_closed && !HandleLinkState(e)) {
                Toasts.Error(e);
            }
        } finally {
            SetSaveBusy(false);
        }
    }

    /// <summary>
    /// Save buttons exist only in the main layout, so they are redrawn only while it shows.
    /// </summary>
    private void SetSaveBusy(bool busy) {
        _saveBusy = busy;
        if (_closed || _listing == null || _locked || _expired || IsBlocked) {
            return;
        }
        RenderSidebar();
        RenderDetails();
    }

    private async Task ShowPremiumAsync() {
        // The root may be null here, and it is passed to the dialog as is. A failure in the dialog
        // is only logged.
        var root = await RootAsync();
        try {
            await PremiumDialog.ShowAsync(root);
        } catch (Exception e) {
            Log.Warn("share", $"premium: {e.Message}");
        }
        // Once the user is refreshed, Premium clears a reported free plan, so the SD labels and
        // hint go away.
        await _app.RefreshUserAsync();
        if (_closed) {
            return;
        }
        if (_app.User?.IsPremium == true) {
            _viewerPremium = null;
        }
        if (_listing != null && !IsBlocked) {
            RenderDetails();
        }
    }

    // MARK: Report and block

    // The link a report carries, with the thing being reported in it.
    private string ReportLink(PublicNode? node) {
        var url = Api.ShareUrl(Token);
        // Example: a child node gives the share URL plus "?item=" and its escaped id. The root, or
        // no node, gives the share URL alone.
        return node != null && node.Id != _listing?.Root.Id
            ? url + "?item=" + Uri.EscapeDataString(node.Id)
            : url;
    }

    private async Task ReportAsync(PublicNode? node) {
        if (await RootAsync() is not { } root) {
            return;
        }
        await ShareReportDialog.ShowAsync(root, ReportLink(node));
    }

    private async Task ConfirmBlockAsync() {
        // Blocking needs the owner key. Without it nothing happens, and MoreMenu offers no block
        // entry.
        if (_listing is not { OwnerKey: { } key } listing) {
            return;
        }
        if (await RootAsync() is not { } root) {
            return;
        }
        var dialog = Dialogs.Create(root, $"Block {listing.SharedBy}?",
            "You won't see anything they share in SeldaRia on this computer. Reports go to our moderators.",
            "Block", "Cancel", "Block and report…", destructive: true);
        var result = await Dialogs.ShowAsync(dialog);
        if (result == ContentDialogResult.None || _closed) {
            return;
        }
        // The link names the selected file, or else the current folder.
        var link = ReportLink(_selected ?? listing.Folder);
        SetBlocked(key, true);
        if (result == ContentDialogResult.Secondary) {
            await ShareReportDialog.ShowAsync(root, link);
        }
    }

    private static void SetBlocked(string ownerKey, bool blocked) {
        BlockedOwners.Set(ownerKey, blocked);
        // Every open shared window checks the same list, so a block or an unblock applies to all of them.
        foreach (var window in OpenWindows.Values.ToList()) {
            if (window._listing?.OwnerKey == ownerKey) {
                if (blocked) {
                    window.StopPlayback();
                }
                window.Render();
            }
        }
    }

    // MARK: Building

    private void Render() {
        if (_closed) {
            return;
        }
        // The title follows the same order as the body: locked, expired, unblocked listing, and
        // the generic title otherwise.
        WindowTitle = _locked ? "Password protected link"
            : _expired ? "Link expired"
            : _listing != null && !IsBlocked ? Format.Masked(_listing.Root.Name)
            : "Shared with you";
        // The gate is dropped once the link is unlocked, so the next lock builds a fresh one.
        if (!_locked) {
            _gate = null;
        }
        // Blocked comes first, and it also stops playback so nothing from the blocked owner keeps
        // playing. Unblocking is offered on the same notice.
        if (_listing != null && IsBlocked) {
            StopPlayback();
            var blockedKey = _listing.OwnerKey;
            Body = Ui.EmptyState("\uF140", "You blocked this person",
                "You won't see files they share. You can unblock them at any time.",
                Ui.GhostButton("Unblock", onClick: (_, _) => SetBlocked(blockedKey, false)));
        } else if (_locked) {
            Body = _gate ??= new SharePasswordGate(UnlockAsync);
        } else if (_expired) {
            Body = Ui.EmptyState("\uE823", "This link has expired",
                "The person who shared it set an end date for this link. Ask them for a new one.");
        } else if (_listing != null) {
            Body = _layout;
            RenderSidebar();
            RenderStage();
            RenderDetails();
        } else if (_failure is { } error) {
            Body = FailureView(error);
        } else {
            Body = Ui.Loading();
        }
    }

    /// <summary>
    /// Checked in order: offline, removed (410), not found (404), then a generic view with the
    /// server's message. Only offline and the generic view offer Try again.
    /// </summary>
    private UIElement FailureView(ApiException e) {
        Button TryAgain() => Ui.GhostButton("Try again", "\uE72C", onClick: (_, _) => Retry());
        if (e.IsOffline) {
            return Ui.EmptyState("\uF384", "You're offline",
                "Can't reach SeldaRia. Check your internet connection and try again.", TryAgain());
        }
        if (e.Code == "removed" || e.Status == 410) {
            // A removed file shows the server's message when there is one, and a fixed sentence
            // otherwise.
            return Ui.EmptyState("\uF140", "This file was removed",
                string.IsNullOrWhiteSpace(e.Message) ? "It was taken down and can't be viewed any more." : e.Message);
        }
        if (e.Code == "not_found" || e.Status == 404) {
            return Ui.EmptyState("\uE71B", "This link doesn't exist or was turned off",
                "The person who shared it may have turned the link off or deleted the file. Ask them for a new link.");
        }
        return Ui.EmptyState("\uE7BA", "Link unavailable", e.Message, TryAgain());
    }

    private void RenderSidebar() {
        if (_listing is not { } listing) {
            return;
        }
        // A link to a single file collapses the column to 0 and hides the sidebar. Only folder
        // shares fill it.
        var folder = listing.Root.IsFolder;
        _layout.ColumnDefinitions[0].Width = new GridLength(folder ? 300 : 0);
        Ui.SetVisible(_sidebar, folder);
        Ui.SetVisible(_folderProgress, _folderLoading);
        if (!folder) {
            return;
        }
        _sidebarHeader.Children.Clear();
        var titles = Ui.VStack(2,
            Ui.Text(Format.Masked(listing.Root.Name), 15, Ui.SemiBold),
            Ui.Caption($"Shared by {listing.SharedBy}"));
        titles.VerticalAlignment = VerticalAlignment.Center;
        _sidebarHeader.Children.Add(Ui.Row([new Microsoft.UI.Xaml.Controls.Image {
            Source = AppIcon.Small, Width = 28, Height = 22, VerticalAlignment = VerticalAlignment.Center
        }], titles, [], 10));
        // Saves the folder currently open. The label says so unless the open folder is the share's
        // root.
        var save = Ui.AccentButton(listing.Folder.Id == listing.Root.Id ? "Save folder to My Drive" : "Save this folder",
            "\uE74E", onClick: (_, _) => RequestSave(listing.Folder));
        save.HorizontalAlignment = HorizontalAlignment.Stretch;
        save.IsEnabled = !_saveBusy;
        _sidebarHeader.Children.Add(save);

        _crumbs.Children.Clear();
        var crumbs = listing.Breadcrumbs;
        Ui.SetVisible(_crumbsRow, crumbs.Count > 1);
        // Breadcrumbs show only below the root: an up button, then each crumb with a chevron
        // between. Every crumb but the last is a link. Example: [Root, A, B] shows up, Root, A as
        // links and B as plain text.
        if (crumbs.Count > 1) {
            _crumbs.Children.Add(Ui.IconButton("\uE72B", "Up a folder (Alt+Left)",
                (_, _) => Back(), 11, Theme.Muted));
            for (var i = 0; i < crumbs.Count; i++) {
                var crumb = crumbs[i];
                if (i > 0) {
                    _crumbs.Children.Add(Ui.Icon("\uE76C", 9, Theme.Muted).With(c => c.VerticalAlignment = VerticalAlignment.Center));
                }
                if (i == crumbs.Count - 1) {
                    _crumbs.Children.Add(Ui.Text(Format.Masked(crumb.Name), 12, Ui.SemiBold)
                        .With(t => t.VerticalAlignment = VerticalAlignment.Center));
                } else {
                    _crumbs.Children.Add(Ui.Link(Format.Masked(crumb.Name),
                            (_, _) => OpenFolder(crumb.Id))
                        .With(l => {
                            l.FontSize = 12;
                            l.VerticalAlignment = VerticalAlignment.Center;
                        }));
                }
            }
        }

        _itemsLabel.Text = $"IN THIS FOLDER · {listing.Items.Count}";
        // The source is set only when a new list object arrives, so redraws do not rebuild every
        // row.
        if (!ReferenceEquals(_list.ItemsSource, listing.Items)) {
            _list.ItemsSource = listing.Items;
        }
        // -1 clears the list's selection while nothing in this folder is picked.
        var index = _selected == null ? -1 : listing.Items.FindIndex(n => n.Id == _selected.Id);
        // The selection is set only when it changes. FindIndex gives -1 for a file that is not in
        // this folder.
        if (_list.SelectedIndex != index) {
            _list.SelectedIndex = index;
        }
        Ui.SetVisible(_sidebarEmpty, listing.Items.Count == 0);
    }

    private void RenderStage() {
        if (_listing is not { } listing) {
            return;
        }
        // With no file on stage, the host becomes transparent and shows the cards, or an
        // empty-folder notice.
        if (StageFile is not { } file) {
            _stageHost.Background = Theme.Transparent;
            _stageHost.BorderThickness = new Thickness(0);
            UIElement content;
            if (listing.Items.Count == 0) {
                content = Ui.EmptyState("\uE838", "This folder is empty");
            } else {
                if (!ReferenceEquals(_cards.ItemsSource, listing.Items)) {
                    _cards.ItemsSource = listing.Items;
                }
                content = _cards;
            }
            // When the same element is already the only child, nothing is rebuilt. This keeps
            // redraws from tearing down a running player or viewer.
            if (_stageHost.Children.Count == 1 && ReferenceEquals(_stageHost.Children[0], content)) {
                return;
            }
            _stageHost.Children.Clear();
            _stageHost.Children.Add(content);
            return;
        }
        _stageHost.Background = Theme.Brush(0x000000);
        _stageHost.BorderThickness = new Thickness(1);
        // The player or viewer shows when it exists for the current stage. Otherwise the poster is
        // built anew.
        var media = _stage switch {
            Stage.Media when _player != null => (UIElement)_player,
            Stage.Viewer when _viewer != null => (UIElement)_viewer,
            _ => (UIElement)Poster(file),
        };
        if (_stageHost.Children.Count == 1 && ReferenceEquals(_stageHost.Children[0], media)) {
            return;
        }
        _stageHost.Children.Clear();
        _stageHost.Children.Add(media);
    }

    // Blurred thumbnail with a play button over it, the way the folder windows' posters look.
    private UIElement Poster(PublicNode file) {
        var grid = new Grid();
        grid.Children.Add(new BlurredCover(file.Category, file.CoverUrl, tint: 0.5));

        var stack = Ui.VStack(14);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        stack.Padding = new Thickness(24);
        // After a failed Play, the poster shows the error and a retry in place of the play button.
        if (_stageError is { } error) {
            stack.Children.Add(Ui.Icon("\uE7BA", 28, Theme.Danger)
                .With(i => i.HorizontalAlignment = HorizontalAlignment.Center));
            stack.Children.Add(Ui.Text(error, 14, Ui.Regular, Theme.Danger, wrap: true)
                .With(t => {
                    t.TextAlignment = TextAlignment.Center;
                    t.MaxWidth = 420;
                }));
            stack.Children.Add(Ui.GhostButton("Try again", "\uE72C", onClick: (_, _) => Play(file))
                .With(b => b.HorizontalAlignment = HorizontalAlignment.Center));
        } else {
            var media = ShareParts.IsMedia(file);
            var label = media ? "Play" : "Preview";
            var button = new Button {
                Width = 84, Height = 84, CornerRadius = new CornerRadius(42),
                Background = Theme.Accent, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Content = Ui.Icon(media ? "\uE768" : "\uE890", 30, Theme.White)
            };
            // These resources override the button's hover and pressed looks.
            button.Resources["ButtonBackgroundPointerOver"] = Theme.Brush(0xFF6A24);
            button.Resources["ButtonBackgroundPressed"] = Theme.Brush(0xE04A00);
            button.Resources["ButtonForegroundPointerOver"] = Theme.White;
            ToolTipService.SetToolTip(button, label);
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => Play(file);
            stack.Children.Add(button);
            stack.Children.Add(Ui.Text(Format.Masked(file.Name), 15, Ui.SemiBold, Theme.White)
                .With(t => {
                    t.HorizontalAlignment = HorizontalAlignment.Center;
                    t.MaxWidth = 480;
                }));
        }
        grid.Children.Add(stack);
        return grid;
    }

    /// <summary>
    /// Rebuilt whole on each call. It describes the stage file, or the open folder when no file is
    /// on stage.
    /// </summary>
    private void RenderDetails() {
        if (_listing is not { } listing) {
            return;
        }
        var folder = listing.Root.IsFolder;
        var file = StageFile;
        var node = file ?? listing.Folder;
        var leading = new List<UIElement>();
        // A back button appears only while a file from a folder share is open.
        if (folder && _selected != null) {
            leading.Add(Ui.IconButton("\uE72B", "Back to the folder (Alt+Left)",
                (_, _) => Deselect()).With(b => b.VerticalAlignment = VerticalAlignment.Center));
        }
        leading.Add(new CoverImage(node.Category, node.CoverUrl, cornerRadius: 8, stretch: Stretch.UniformToFill,
                iconSize: 18)
            { Width = 56, Height = 40, VerticalAlignment = VerticalAlignment.Center });

        var titles = Ui.VStack(3,
            Ui.Text(Format.Masked(node.Name), 15, Ui.SemiBold));
        titles.VerticalAlignment = VerticalAlignment.Center;
        var parts = new List<string>();
        // Example: a folder reads "3 items · Shared by X". A file inside a folder share gives its
        // type and subtitle with no sharer, since the sidebar already names them. A link to a
        // single file adds the sharer.
        if (node.IsFolder) {
            parts.Add(Format.Plural(listing.Items.Count, "item"));
        } else {
            parts.Add(ShareParts.TypeLabel(node));
            parts.Add(ShareParts.Subtitle(node));
        }
        if (!folder || node.IsFolder) {
            parts.Add($"Shared by {listing.SharedBy}");
        }
        titles.Children.Add(Ui.Caption(string.Join(" · ", parts)));
        if (file != null && IsSdOnly(file)) {
            var hint = Ui.Link(SdHint, (_, _) => _ = ShowPremiumAsync());
            hint.FontSize = 12;
            ToolTipService.SetToolTip(hint,
                "Shared videos play in SD (below 720p) for free. 720p, 1080p and the original need SeldaRia Premium.");
            titles.Children.Add(hint);
        }

        var trailing = new List<UIElement>();
        // Download applies only to a file. Save covers the file, or the open folder.
        if (file != null) {
            var download = Ui.GhostButton(DownloadTitle(file), "\uE896", onClick: (_, _) => Download(file));
            ToolTipService.SetToolTip(download, "Downloads stay in SeldaRia (Downloads in the sidebar)");
            trailing.Add(download);
        }
        var save = Ui.AccentButton("Save to My Drive", "\uE74E", onClick: (_, _) => RequestSave(node));
        save.IsEnabled = !_saveBusy;
        trailing.Add(save);
        var more = Ui.IconButton("\uE712", "More");
        more.Flyout = MoreMenu(listing, file, node);
        trailing.Add(more);
        // Every trailing entry is a button, so the cast holds.
        foreach (var button in trailing) {
            ((Button)button).VerticalAlignment = VerticalAlignment.Center;
        }
        _details.Child = Ui.Row(leading.ToArray(), titles, [.. trailing], 12);
    }

    /// <summary>
    /// Copy link, browser and downloads are always listed. Open in a new window needs a file that
    /// is not media, the Premium entry needs an SD-only file, and Block needs an owner key.
    /// </summary>
    private MenuFlyout MoreMenu(SharedView listing, PublicNode? file, PublicNode node) {
        var menu = new MenuFlyout();
        menu.Items.Add(Item("Copy link", "\uE8C8", () => {
            Shell.CopyText(Api.ShareUrl(Token));
            Toasts.Show("Link copied", timeout: 4);
        }));
        menu.Items.Add(Item("Open in browser", "\uE774", () => Shell.OpenUrl(Api.ShareUrl(Token))));
        if (file != null && !ShareParts.IsMedia(file)) {
            menu.Items.Add(Item("Open in a new window", "\uE8A7", () => OpenViewerWindow(file)));
        }
        menu.Items.Add(Item("Downloads in SeldaRia", "\uE896", ShareParts.ShowDownloads));
        menu.Items.Add(new MenuFlyoutSeparator());
        if (file != null && IsSdOnly(file)) {
            menu.Items.Add(Item("Get Premium for HD and the original…", "\uECA5", () => _ = ShowPremiumAsync()));
        }
        menu.Items.Add(Item("Report…", "\uE7C1", () => _ = ReportAsync(node)));
        if (listing.OwnerKey != null) {
            menu.Items.Add(Item("Block this person…", "\uF140", () => _ = ConfirmBlockAsync()));
        }
        return menu;
    }

    private MenuFlyout ItemMenu(PublicNode node) {
        var menu = new MenuFlyout();
        // Folders get Open. Files get Play or Preview, which selects and starts them, plus
        // Download. Every item can be saved or reported.
        if (node.IsFolder) {
            menu.Items.Add(Item("Open", "\uE838", () => OpenFolder(node.Id)));
        } else {
            var media = ShareParts.IsMedia(node);
            menu.Items.Add(Item(media ? "Play" : "Preview", media ? "\uE768" : "\uE890", () => Select(node, autoplay: true)));
            menu.Items.Add(Item(DownloadTitle(node), "\uE896", () => Download(node)));
        }
        menu.Items.Add(Item("Save to My Drive…", "\uE74E", () => RequestSave(node)));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item("Report…", "\uE7C1", () => _ = ReportAsync(node)));
        return menu;
    }

    private static MenuFlyoutItem Item(string text, string glyph, Action action) {
        var item = new MenuFlyoutItem {
            Text = text,
            Icon = new FontIcon { Glyph = glyph, FontFamily = Theme.IconFont }
        };
        item.Click += (_, _) => action();
        return item;
    }

    // MARK: Download row

    // A download under the stage: its progress while it runs, and what can be done with it once it ends.
    private sealed class DownloadRow : UserControl {
        private readonly Transfer _transfer;
        private readonly Action<DownloadRow> _dismiss;
        private readonly ProgressBar _bar;
        private readonly TextBlock _status;
        private readonly StackPanel _actions;
        /// <summary>
        /// The last state drawn into the action buttons. Progress text updates on every change, but
        /// the buttons are rebuilt only when the state changes.
        /// </summary>
        private TransferState? _shownState;

        public DownloadRow(Transfer transfer, Action<DownloadRow> dismiss) {
            _transfer = transfer;
            _dismiss = dismiss;
            _bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4 };
            _status = Ui.Caption("");
            _actions = Ui.HStack(6);
            _actions.VerticalAlignment = VerticalAlignment.Center;
            var text = Ui.VStack(4, Ui.Text(Format.Masked(transfer.Name), 13, Ui.Medium), _bar, _status);
            text.VerticalAlignment = VerticalAlignment.Center;
            var panel = new Border {
                Background = Theme.Surface,
                BorderBrush = Theme.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 8, 8),
                Child = Ui.Row(
                    [Ui.Icon("\uE896", 16, Theme.Accent).With(i => i.VerticalAlignment = VerticalAlignment.Center)],
                    text, [_actions], 12)
            };
            Content = panel;
            // The row stays subscribed until Detach, which Dismiss and the window's close both
            // call.
            transfer.PropertyChanged += OnChanged;
            Update();
        }

        public void Detach() => _transfer.PropertyChanged -= OnChanged;

        private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // Every transfer change goes through UiThread.Run before the row redraws.
            UiThread.Run(Update);
        }

        private void Update() {
            var t = _transfer;
            var active = t.State == TransferState.Running;
            // The bar is indeterminate while waiting, or while running with an unknown total.
            // Otherwise it shows the fraction as a percentage, so 0.25 fills a quarter. It shows
            // only while the transfer is active.
            _bar.IsIndeterminate = t.State == TransferState.Waiting || (active && t.TotalBytes <= 0);
            _bar.Value = t.Fraction * 100;
            Ui.SetVisible(_bar, t.IsActive);
            // A running transfer shows bytes done, of the total when known, plus speed when above
            // 0, as Format.Size prints them.
            _status.Text = t.State switch {
                TransferState.Waiting => "Starting…",
                TransferState.Running => (t.TotalBytes > 0
                    ? $"{Format.Size(t.DoneBytes)} of {Format.Size(t.TotalBytes)}"
                    : Format.Size(t.DoneBytes))
                    + (t.Speed > 0 ? $" · {Format.Size((long)t.Speed)}/s" : ""),
                TransferState.Done => "In Downloads in SeldaRia",
                TransferState.Failed => t.Error ?? "Download failed",
                _ => "Cancelled"
            };
            _status.Foreground = t.State == TransferState.Failed ? Theme.Danger : Theme.Muted;
            if (_shownState == t.State) {
                return;
            }
            _shownState = t.State;
            _actions.Children.Clear();
            var dismiss = Ui.IconButton("\uE711", "Dismiss", (_, _) => _dismiss(this), 11, Theme.Muted);
            // Waiting or running offers Cancel. Done offers Open, which needs an offline entry, a
            // Downloads link and Dismiss. Failed and cancelled transfers offer a retry when the
            // transfer allows one, plus Dismiss.
            switch (t.State) {
                case TransferState.Waiting or TransferState.Running:
                    _actions.Children.Add(Ui.IconButton("\uE711", "Cancel download", (_, _) => t.Cancel(), 11, Theme.Muted));
                    break;
                case TransferState.Done:
                    _actions.Children.Add(Ui.GhostButton("Open", "\uE768", true, (_, _) => {
                        if (t.OfflineEntry is { } entry) {
                            OfflineOpener.Open(entry, AppModel.Shared.Offline.Entries.ToList());
                        }
                    }));
                    _actions.Children.Add(Ui.Link("Downloads", (_, _) => ShareParts.ShowDownloads())
                        .With(l => {
                            l.FontSize = 12;
                            l.VerticalAlignment = VerticalAlignment.Center;
                            l.Margin = new Thickness(4, 0, 4, 0);
                        }));
                    _actions.Children.Add(dismiss);
                    break;
                default:
                    if (t.CanRetry) {
                        _actions.Children.Add(Ui.GhostButton("Try again", "\uE72C", true, (_, _) => t.Retry()));
                    }
                    _actions.Children.Add(dismiss);
                    break;
            }
        }
    }

    /// <summary>
    /// Idle means the stage shows the poster, or the cards when no file is on stage.
    /// </summary>
    private enum Stage { Idle, Media, Viewer }
}
