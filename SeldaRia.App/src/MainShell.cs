/*
 * Builds the signed-in layout in code and handles navigation between its screens. The layout is a
 * fixed-width sidebar with the New menu, navigation rows, a storage card and an account button,
 * plus a header with back, forward, search and transfers above a content area. Navigation keeps a
 * history list with a cursor: Navigate trims forward entries and appends, GoBack and GoForward
 * move the cursor, and each path ends in Show. Show syncs the buttons, highlights the matching
 * row, sets the search text and swaps the content. The shared AppModel refreshes the account
 * display, raises pending claim dialogs and can request navigation; Dispose detaches those
 * handlers.
 */
using SeldaRia.App.Account;
using SeldaRia.App.Admin;
using SeldaRia.App.Drive;
using SeldaRia.App.Premium;
using SeldaRia.App.Share;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.ComponentModel;
using Key = Windows.System.VirtualKey;
using Modifiers = Windows.System.VirtualKeyModifiers;

namespace SeldaRia.App;

/// <summary>
/// The signed-in window: sidebar + back/forward/search header + page content. Also the navigator every
/// page uses.
/// </summary>
public sealed class MainShell : UserControl, IDisposable
{
    private readonly MainWindow _window;
    private readonly AppModel _model = AppModel.Shared;
    /// <summary>
    /// Linear back/forward history; _index points at the current entry, and -1 means nothing has
    /// been shown yet.
    /// </summary>
    private readonly List<Route> _history = new();
    private int _index = -1;
    private readonly ContentControl _content;
    /// <summary>
    /// Keyed by the short strings that Show maps each route type to, so a row can be highlighted
    /// without holding the route itself.
    /// </summary>
    private readonly Dictionary<string, NavRow> _nav = new();
    /// <summary>
    /// The premium row is built without Row, so it is never in _nav and Show never marks it active;
    /// the admin row is in _nav and is hidden or shown by UpdateAccount.
    /// </summary>
    private readonly NavRow _premiumRow, _adminRow;
    private readonly StackPanel _storageCard;
    private readonly TextBlock _storagePercent, _storageText;
    private readonly StorageMeter _storageMeter;
    private readonly Grid _accountButtonContent;
    private readonly Button _back, _forward;
    private readonly AutoSuggestBox _search;
    /// <summary>
    /// Cache of non-browser screens, one per Route subtype, filled lazily by Page.
    /// </summary>
    private readonly Dictionary<Type, UIElement> _pages = new();
    private DrivePage? _drive;

    /// <summary>
    /// Assigned at construction; Dispose clears it only if it still refers to the same instance.
    /// </summary>
    public static MainShell? Current { get; private set; }
    public MainWindow Window => _window;
    public ToastHost Toasts => _window.Toasts;
    /// <summary>
    /// Falls back to Route.Root while the history is empty.
    /// </summary>
    public Route Route => _index >= 0 ? _history[_index] : Route.Root;
    public bool CanGoBack => _index > 0;
    /// <summary>
    /// For example, with three entries and _index 1, forward is possible; at _index 2 it is not.
    /// </summary>
    public bool CanGoForward => _index < _history.Count - 1;

    public MainShell(MainWindow window)
    {
        Current = this;
        _window = window;

        var root = new Grid();
        // The sidebar keeps a fixed 252-pixel width and the right pane takes all the remaining
        // space.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(252) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Five rows, top to bottom: brand, New button, scrolling nav (the only row that
        // stretches), storage card, account button.
        var sidebar = new Grid
        {
            Background = Theme.Surface, BorderBrush = Theme.Border, BorderThickness = new Thickness(0, 0, 1, 0),
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
            },
        };

        var brand = Ui.HStack(10, new Image { Source = AppIcon.Small, Width = 28, Height = 22 },
                                  Ui.Text("SeldaRia", 17, Ui.Bold));
        brand.Margin = new Thickness(18, 4, 18, 16);
        sidebar.Children.Add(brand);

