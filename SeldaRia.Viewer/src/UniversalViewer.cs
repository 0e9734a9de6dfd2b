/*
 * Hosts a single viewer made of a header bar, a body whose pane is chosen by document kind and
 * mode, an optional info dock, a layer for a nested viewer, and toast messages. Opening an item
 * cancels the previous document's token, builds a ViewerDocument, shows a progress panel while it
 * probes asynchronously, and then picks a mode and asks ViewerFactory for a pane. Probe results
 * that arrive after another item was opened are dropped by comparing against the current document.
 * The header buttons, the More menu, the accelerators and the key handler all route into the same
 * Open, OpenAs, SetMode, Navigate and Send methods. A session passed in is shared with the parent;
 * a session created here is disposed in Close.
 */
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Mods = Windows.System.VirtualKeyModifiers;

namespace SeldaRia.Viewer;

/// <summary>The SeldaRia viewer: one dialog that opens anything, with the app's own chrome. Close with <see cref="Close"/>.</summary>
public sealed class UniversalViewer : UserControl
{
    private readonly ViewerOptions _options;
    private readonly ViewerSession _session;
    /// <summary>
    /// True only when the constructor created the session itself. Close disposes the session only
    /// in that case, so a nested viewer never disposes its parent's session.
    /// </summary>
    private readonly bool _ownsSession;
    /// <summary>
    /// Id of the item the viewer was opened with. The host's OnDownload callback applies only while
    /// this item is shown, not after moving to a sibling.
    /// </summary>
    private readonly string _initialId;
    /// <summary>
    /// When set, a Back button is added to the header and Escape invokes this action. Nested
    /// viewers receive an action that closes them.
    /// </summary>
    private readonly Action? _onBack;

    private readonly Grid _root, _body;
    private readonly ContentControl _content, _infoHost;
    private readonly Grid _nestedHost;
    private readonly SeldaRia.UI.ToastHost _toasts;
    private readonly Button _prev, _next;
    private readonly StackPanel _navGroup;
    private readonly Border _iconTile;
    private readonly FontIcon _icon;
    private readonly TextBlock _name, _subtitle;
    private readonly Button _resetKind;
    private readonly ContentControl _modeHost;
    private readonly Button _info, _download, _more;

    /// <summary>
    /// Cancelled and replaced on every Open and in Close, so probes, panes and local-file fetches
    /// for an earlier document stop once another one is shown.
    /// </summary>
    private CancellationTokenSource _docCts = new();
    private ViewerDocument? _doc;
    private ViewerMode _mode;
    /// <summary>
    /// Set only when the factory's pane implements IViewerPane. Any other pane is displayed but
    /// receives no commands and no Release call.
    /// </summary>
    private IViewerPane? _pane;
    /// <summary>
    /// Ids of items the user chose to open past the size limit. The set lives as long as the
    /// viewer, so going back to a sibling does not ask again.
    /// </summary>
    private readonly HashSet<string> _openAnyway = new();
    /// <summary>
    /// While set, commands are forwarded to this inner viewer and this viewer's own key handling is
    /// skipped.
    /// </summary>
    private UniversalViewer? _nested;
    private DispatcherTimer? _slideshowTimer;
    private bool _closed, _showInfo;

    public ViewerNavigator Navigator { get; }

    /// <summary>Raised when the shown item changes, so the host can keep its tab title and recents current.</summary>
    public event Action<ViewerItem>? CurrentChanged;

    /// <summary>
    /// Public entry point: the viewer creates and owns its own session, has no Back action, and
    /// lets the probe pick the kind and mode.
    /// </summary>
    public UniversalViewer(ViewerItem item, IReadOnlyList<ViewerItem>? siblings = null, ViewerOptions? options = null)
        : this(item, siblings, options, null, null, null, null) { }