        var newButton = new Button
        {
            Content = Ui.Label("New", "\uE710", Theme.White, 14, Ui.SemiBold),
            Background = Theme.AccentGradient(false),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0, 10, 0, 10),
            Margin = new Thickness(14, 0, 14, 14),
        };
        // Overriding these theme resources on the button itself replaces the default pointer-over
        // and pressed looks, which would otherwise cover the gradient.
        newButton.Resources["ButtonBackgroundPointerOver"] = Theme.Brush(0xFF6A24, 1.0);
        newButton.Resources["ButtonBackgroundPressed"] = Theme.Brush(0xE04A00, 1.0);
        newButton.Resources["ButtonForegroundPointerOver"] = Theme.White;
        var create = new MenuFlyout();
        // The shortcut arguments only set the text shown in the menu; the keys themselves are
        // registered in AddShortcuts. Folder upload has no shortcut.
        create.Items.Add(MenuItem("New folder", "\uE8F4",
                                  () => Command(AppCommand.NewFolder), Key.N, Modifiers.Control | Modifiers.Shift));
        create.Items.Add(new MenuFlyoutSeparator());
        create.Items.Add(MenuItem("File upload", "\uE898", () => Command(AppCommand.Upload), Key.U, Modifiers.Control));
        create.Items.Add(MenuItem("Folder upload", "\uE838", () => Command(AppCommand.UploadFolder)));
        newButton.Flyout = create;
        Grid.SetRow(newButton, 1);
        sidebar.Children.Add(newButton);

        var nav = Ui.VStack(2);
        nav.Padding = new Thickness(10, 0, 10, 0);
        // Row both builds the entry and records it in _nav under the given key.
        nav.Children.Add(Row("drive", "My Drive", "\uE753", Route.Root));
        nav.Children.Add(Row("recent", "Recent", "\uE81C", new Route.Recent()));
        nav.Children.Add(Row("starred", "Starred", "\uE734", new Route.Starred()));
        nav.Children.Add(Row("shared", "Shared", "\uE71B", new Route.Shared()));
        nav.Children.Add(Row("trash", "Trash", "\uE74D", new Route.Trash()));
        nav.Children.Add(Row("downloads", "Downloads", "\uE896", new Route.Downloads())
            .With(r => ToolTipService.SetToolTip(r, "Files you downloaded from other people's share links")));
        nav.Children.Add(Ui.SectionLabel("Account").With(t => t.Margin = new Thickness(12, 18, 0, 4)));
        nav.Children.Add(Row("storage", "Storage", "\uEB05", new Route.Storage()));
        nav.Children.Add(Row("account", "Account", "\uE77B", new Route.Account()));
        // Opens a dialog instead of navigating, so it has no route and no nav key.
        _premiumRow = new NavRow("Get Premium", "\uECA5", () => PremiumDialog.ShowAsync(XamlRoot));
        ToolTipService.SetToolTip(_premiumRow, "SeldaRia Premium");
        nav.Children.Add(_premiumRow);
        nav.Children.Add(Row("settings", "Settings", "\uE713", new Route.Settings()));
        // Kept in a field so UpdateAccount can show it only to admin users.
        _adminRow = Row("admin", "Admin", "\uEA18", new Route.Admin());
        nav.Children.Add(_adminRow);
        var navScroll = new ScrollViewer { Content = nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(navScroll, 2);
        sidebar.Children.Add(navScroll);

        // The storage card texts start empty and are filled by UpdateAccount once a user is known.
        _storagePercent = Ui.Text("", 11, Ui.SemiBold, Theme.Muted);
        _storageMeter = new StorageMeter(0, 0, 8);
        _storageText = Ui.Caption("");
        _storageCard = Ui.VStack(8,
            Ui.Row(Array.Empty<UIElement>(), Ui.Text("Storage", 12, Ui.SemiBold), new UIElement[] { _storagePercent }, 8),
            _storageMeter,
            _storageText);
        var storageCard = new Button
        {
            Content = _storageCard,
            Background = Theme.Surface2,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(12, 0, 12, 10),
        };
        // The whole storage card is a button leading to the Storage screen.
        storageCard.Click += (_, _) => Navigate(new Route.Storage());
        Grid.SetRow(storageCard, 3);
        sidebar.Children.Add(storageCard);

        _accountButtonContent = new();
        var accountButton = new Button
        {
            Content = _accountButtonContent,
            Background = Theme.Transparent,
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = Theme.Border,
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(14, 12, 14, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        accountButton.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        // The flyout rebuilds its items every time it opens; see AccountMenu.
        accountButton.Flyout = AccountMenu();
        Grid.SetRow(accountButton, 4);
        sidebar.Children.Add(accountButton);

        root.Children.Add(sidebar);

        var pane = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
        };
        Grid.SetColumn(pane, 1);

        // Their enabled states are refreshed on every Show.
        _back = Ui.IconButton("\uE72B", "Back (Alt+Left)", (_, _) => GoBack());
        _forward = Ui.IconButton("\uE72A", "Forward (Alt+Right)", (_, _) => GoForward());
        _search = new AutoSuggestBox
        {
            PlaceholderText = "Search files, folders…",
            QueryIcon = new SymbolIcon(Symbol.Find),
            Width = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _search.QuerySubmitted += (_, e) =>
        {
            // Whitespace-only queries are ignored; for example, "  report " navigates to
            // Search("report").
            var query = e.QueryText.Trim();
            if (query.Length > 0) Navigate(new Route.Search(query));
        };
        // Gives screen readers a name, because the placeholder text is not an accessible name.
        AutomationProperties.SetName(_search, "Search");

        var header = new Grid
        {
            Padding = new Thickness(12, 6, 16, 6),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        // Header columns: back/forward at natural width, search in the stretching middle column,
        // transfers at natural width on the right.
        header.Children.Add(Ui.HStack(2, _back, _forward));
        Grid.SetColumn(_search, 1);
        header.Children.Add(_search);
        var transfersButton = new TransfersButton();
        Grid.SetColumn(transfersButton, 2);
        header.Children.Add(transfersButton);
        pane.Children.Add(header);

        // Show replaces this control's content with the drive page or a cached screen.
        _content = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(_content, 1);
        pane.Children.Add(_content);

        root.Children.Add(pane);
        Content = root;

        AddShortcuts();

        // These subscriptions are removed again in Dispose.
        _model.PropertyChanged += OnModelChanged;
        _model.NavigateRequested += Navigate;
        // Fills the sidebar from the current user; it does nothing while no user is set.
        UpdateAccount();

        // Created before the first Navigate so the drop target below has a page to attach to;
        // Show's null-coalescing assignment is only a fallback.
        _drive = new DrivePage(this);
        var driveRow = _nav["drive"];
        // Dropping onto the My Drive row targets the drive root (null folder); the callback
        // highlights the row while a drag is over it.
        DropTargets.AttachFolder(driveRow, _drive, null, "My Drive",
                                 on => driveRow.Background = on ? Theme.Hover : Theme.Transparent);

        // Debug automation (UI tests) can start somewhere other than My Drive.
        var initial = Route.Parse(DebugFlags.Get("debugRoute")) ?? Route.Root;
        // Route.Parse returning null, such as for an absent flag, leaves the start at My Drive.
        Navigate(initial);

        // ShowPendingTelegram needs a XamlRoot, which is available once the control is loaded, so
        // a code that arrived earlier is shown here.
        Loaded += (_, _) => ShowPendingTelegram();
    }

    public void Dispose()
    {
        _model.PropertyChanged -= OnModelChanged;
        _model.NavigateRequested -= Navigate;
        if (ReferenceEquals(Current, this)) Current = null;
    }

    private NavRow Row(string key, string title, string glyph, Route route)
    {
        // The route is captured once, so each click navigates to an equal route; Navigate then
        // re-shows it instead of adding a duplicate entry.
        var row = new NavRow(title, glyph, () => Navigate(route));
        _nav[key] = row;
        return row;
    }

    private static MenuFlyoutItem MenuItem(string text, string glyph, Action action, Key? key = null, Modifiers modifiers = 0)
    {
        var item = new MenuFlyoutItem
        {
            Text = text,
            Icon = new FontIcon { Glyph = glyph, FontFamily = Theme.IconFont },
        };
        item.Click += (_, _) => action();
        // Display text only; for example, N with Control|Shift reads "Ctrl+Shift+N".
        if (key is { } k) item.KeyboardAcceleratorTextOverride = Shortcut(k, modifiers);
        return item;
    }

    private static string Shortcut(Key key, Modifiers modifiers)
    {
        var parts = new List<string>();
        // Modifiers are always listed in the order Ctrl, Shift, Alt, followed by the key's enum
        // name (Key.U gives "U").
        if (modifiers.HasFlag(Modifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(Modifiers.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(Modifiers.Menu)) parts.Add("Alt");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    private MenuFlyout AccountMenu()
    {
        var menu = new MenuFlyout();
        // Rebuilding on Opening keeps the name, email and premium line current; with no user the
        // menu stays empty.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            var me = _model.User;
            if (me is null) return;
            menu.Items.Add(new MenuFlyoutItem { Text = me.Name, IsEnabled = false });
            menu.Items.Add(new MenuFlyoutItem { Text = me.DisplayEmail, IsEnabled = false });
            // The premium line appears only when the user has a status text.
            if (me.PremiumStatusLine is { } premium)
                menu.Items.Add(new MenuFlyoutItem { Text = "SeldaRia Premium · " + premium, IsEnabled = false });
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem("Account", "\uE77B", () => Navigate(new Route.Account())));
            menu.Items.Add(MenuItem("SeldaRia Premium", "\uECA5", () => PremiumDialog.ShowAsync(XamlRoot)));
            menu.Items.Add(MenuItem("Settings", "\uE713", () => Navigate(new Route.Settings())));
            menu.Items.Add(MenuItem("Open shared link…", "\uE71B", () => OpenLinkDialog.ShowAsync(XamlRoot),
                                    Key.L, Modifiers.Control));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem("Sign out", "\uF3B1", SignOut));
        };
        return menu;
    }

    private async void SignOut()
    {
        // Confirmation is asked only while transfers are active; cancelling leaves the session
        // untouched.
        if (_model.Transfers.Active.Any() &&
            !await Dialogs.ConfirmAsync(XamlRoot, "Sign out?", "Uploads and downloads in progress will stop.",
                                        "Sign out", destructive: true))
            return;
        _model.SignOut();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Both checks run independently, so one change notification may trigger either update.
        if (e.PropertyName == nameof(AppModel.User)) UpdateAccount();
        if (e.PropertyName == nameof(AppModel.PendingTelegramCode)) ShowPendingTelegram();
    }

    private void ShowPendingTelegram()
    {
        // With no code, or before the control has a XamlRoot, it returns and leaves the code
        // pending for the next call.
        if (_model.PendingTelegramCode is not { } code || XamlRoot is null) return;
        // Cleared before showing, so a given code is handled only once.
        _model.PendingTelegramCode = null;
        // Shown once the window is up; the protocol may have been handled while it was still loading.
        TelegramClaim.ShowAsync(XamlRoot, code);
    }

    private void UpdateAccount()
    {
        var user = _model.User;
        if (user is null) return;
        // Usage as a fraction; a zero quota gives 0 instead of dividing by zero. For example, 950
        // of 1000 bytes gives 0.95.
        var percent = user.QuotaBytes > 0 ? (double)user.UsedBytes / user.QuotaBytes : 0.0;
        var percentValue = percent * 100;
        // Below one percent but above zero shows "<1%" instead of rounding to "0%"; for example, 3
        // of 1000 bytes gives 0.3, so "<1%", while 0.95 gives "95%".
        _storagePercent.Text = percentValue > 0 && percentValue < 1 ? "<1%" : $"{Math.Round(percentValue)}%";
        // Above 90 percent the figure turns to the danger colour, so 0.95 is shown in red and 0.9
        // exactly is not.
        _storagePercent.Foreground = percent > 0.9 ? Theme.Danger : Theme.Muted;
        _storageMeter.Set(user.UsedBytes, user.QuotaBytes);
        _storageText.Text = $"{Format.Size(user.UsedBytes, 1)} of {Format.Size(user.QuotaBytes, 0)}";
        _premiumRow.Title = user.IsPremium ? "Premium" : "Get Premium";
        Ui.SetVisible(_adminRow, user.IsAdmin);
        // The account button content is rebuilt from scratch on each update, so the premium badge
        // appears or disappears with the user's status.
        _accountButtonContent.Children.Clear();
        var nameRow = Ui.HStack(5, Ui.Text(user.Name, 13, Ui.Medium));
        if (user.IsPremium)
        {
            nameRow.Children.Add(Ui.Icon("\uECA5", 10, Theme.Accent)
                                    .With(i => { i.VerticalAlignment = VerticalAlignment.Center; ToolTipService.SetToolTip(i, "SeldaRia Premium"); }));
        }
        var who = Ui.VStack(1, nameRow, Ui.Caption(user.DisplayEmail));
        _accountButtonContent.Children.Add(Ui.Row(new UIElement[] { new Avatar(user.Name, 30) }, who,
                                                  new UIElement[] { Ui.Icon("\uE70E", 10, Theme.Muted) }, 10));
    }

    // ---- Navigation

    public void Navigate(Route route)
    {
        // Navigating to the route already shown refreshes the view without changing the history.
        if (_index >= 0 && _history[_index] == route) { Show(route); return; }
        // Any forward entries are dropped first. For example, with [A, B, C] at index 0,
        // navigating to D leaves [A, D] at index 1.
        if (_index < _history.Count - 1) _history.RemoveRange(_index + 1, _history.Count - _index - 1);
        _history.Add(route);
        // The history is capped at 100 entries by dropping the oldest; the index is computed
        // afterwards, so it still points at the new last entry.
        if (_history.Count > 100) _history.RemoveAt(0);
        _index = _history.Count - 1;
        Show(route);
    }

    public void GoBack()
    {
        // With one entry or none there is nothing to go back to.
        if (!CanGoBack) return;
        _index--;
        Show(_history[_index]);
    }

    public void GoForward()
    {
        if (!CanGoForward) return;
        _index++;
        Show(_history[_index]);
    }

    /// <summary>Replace the current entry in place, keeping the rest of the history.</summary>
    public void Replace(Route route)
    {
        // With an empty history there is no entry to replace, so this becomes a normal navigation.
        if (_index < 0) { Navigate(route); return; }
        // Entries before and after the current one stay as they are, so back and forward still
        // work.
        _history[_index] = route;
        Show(route);
    }

    private void Show(Route route)
    {
        _back.IsEnabled = CanGoBack;
        _forward.IsEnabled = CanGoForward;

        // Every row is cleared first; routes that map to no key, such as Search, leave no row
        // highlighted.
        foreach (var row in _nav.Values) row.IsActive = false;
        var key = route switch
        {
            Route.Folder => "drive",
            Route.Recent => "recent",
            Route.Starred => "starred",
            Route.Shared => "shared",
            Route.Trash => "trash",
            Route.Storage => "storage",
            Route.Account => "account",
            Route.Settings => "settings",
            Route.Admin => "admin",
            Route.Downloads => "downloads",
            _ => null,
        };
        if (key is not null && _nav.TryGetValue(key, out var active)) active.IsActive = true;
        // The search box shows the query only on search routes and is cleared everywhere else.
        _search.Text = route is Route.Search s ? s.Query : "";

        // Routes that browse files all share the drive page, which receives the route to decide
        // what to list.
        if (route.IsBrowser)
        {
            // The drive page is reused between visits.
            _drive ??= new DrivePage(this);
            _content.Content = _drive;
            _drive.Show(route);
            _window.WindowTitle = "SeldaRia";
        }
        else
        {
            // Every other screen comes from the per-type cache in Page.
            _content.Content = Page(route);
            // The window title names the screen for the account-side routes and is plain
            // "SeldaRia" otherwise.
            _window.WindowTitle = route switch { Route.Storage => "Storage · SeldaRia", Route.Account => "Account · SeldaRia", Route.Settings => "Settings · SeldaRia", Route.Admin => "Admin · SeldaRia", Route.Downloads => "Downloads · SeldaRia", _ => "SeldaRia" };
        }
    }

    private UIElement Page(Route route)
    {
        // One instance per screen type, except the drive which builds itself.
        var type = route.GetType();
        // Revisiting a screen reuses its instance, asking it to reload if it implements
        // IRefreshable.
        if (_pages.TryGetValue(type, out var cached))
        {
            if (cached is IRefreshable r) r.Refresh();
            return cached;
        }
        // A route type with no screen gets a "Not found" state, which is also cached for that
        // type.
        UIElement page = route switch
        {
            Route.Storage => new StoragePage(),
            Route.Account => new AccountPage(),
            Route.Settings => new SettingsPage(),
            Route.Admin => new AdminPage(),
            Route.Downloads => new DownloadsPage(),
            _ => Ui.EmptyState("\uE7BA", "Not found"),
        };
        _pages[type] = page;
        return page;
    }

    // ---- Commands

    public void Command(AppCommand command)
    {
        // Upload/New folder targets the current folder; elsewhere it means "here", so go home first.
        if (!Route.IsBrowser && command is AppCommand.Upload or AppCommand.UploadFolder or AppCommand.NewFolder)
            Navigate(Route.Root);
        // Every command, Refresh included, is handled by the drive page.
        _drive?.HandleCommand(command);
    }

    public void FocusSearch() => _search.Focus(FocusState.Keyboard);

    private void AddShortcuts()
    {
        // Hiding placement keeps these accelerators from being listed in tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        void Add(Key key, Modifiers modifiers, Action action)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            // Marking the event handled stops the key press from also reaching the focused
            // control.
            accelerator.Invoked += (_, e) => { action(); e.Handled = true; };
            KeyboardAccelerators.Add(accelerator);
        }

        Add(Key.F, Modifiers.Control, FocusSearch);
        Add(Key.L, Modifiers.Control, () => OpenLinkDialog.ShowAsync(XamlRoot));
        Add(Key.Left, Modifiers.Menu, GoBack);
        Add(Key.Right, Modifiers.Menu, GoForward);
        Add(Key.F5, 0, () => Command(AppCommand.Refresh));
        Add(Key.U, Modifiers.Control, () => Command(AppCommand.Upload));
        Add(Key.N, Modifiers.Control | Modifiers.Shift, () => Command(AppCommand.NewFolder));
        Add(Key.Number1, Modifiers.Control, () => Navigate(Route.Root));
        Add(Key.Number2, Modifiers.Control, () => Navigate(new Route.Recent()));
        Add(Key.Number3, Modifiers.Control, () => Navigate(new Route.Starred()));
        Add(Key.Number4, Modifiers.Control, () => Navigate(new Route.Shared()));
        Add(Key.Number5, Modifiers.Control, () => Navigate(new Route.Trash()));
        Add((Key)188, Modifiers.Control, () => Navigate(new Route.Settings()));

        // handledEventsToo makes the mouse back and forward buttons work even when a child control
        // has already handled the press: XButton1 goes back and XButton2 goes forward.
        AddHandler(PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            var props = e.GetCurrentPoint(this).Properties;
            if (props.IsXButton1Pressed) GoBack();
            else if (props.IsXButton2Pressed) GoForward();
        }), handledEventsToo: true);
    }
}