    internal UniversalViewer(ViewerItem item, IReadOnlyList<ViewerItem>? siblings, ViewerOptions? options,
        ViewerSession? session, Action? onBack, ViewerKind? kind, ViewerMode? mode)
    {
        _options = options ?? new ViewerOptions();
        _ownsSession = session is null;
        _session = session ?? new ViewerSession();
        _onBack = onBack;
        _initialId = item.Id;

        // Media siblings are dropped, but the opened item is always kept even if it is media. For
        // example, if IsMedia is true for x and y but false for z, opening x from [x, y, z] leaves
        // [x, z].
        var ours = (siblings ?? new[] { item })
            .Where(s => s.Id == item.Id || !ViewerSupport.IsMedia(s.Name, s.Mime)).ToList();
        var at = ours.FindIndex(s => s.Id == item.Id);
        // Reached only when siblings were given without the opened item; it is then put first and
        // becomes the current index.
        if (at < 0) { ours.Insert(0, item); at = 0; }
        ours[at] = item;                       // carry the provider/session from this view
        Navigator = new ViewerNavigator(ours, at);

        TextEncodingDetector.Register();

        // Forces the dark theme whatever the app's setting is.
        RequestedTheme = ElementTheme.Dark;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;

        // Header, matching the app's own dialogs
        _prev = VUi.Tool("\uE76B", "Previous file (Alt+Left)", () => Navigate(-1));
        _next = VUi.Tool("\uE76C", "Next file (Alt+Right)", () => Navigate(1));
        _navGroup = SeldaRia.UI.Ui.HStack(2, _prev, _next);

        _icon = SeldaRia.UI.Ui.Icon("\uE7C3", 14, SeldaRia.UI.Theme.White).With(i =>
        {
            i.HorizontalAlignment = HorizontalAlignment.Center;
            i.VerticalAlignment = VerticalAlignment.Center;
        });
        _iconTile = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(8),
            Child = _icon, VerticalAlignment = VerticalAlignment.Center,
        };
        _name = SeldaRia.UI.Ui.Text(item.Name, 13, SeldaRia.UI.Ui.SemiBold).With(t => t.TextTrimming = TextTrimming.CharacterEllipsis);
        _subtitle = SeldaRia.UI.Ui.Text("", 11, SeldaRia.UI.Ui.Regular, SeldaRia.UI.Theme.Muted);
        _resetKind = new Button
        {
            Background = SeldaRia.UI.Theme.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Visibility = Visibility.Collapsed,
        };
        // The Reset chip goes back to the kind detected from content. OpenAs also resets the mode
        // to that kind's first mode.
        _resetKind.Click += (_, _) => { if (_doc is not null) OpenAs(_doc.DetectedKind); };

        var titles = SeldaRia.UI.Ui.HStack(6, _subtitle, _resetKind);
        var titleStack = SeldaRia.UI.Ui.VStack(1, _name, titles);
        titleStack.VerticalAlignment = VerticalAlignment.Center;

        _modeHost = new ContentControl();
        var find = VUi.Tool("\uE721", "Find (Ctrl+F)", () => Send(ViewerCommand.Find));
        _info = VUi.Tool("\uE946", "File info (Ctrl+I)", ToggleInfo);
        var fullscreen = VUi.Tool("\uE740", "Full screen (F11)", ToggleFullScreen);
        // The action is empty because the button only opens its flyout. The flyout is built here
        // and rebuilt on every UpdateHeader, so its check marks and labels follow the current
        // document.
        _more = VUi.Tool("\uE712", "More", () => { });
        _more.Flyout = BuildMoreMenu();
        _download = SeldaRia.UI.Ui.AccentButton("Download", "\uE896", true, (_, _) => Download());
        ToolTipService.SetToolTip(_download, "Download (Ctrl+Shift+D)");

        var tools = new List<UIElement>();
        // The Back button is added only for viewers that have a back action, such as nested ones.
        if (_onBack is not null)
        {
            var back = SeldaRia.UI.Ui.GhostButton("Back", "\uE72B", true, (_, _) => _onBack());
            ToolTipService.SetToolTip(back, "Back (Esc)");
            tools.Add(back);
        }
        tools.Add(_navGroup);
        tools.Add(_iconTile);
        var bar = SeldaRia.UI.Ui.Row(tools.ToArray(), titleStack,
            new UIElement[] { _modeHost, find, _info, fullscreen, _more, _download }, 8);
        // Every direct child of the bar is centred vertically, including the groups passed in
        // above.
        foreach (UIElement c in bar.Children)
            if (c is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;

        var header = new Border
        {
            Height = 52, Background = SeldaRia.UI.Theme.Surface,
            BorderBrush = SeldaRia.UI.Theme.Border, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 0, 12, 0),
            Child = bar,
        };

        _root = new Grid { Background = SeldaRia.UI.Theme.Bg };
        // Row 0 sizes to the header and row 1 takes the remaining height for the body.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(header);

        // Body: the viewer, with the info dock slotting in on the right.
        _content = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        _infoHost = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        _body = new Grid();
        // Column 0 takes the remaining width. Column 1 sizes to the info panel, so it takes no
        // space while the info host is empty.
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _body.Children.Add(_content);
        Grid.SetColumn(_infoHost, 1);
        _body.Children.Add(_infoHost);
        Grid.SetRow(_body, 1);
        _root.Children.Add(_body);

        // A linked item opens a nested viewer on top instead of swapping out the back-stack view.
        _nestedHost = new Grid { Visibility = Visibility.Collapsed };
        // Spanning both rows lets the nested viewer cover this viewer's header as well as its
        // body.
        Grid.SetRowSpan(_nestedHost, 2);
        _root.Children.Add(_nestedHost);

        _toasts = new SeldaRia.UI.ToastHost();
        // Added after the nested host so toasts are drawn above a nested viewer.
        Grid.SetRowSpan(_toasts, 2);
        _root.Children.Add(_toasts);

        Content = _root;
        AddAccelerators();
        _root.KeyDown += OnKeyDown;

        // Runs last because Open and UpdateHeader write into the header controls built above.
        Open(item, kind, mode);
    }

    // ---------- open a document ----------

    private void Open(ViewerItem item, ViewerKind? forcedKind = null, ViewerMode? forcedMode = null)
    {
        // The old pane is released first. The old token is cancelled and a new one created before
        // the document is built, so the probe and the pane context later built in ShowPane share
        // the new token.
        ReleasePane();
        _docCts.Cancel();
        _docCts = new CancellationTokenSource();
        var doc = new ViewerDocument(item, _session, forcedKind);
        // _doc is replaced before the probe starts; this is what lets ProbeAndShowAsync tell that
        // a result belongs to an older document.
        _doc = doc;
        // The mode resets to Normal unless a mode is forced. ProbeAndShowAsync corrects it if the
        // probed kind lacks that mode.
        _mode = forcedMode ?? ViewerMode.Normal;
        UpdateHeader();
        CurrentChanged?.Invoke(item);
        // Fire-and-forget: every failure is handled inside ProbeAndShowAsync. A forced kind tells
        // the probe to keep that kind.
        _ = ProbeAndShowAsync(doc, forcedKind is not null, _docCts.Token);
    }

    private async Task ProbeAndShowAsync(ViewerDocument doc, bool keepKind, CancellationToken ct)
    {
        _content.Content = new ProgressPanel("Opening");
        try
        {
            await doc.ProbeAsync(keepKind, ct);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // A failure that arrives after the user moved to another item, or after Close, is
            // dropped without a message.
            if (ct.IsCancellationRequested || !ReferenceEquals(_doc, doc)) return;
            Log.Warn("viewer", "probe " + doc.Item.Name + ": " + ex.Message);
            // ViewerException and ApiException messages are shown as they are; any other exception
            // gets a generic lead-in before its message.
            _content.Content = VUi.Message("\uE7BA", "Couldn't open this file",
                ex is ViewerException or SeldaRia.Core.Api.ApiException ? ex.Message : "Something went wrong reading it. " + ex.Message,
                ("Try Again", () => Open(doc.Item, keepKind ? doc.Kind : null, _mode)));
            return;
        }
        if (ct.IsCancellationRequested || !ReferenceEquals(_doc, doc)) return;
        Log.Info("viewer", $"open {doc.Item.Name} as {doc.Kind} (name {doc.NameKind}, signature {doc.Signature?.Name ?? "none"})");
        // If the probed kind does not list the current mode, the viewer falls back to the kind's
        // first mode. For example, a forced mode that the detected kind lacks is replaced here.
        if (!ViewerKinds.Modes(doc.Kind).Contains(_mode)) _mode = ViewerKinds.Modes(doc.Kind)[0];
        UpdateHeader();
        ShowPane();
    }

    private void ShowPane()
    {
        // Clears any progress or message content before a new view is built.
        ReleasePane();
        var doc = _doc;
        // Before the probe finishes there is nothing to show. This happens, for example, when the
        // info toggle triggers a rebuild early.
        if (doc is null || !doc.Probed) return;
        var kind = doc.Kind;

        // Video and audio in Normal mode never get a pane. A message is shown instead, offering
        // Play only when a PlayMedia hook is registered, plus a Hex view.
        if (ViewerKinds.IsMedia(kind) && _mode == ViewerMode.Normal)
        {
            var items = new List<(string, Action)>();
            var play = ViewerHooks.PlayMedia;
            if (play is not null) items.Add(("Play", () => play(doc.Item, _options)));
            items.Add(("View as Hex", () => SetMode(ViewerMode.Hex)));
            _content.Content = VUi.Message(kind == ViewerKind.Video ? "\uE714" : "\uE8D6",
                "Opens in the player", "Video and audio play in the SeldaRia player.", items.ToArray());
            if (_showInfo) _infoHost.Content = BuildInfo();
            return;
        }

        // Only a positive limit gates the file; zero or less means no limit. For example, with a
        // 50 MB limit a 120 MB file shows this warning unless its id is in _openAnyway.
        var limit = ViewerFactory.SizeLimit(kind, _mode);
        if (limit > 0 && doc.Size > limit && !_openAnyway.Contains(doc.Item.Id))
        {
            _content.Content = VUi.Message("\uE7BA", $"This file is big ({Format.Size(doc.Size)})",
                $"Showing it as {ViewerKinds.Title(kind)} reads the whole file first, which can take a while and use a lot of memory.",
                ("Open Anyway", () => { _openAnyway.Add(doc.Item.Id); ShowPane(); }),
                ("Show as Hex", () => SetMode(ViewerMode.Hex)));
            if (_showInfo) _infoHost.Content = BuildInfo();
            return;
        }

        // The context carries the current document token, so pane work stops when the next
        // document opens or the viewer closes.
        var ctx = new ViewerContext(this, doc, _options, _session, _docCts.Token);
        try
        {
            var pane = ViewerFactory.Create(ctx, kind, _mode);
            _pane = pane as IViewerPane;
            _content.Content = pane;
        }
        catch (Exception ex)
        {
            // If pane creation fails, a Hex view is offered instead.
            Log.Error("viewer", $"pane for {kind}", ex);
            _content.Content = VUi.Message("\uE7BA", "Couldn't show this file", ex.Message,
                ("View as Hex", () => SetMode(ViewerMode.Hex)));
        }

        // The info panel is rebuilt after each view change, because the kind, mode and probe
        // results it shows may have changed.
        if (_showInfo) _infoHost.Content = BuildInfo();
    }

    private void ReleasePane()
    {
        if (_pane is not null)
        {
            // Release errors are logged and swallowed so that switching documents always
            // continues. The content is cleared even when no IViewerPane was held.
            try { _pane.Release(); } catch (Exception ex) { Log.Warn("viewer", "release: " + ex.Message); }
            _pane = null;
        }
        _content.Content = null;
    }

    /// <summary>
    /// Overrides the current document's kind without probing again. The header then shows the Reset
    /// chip because the kind differs from the detected one.
    /// </summary>
    public void OpenAs(ViewerKind kind)
    {
        if (_doc is null) return;
        _doc.Kind = kind;
        _mode = ViewerKinds.Modes(kind)[0];
        Log.Info("viewer", $"open as {kind}");
        UpdateHeader();
        ShowPane();
    }

    public void SetMode(ViewerMode mode)
    {
        if (_doc is null) return;
        // Modes the kind does not list are ignored, except Hex, which every kind accepts.
        if (!ViewerKinds.Modes(_doc.Kind).Contains(mode) && mode != ViewerMode.Hex) return;
        // Choosing the same mode is ignored only while a pane exists. Choosing it again from a
        // big-file, media or failure message therefore rebuilds the view.
        if (mode == _mode && _pane is not null) return;
        _mode = mode;
        UpdateHeader();
        ShowPane();
    }

    private void CycleMode()
    {
        if (_doc is null) return;
        var modes = ViewerKinds.Modes(_doc.Kind);
        // A mode the kind does not list, such as Hex reached through SetMode, gives -1, so the
        // cycle restarts at the first mode. With three modes at index 2, (2 + 1) % 3 = 0 wraps to
        // the first mode.
        var i = Array.IndexOf(modes, _mode);
        SetMode(modes[(i + 1) % modes.Length]);
    }

    internal void Navigate(int delta)
    {
        var next = Navigator.Index + delta;
        // Moves past either end are ignored with no wrap-around. Open receives no forced kind, so
        // the next item is detected again and starts in Normal mode.
        if (next < 0 || next >= Navigator.Items.Count) return;
        Navigator.Index = next;
        Open(Navigator.Current);
    }

    // ---------- slideshow ----------

    internal bool Slideshow
    {
        // On only while the timer exists and is running.
        get => _slideshowTimer?.IsEnabled == true;
        set
        {
            if (value == Slideshow) return;
            // Stopping keeps the timer so a later start can reuse it.
            if (!value) { _slideshowTimer?.Stop(); return; }
            _slideshowTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // Removing the handler before adding it keeps it attached exactly once across
            // restarts.
            _slideshowTimer.Tick -= SlideshowTick;
            _slideshowTimer.Tick += SlideshowTick;
            _slideshowTimer.Start();
            Toast("Slideshow started");
        }
    }

    private void SlideshowTick(object? sender, object e)
    {
        int next = Navigator.NextImageIndex();
        // The slideshow turns itself off when NextImageIndex returns a negative index or the
        // current index, because there is nothing further to advance to.
        if (next < 0 || next == Navigator.Index) { Slideshow = false; return; }
        Navigator.Index = next;
        Open(Navigator.Current);
    }

    // ---------- linked items ----------

    internal void OpenNested(ViewerItem item, IReadOnlyList<ViewerItem>? siblings = null)
    {
        // Only one nested viewer exists at a time. The inner one shares this session, so it does
        // not own or dispose it, and its Back action closes it.
        CloseNested();
        // No download/share handlers: each saves itself and follows its own navigation.
        var inner = new UniversalViewer(item, siblings, _options with { OnDownload = null, OnDownloadItem = null },
            _session, () => CloseNested(), null, null);
        _nested = inner;
        _nestedHost.Children.Add(inner);
        _nestedHost.Visibility = Visibility.Visible;
    }

    private void CloseNested()
    {
        if (_nested is null) return;
        // The inner viewer is closed first so its timer, token and pane stop before it leaves the
        // visual tree.
        _nested.Close();
        _nestedHost.Children.Clear();
        _nestedHost.Visibility = Visibility.Collapsed;
        _nested = null;
    }

    // ---------- header ----------

    private void UpdateHeader()
    {
        // Rebuilds the whole header from _doc. It runs after every open, probe, kind change or
        // mode change.
        if (_doc is not { } doc) return;
        _name.Text = doc.Item.Name;
        ToolTipService.SetToolTip(_name, doc.Item.Name);
        var kind = doc.Kind;
        var (a, b) = ViewerKinds.Tint(kind);
        _iconTile.Background = SeldaRia.UI.Theme.Gradient(SeldaRia.UI.Theme.Hex(a, 0.8), SeldaRia.UI.Theme.Hex(b, 0.8), false, true);
        _icon.Glyph = ViewerKinds.Glyph(kind);

        var sub = new List<string> { ViewerKinds.Title(kind) };
        // The probed size is preferred over the item's listed size; the subtitle omits the size
        // when neither is positive. With index 2 of 12 items, the subtitle ends in "3 of 12".
        var size = doc.Size > 0 ? doc.Size : doc.Item.Size;
        if (size > 0) sub.Add(Format.Size(size));
        if (Navigator.Items.Count > 1) sub.Add($"{Navigator.Index + 1} of {Navigator.Items.Count}");
        _subtitle.Text = string.Join(" · ", sub);

        // The Reset chip appears only after probing and only when the shown kind differs from the
        // one detected from content.
        _resetKind.Visibility = doc.Probed && kind != doc.DetectedKind ? Visibility.Visible : Visibility.Collapsed;
        _resetKind.Content = VUi.Chip("Opened as " + ViewerKinds.Title(kind) + " · Reset", SeldaRia.UI.Theme.Accent);
        _navGroup.Visibility = Navigator.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _prev.IsEnabled = Navigator.HasPrevious; _next.IsEnabled = Navigator.HasNext;

        var modes = ViewerKinds.Modes(kind);
        if (modes.Length > 1)
        {
            var seg = new SeldaRia.UI.Segmented(modes.Select(m => ViewerKinds.Label(kind, m)).ToArray())
            {
                // A mode the kind does not list, such as Hex, gives -1, so the first segment is
                // shown as selected.
                Selected = Math.Max(0, Array.IndexOf(modes, _mode)),
            };
            // A new control is built on each update; picking a segment calls SetMode with the
            // matching mode.
            seg.SelectionChanged += i => SetMode(modes[i]);
            _modeHost.Content = seg;
        }
        else _modeHost.Content = null;

        // Shown when there is a per-item callback, when the host callback applies because the
        // initial item is still shown, or when export is allowed and the source is not local.
        _download.Visibility = _options.OnDownloadItem is not null
            || (_options.OnDownload is not null && doc.Item.Id == _initialId)
            || (_options.AllowsExport && !doc.Source.IsLocal)
            ? Visibility.Visible : Visibility.Collapsed;
        _more.Flyout = BuildMoreMenu();
    }

    /// <summary>
    /// Labels and check marks are read once when the menu is built, so the menu reflects the state
    /// of its last rebuild.
    /// </summary>
    private MenuFlyout BuildMoreMenu()
    {
        var menu = new MenuFlyout();

        var openAs = new MenuFlyoutSubItem { Text = "Open as", Icon = new FontIcon { Glyph = "\uE7AC", FontFamily = SeldaRia.UI.Theme.IconFont } };
        foreach (var kind in ViewerKinds.OpenAsChoices)
        {
            var item = new ToggleMenuFlyoutItem { Text = ViewerKinds.Title(kind), IsChecked = _doc?.Kind == kind };
            item.Click += (_, _) => OpenAs(kind);
            openAs.Items.Add(item);
        }
        menu.Items.Add(openAs);

        // The slideshow entry appears only for images and PDFs when there is more than one item to
        // step through.
        if (_doc?.Kind is ViewerKind.Image or ViewerKind.Pdf && Navigator.Items.Count > 1)
            menu.Items.Add(VUi.MenuItem(Slideshow ? "Stop slideshow" : "Slideshow",
                () => Slideshow = !Slideshow, "\uE768"));

        if (_options.AllowsExport)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(VUi.MenuItem("Save a copy…", () => SaveCopyAsync(), "\uE74E"));
            menu.Items.Add(VUi.MenuItem("Copy file", () => CopyFileAsync(), "\uE8C8"));
            menu.Items.Add(VUi.MenuItem("Open with default app", () => OpenExternallyAsync(), "\uE8A7"));
            // Show in Explorer is offered only for local sources. The path is read again at click
            // time.
            if (_doc?.Source.IsLocal == true)
                menu.Items.Add(VUi.MenuItem("Show in Explorer", () =>
                { if (_doc?.Source.LocalPath is { } p) SeldaRia.UI.Shell.ShowInExplorer(p); }, "\uE838"));
            menu.Items.Add(VUi.MenuItem("Print…", () => Send(ViewerCommand.Print), "\uE749"));
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(VUi.MenuItem("View as Hex", () => SetMode(ViewerMode.Hex), "\uE943"));
        menu.Items.Add(VUi.MenuItem("File info", ToggleInfo, "\uE946"));
        menu.Items.Add(VUi.MenuItem((FindWindow() as SeldaRia.UI.AppWindowBase)?.IsFullScreen == true ? "Exit full screen" : "Full screen",
            ToggleFullScreen, "\uE740"));
        return menu;
    }

    // ---------- commands & save ----------

    private void Send(ViewerCommand command)
    {
        // Print is dropped when export is not allowed, even if the pane could handle it.
        if (command == ViewerCommand.Print && !_options.AllowsExport) return;
        // With a nested viewer open, commands go to it, and through it to the innermost viewer.
        if (_nested is not null) { _nested.Send(command); return; }
        bool handled = false;
        try { handled = _pane?.Handle(command) == true; }
        catch (Exception ex) { Log.Warn("viewer", $"command {command}: {ex.Message}"); }
        // Only Print reports that it was not handled. Any other command the pane ignores, or that
        // throws, produces no message.
        if (!handled && command == ViewerCommand.Print) Toast("Printing isn't available for this view.");
    }

    /// <summary>
    /// Callbacks are tried in a fixed order: the per-item callback, then the host callback while
    /// the initial item is shown, then a save to Downloads if export is allowed. Ctrl+Shift+D
    /// reaches this method whether or not the button is visible.
    /// </summary>
    private void Download()
    {
        if (_doc is not { } doc) return;
        if (_options.OnDownloadItem is not null) { _options.OnDownloadItem(doc.Item); return; }
        if (_options.OnDownload is not null && doc.Item.Id == _initialId) { _options.OnDownload(); return; }
        if (!_options.AllowsExport) return;
        _ = SaveToDownloadsAsync(doc);
    }

    private async Task SaveToDownloadsAsync(ViewerDocument doc)
    {
        try
        {
            // The button is disabled for the duration of the save and re-enabled in finally, even
            // after cancellation or failure.
            _download.IsEnabled = false;
            // Uses the current document token, so opening another item or closing the viewer
            // cancels the fetch silently.
            var local = await doc.LocalFileAsync(_docCts.Token);
            var dest = SeldaRia.Core.Util.AppPaths.UniquePath(SeldaRia.Core.Util.AppPaths.PublicDownloads, doc.Item.Name);
            // File.Copy without overwrite throws if the destination exists; that error is shown as
            // a toast.
            await Task.Run(() => File.Copy(local, dest));
            Toast("Saved to Downloads\\SeldaRia as " + Path.GetFileName(dest));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Toast("Couldn't save: " + ex.Message, error: true); }
        finally { _download.IsEnabled = true; }
    }

    private async Task SaveCopyAsync()
    {
        // A window is required to host the save picker; without one nothing happens.
        if (_doc is not { } doc || !_options.AllowsExport || FindWindow() is not { } window) return;
        try
        {
            var path = await SeldaRia.UI.Pickers.SaveAsync(window, doc.Item.Name);
            // A null path means the picker was dismissed.
            if (path is null) return;
            var local = await doc.LocalFileAsync(_docCts.Token);
            // Overwrite is allowed because the user chose this path in the picker.
            await Task.Run(() => File.Copy(local, path, true));
            Toast("Saved " + Path.GetFileName(path));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Toast("Couldn't save: " + ex.Message, error: true); }
    }

    private async Task CopyFileAsync()
    {
        if (_doc is not { } doc || !_options.AllowsExport) return;
        try
        {
            var local = await doc.LocalFileAsync(_docCts.Token);
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(local);
            var data = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
            data.SetStorageItems(new[] { file });
            Clipboard.SetContent(data);
            // Flush keeps the clipboard content available after the app exits.
            Clipboard.Flush();
            Toast("Copied the file");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Toast("Couldn't copy: " + ex.Message, error: true); }
    }

    private async Task OpenExternallyAsync()
    {
        if (_doc is not { } doc || !_options.AllowsExport) return;
        try { SeldaRia.UI.Shell.OpenFile(await doc.LocalFileAsync(_docCts.Token)); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Toast("Couldn't open: " + ex.Message, error: true); }
    }

    private void ToggleInfo()
    {
        // The flag also makes ShowPane rebuild the panel after each later view change.
        _showInfo = !_showInfo;
        VUi.SetActive(_info, _showInfo);
        _infoHost.Content = _showInfo ? BuildInfo() : null;
    }

    private UIElement BuildInfo()
    {
        // Every value is read live from the current document each time the panel is built.
        var doc = _doc;
        var stack = SeldaRia.UI.Ui.VStack(10).With(s => s.Padding = new Thickness(12));
        if (doc is not null)
        {
            var size = doc.Size > 0 ? doc.Size : doc.Item.Size;
            stack.Children.Add(VUi.Section("File", "\uE7C3", VUi.InfoList(
                ("Name", doc.Item.Name),
                ("Kind", ViewerKinds.Title(doc.Kind)),
                ("Size", size > 0 ? $"{Format.Size(size)} ({size:N0} bytes)" : null),
                ("Type", doc.Item.Mime),
                ("Extension", doc.Item.Ext.Length > 0 ? "." + doc.Item.Ext : "none"))));

            var detected = VUi.InfoList(
                ("Looks like", doc.Signature?.Name ?? (doc.Probed ? "Unknown" : "…")),
                ("By name", ViewerKinds.Title(doc.NameKind)),
                ("By content", ViewerKinds.Title(doc.DetectedKind)));
            stack.Children.Add(VUi.Section("Content", "\uE721", detected));

            // The local path appears only when export is allowed and the source is local.
            if (_options.AllowsExport && doc.Source.IsLocal && doc.Source.LocalPath is { } path)
                stack.Children.Add(VUi.Section("Location", "\uE8B7", VUi.InfoList(("Path", path))));

            if (doc.Head.Length > 0)
            {
                // Formats up to the first 16 bytes as two-digit uppercase hex separated by spaces,
                // so bytes 0x0A and 0xFF give "0A FF".
                var hex = string.Join(" ", doc.Head.Take(16).Select(b => b.ToString("X2")));
                stack.Children.Add(VUi.Section("First bytes", "\uE943", VUi.MonoText(hex)));
            }
        }
        return VUi.SidePanel(VUi.Scroll(stack), 300, false);
    }

    // ---------- window plumbing ----------

    internal Window? FindWindow()
    {
        // Before the control is in a visual tree there is no XamlRoot, so there is no window and
        // the window-dependent actions do nothing.
        var root = XamlRoot;
        if (root is null) return null;
        // Finds the app window whose content shares this control's XamlRoot.
        return SeldaRia.UI.AppWindowBase.AllWindows.FirstOrDefault(w => w.Content?.XamlRoot == root);
    }

    private void ToggleFullScreen()
    {
        // Only AppWindowBase windows support full screen; any other window is left as it is.
        if (FindWindow() is SeldaRia.UI.AppWindowBase app) app.SetFullScreen(!app.IsFullScreen);
    }

    internal void Toast(string message, bool error = false)
    {
        // Toast failures are swallowed so that reporting a result can never throw back into the
        // caller.
        try { _toasts.Show(message, error, null, null, 2.6); } catch { }
    }

    // ---------- keyboard ----------

    private void AddAccelerators()
    {
        const Mods Ctrl = Mods.Control;

        void Add(VirtualKey key, VirtualKeyModifiers mods, Action action)
            => _root.KeyboardAccelerators.Add(Keys.Accel(key, mods, action));

        Add(VirtualKey.F, Ctrl, () => Send(ViewerCommand.Find));
        Add(VirtualKey.F3, Mods.None, () => Send(ViewerCommand.FindNext));
        Add(VirtualKey.F3, Mods.Shift, () => Send(ViewerCommand.FindPrevious));
        Add(VirtualKey.G, Ctrl, () => Send(ViewerCommand.FindNext));
        Add(VirtualKey.G, Ctrl | Mods.Shift, () => Send(ViewerCommand.FindPrevious));
        Add(VirtualKey.Add, Ctrl, () => Send(ViewerCommand.ZoomIn));
        Add((VirtualKey)187, Ctrl, () => Send(ViewerCommand.ZoomIn));
        Add(VirtualKey.Subtract, Ctrl, () => Send(ViewerCommand.ZoomOut));
        Add((VirtualKey)189, Ctrl, () => Send(ViewerCommand.ZoomOut));
        Add(VirtualKey.Number0, Ctrl, () => Send(ViewerCommand.ZoomActual));
        Add(VirtualKey.Number9, Ctrl, () => Send(ViewerCommand.ZoomFit));
        Add(VirtualKey.P, Ctrl, () => Send(ViewerCommand.Print));
        Add(VirtualKey.D, Ctrl | Mods.Shift, () => Download());
        Add(VirtualKey.M, Ctrl | Mods.Shift, CycleMode);
        Add(VirtualKey.H, Ctrl | Mods.Shift, () => SetMode(ViewerMode.Hex));
        Add(VirtualKey.I, Ctrl, ToggleInfo);
        // Mods.Menu is the Alt modifier, matching the Alt+Left and Alt+Right tooltips.
        Add(VirtualKey.Left, Mods.Menu, () => Navigate(-1));
        Add(VirtualKey.Right, Mods.Menu, () => Navigate(1));
        Add(VirtualKey.F11, Mods.None, ToggleFullScreen);
        // Hides the accelerator hints that would otherwise be added to tooltips.
        _root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    /// <summary>
    /// Handles the keys that the accelerators do not cover: Escape and plain arrow keys.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // While a nested viewer is open, it handles its own keys and this viewer ignores them.
        if (e.Handled || _nested is not null) return;
        // When a text field has focus, Escape and the arrows are left to it, but Escape still
        // leaves full screen.
        bool typing = FocusManager.GetFocusedElement(XamlRoot) is TextBox or PasswordBox or RichEditBox or AutoSuggestBox;
        switch (e.Key)
        {
            // Escape first leaves full screen and only goes Back on a later press.
            case VirtualKey.Escape when FindWindow() is SeldaRia.UI.AppWindowBase app && app.IsFullScreen:
                app.SetFullScreen(false); e.Handled = true; break;
            case VirtualKey.Escape when _onBack is not null && !typing:
                _onBack(); e.Handled = true; break;
            // Plain arrows page between items only for these kinds in Normal mode; in any other
            // mode the pane keeps the arrows.
            case VirtualKey.Left or VirtualKey.Right when !typing
                && _doc?.Kind is ViewerKind.Image or ViewerKind.Pdf or ViewerKind.Office or ViewerKind.Model
                && _mode == ViewerMode.Normal:
                Navigate(e.Key == VirtualKey.Left ? -1 : 1); e.Handled = true; break;
        }
    }

    public void Close()
    {
        // Close can be called more than once; calls after the first do nothing.
        if (_closed) return;
        _closed = true;
        // The order matters: stop the slideshow, close any nested viewer, cancel pending work,
        // release the pane, and only then dispose a session this viewer created.
        _slideshowTimer?.Stop();
        CloseNested();
        _docCts.Cancel();
        ReleasePane();
        if (_ownsSession) _session.Dispose();
    }
}
