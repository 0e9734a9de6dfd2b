/*
 * Builds the drive browser page's visual tree and wiring in one constructor. It first restores the
 * sort, the view mode and the details visibility from saved settings, then assembles a three-row
 * layout: a top bar, an action row and the file area. A details column sits beside that layout,
 * and a drop overlay spans all of it. The list and grid views share one item template and the same
 * event handlers, so switching layout only changes which one is visible. Timers drive polling,
 * change-triggered reloads, usage refresh and rebinding. Subscriptions follow Loaded and Unloaded,
 * so they are active only while the page is in the tree.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;

namespace SeldaRia.App.Drive;

public sealed partial class DrivePage : UserControl
{
    /// <summary>
    /// Nodes marked by a cut; _cutIds below holds ids in a set, so membership checks need no scan
    /// of the list.
    /// </summary>
    List<Node> _cut = new();
    HashSet<string> _cutIds = new();

    readonly Dictionary<string, string> _paths = new();
    readonly AppModel _model = AppModel.Shared;

    Route _route = Route.Root;
    string _shownKey = "";
    List<Crumb> _crumbs = new();
    List<Node> _nodes = new();
    ObservableCollection<DriveItem> _items = new();
    /// <summary>
    /// Looks up the DriveItem for an id, beside the ordered _items collection that the views
    /// display.
    /// </summary>
    readonly Dictionary<string, DriveItem> _byId = new();
    readonly Dictionary<string, Snapshot> _cache = new();
    readonly Dictionary<string, ViewState> _states = new();
    readonly Dictionary<string, string> _folderNames = new();
    readonly HashSet<string> _resolving = new();

    /// <summary>Row children for the compact list.</summary>
    readonly List<FileRow> _rows = new();

    /// <summary>Tile children for the grid.</summary>
    readonly List<FileCard> _cards = new();

    /// <summary>
    /// Saved preferences are read before any control is built, so the details column width and the
    /// starting layout are right on first render.
    /// </summary>
    public DrivePage(MainShell shell)
    {
        _shell = shell;
        var s = Settings.Shared;
        // Parses case-insensitively, so "name" and "Name" both match; any stored string that
        // doesn't parse falls back to DriveSort.Name.
        _sort = Enum.TryParse<DriveSort>(s.GetString("drive.sort"), true, out var sort) ? sort : DriveSort.Name;
        _ascending = s.GetBool("drive.sortAscending", true);
        // Only the exact string "grid" selects the grid; any other value, including a missing one,
        // leaves the list layout.
        _gridMode = s.GetString("drive.view") == "grid";
        _showDetails = s.GetBool("drive.details", false);

        // The context is created before the controls, so handlers wired below can use it.
        _ctx = MakeContext();

        // ----- Top bar: path on the left, actions on the right. -----
        _crumbsPanel = Ui.HStack(2);
        _crumbsPanel.VerticalAlignment = VerticalAlignment.Center;
        _title = Ui.Text("", 18, Ui.SemiBold)
            .With(t => t.VerticalAlignment = VerticalAlignment.Center);
        _spinner = Ui.Spinner(16).With(p =>
        {
            p.VerticalAlignment = VerticalAlignment.Center;
            p.Visibility = Visibility.Collapsed;
        });
        _count = Ui.Caption("").With(t => t.VerticalAlignment = VerticalAlignment.Center);
        var locationRow = Ui.HStack(10, _crumbsPanel, _title, _spinner, _count);

        // The returned task is discarded, so the click handler returns at once while trash
        // emptying runs on.
        _emptyTrashButton = Ui.GhostButton("Empty trash", "\uE74D", true,
            (_, _) => _ = EmptyTrashAsync(), Theme.Danger);
        _sortLabel = Ui.Text("Name", 12, Ui.Medium);
        var sortGlyph = Ui.Icon("\uE8CB", 13, Theme.Muted);
        sortGlyph.VerticalAlignment = VerticalAlignment.Center;
        var sortButtonContent = Ui.HStack(6, sortGlyph, _sortLabel);
        _sortButton = new DropDownButton
        {
            Content = sortButtonContent,
            Background = Theme.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Overrides the hover brush in this button's own resources only, so other buttons keep the
        // theme default.
        _sortButton.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        AutomationProperties.SetName(_sortButton, "Sort");
        var sortMenu = new MenuFlyout();
        // The menu is refilled on every Opening rather than built once, so its items reflect the
        // sort state at the moment it opens.
        sortMenu.Opening += (_, _) => FillSortMenu(sortMenu);
        _sortButton.Flyout = sortMenu;

        _viewButton = Ui.IconButton("\uF0E2", "Show as grid",
            (_, _) => SetGridMode(!_gridMode));
        _detailsButton = Ui.IconButton("\uE946", "Show details (Alt+Enter)",
            (_, _) => SetDetails(!_showDetails));
        _refreshButton = Ui.IconButton("\uE72C", "Refresh (F5)",
            (_, _) => _ = LoadAsync(false));
        _shortcutsButton = Ui.IconButton("\uE765", "Keyboard shortcuts (?)",
            (_, _) => _ = DriveDialogs.ShortcutsAsync(Root));
        var actions = Ui.HStack(2, _emptyTrashButton, _sortButton, _viewButton, _detailsButton, _refreshButton, _shortcutsButton);
        // The extra right margin sets the danger-coloured button apart from the icon buttons
        // beside it.
        _emptyTrashButton.Margin = new Thickness(0, 0, 8, 0);

        var top = Ui.Row(locationRow, actions, gap: 8);
        top.Padding = new Thickness(18, 8, 12, 4);
        top.MinHeight = 52;

        // ----- Action row + column headers. -----
        _commands = Ui.HStack(6);
        _commands.VerticalAlignment = VerticalAlignment.Center;
        _facts = Ui.Caption("").With(t => t.VerticalAlignment = VerticalAlignment.Center);
        var actionRow = Ui.Row(_commands, _facts, gap: 8);
        actionRow.Padding = new Thickness(16, 0, 18, 8);
        actionRow.MinHeight = 42;
        // The top bar stays in the default row 0 and this action row goes in row 1 of _layout.
        Grid.SetRow(actionRow, 1);

        _listHeader = new Grid
        {
            Height = 30,
            Padding = new Thickness(16, 0, 12, 0),
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(0, 1, 0, 1),
        };

        // ----- File collections: one item template, two layouts. -----
        var template = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid/></DataTemplate>");

        // Extended selection allows multi-select. The 96 px bottom padding leaves scroll space
        // below the last row.
        _list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Extended,
            IsItemClickEnabled = false,
            CanDragItems = true,
            ItemTemplate = template,
            ItemContainerStyle = ItemStyle(typeof(ListViewItem),
                new Thickness(12, 0, 8, 0), new Thickness(4, 1, 4, 1), 38),
            Padding = new Thickness(0, 4, 0, 96),
        };
        AutomationProperties.SetName(_list, "Files");
        // The grid starts collapsed and its item style has zero padding, margin and minimum
        // height, so each tile fixes its own size.
        _grid = new GridView
        {
            SelectionMode = ListViewSelectionMode.Extended,
            IsItemClickEnabled = false,
            CanDragItems = true,
            ItemTemplate = template,
            ItemContainerStyle = ItemStyle(typeof(GridViewItem),
                new Thickness(0), new Thickness(0), 0),
            Padding = new Thickness(13, 6, 13, 96),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetName(_grid, "Files");

        // Both views get identical handlers once here, so selection, context menu, double tap and
        // drag behave the same in either layout.
        foreach (var view in new ListViewBase[] { _list, _grid })
        {
            // Native view reuse: rows/tiles are recycled as the list scrolls.
            view.ContainerContentChanging += OnContainerContentChanging;
            view.SelectionChanged += (_, _) => OnSelectionChanged();
            view.DoubleTapped += OnDoubleTapped;
            view.ContextRequested += OnContextRequested;
            view.DragItemsStarting += OnDragItemsStarting;
            view.DragItemsCompleted += (_, _) => DropTargets.EndDrag();
        }
        // Re-derive the tile size whenever the grid's size changes.
        _grid.SizeChanged += (_, _) => UpdateGridItemSize();
        // Loaded also triggers the sizing, so tiles are sized before any later resize arrives.
        _grid.Loaded += (_, _) => UpdateGridItemSize();

        // Shares row 1 with the two views and starts collapsed, so it can replace them in the same
        // cell.
        _stateHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Visibility = Visibility.Collapsed,
        };

        var content = new Grid { Background = Theme.Transparent };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(_listHeader);
        Grid.SetRow(_list, 1);
        Grid.SetRow(_grid, 1);
        Grid.SetRow(_stateHost, 1);
        content.Children.Add(_list);
        content.Children.Add(_grid);
        content.Children.Add(_stateHost);

        // Right-click on empty space (list or grid) acts on this folder.
        content.ContextRequested += OnContextRequested;
        // Left-click on empty space clears the selection.
        content.Tapped += (_, e) =>
        {
            // Clears the selection only for taps that hit no item, no button and no scrollbar, on
            // the ScrollViewer area, the content grid itself or the items panel. Example: a tap on
            // a row's button is ignored, and a tap below the last row clears.
            if (e.OriginalSource is FrameworkElement src && ItemFrom(src) is null &&
                Ancestor<ButtonBase>(src) is null && Ancestor<ScrollBar>(src) is null &&
                (Ancestor<ScrollViewer>(src) is not null || src == content ||
                 src is ItemsStackPanel or ItemsWrapGrid))
            {
                ClearSelection();
            }
        };

        // The file area takes row 2 of _layout, the star-sized row that fills the remaining
        // height.
        Grid.SetRow(content, 2);

        _details = new DetailsPane(this);
        Ui.SetVisible(_details, _showDetails);

        // Kept as a field so the width can later switch between 304 and 0 px without rebuilding
        // the grid.
        _detailsColumn = new ColumnDefinition { Width = new GridLength(_showDetails ? 304 : 0) };

        _dropTarget = Ui.Footnote("").With(t =>
        {
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.TextAlignment = TextAlignment.Center;
        });
        // The drop overlay is not hit-testable, so the rows underneath keep receiving drag events.
        _dropOverlay = new Grid
        {
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Background = Theme.Brush(Theme.BgColor, 0.72),
            Padding = new Thickness(14),
        };
        _dropOverlay.Children.Add(new Rectangle
        {
            Stroke = Theme.Accent,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 6, 4 },
            RadiusX = 16,
            RadiusY = 16,
            Fill = Theme.Brush(Theme.AccentColor, 0.06),
        });
        var dropHint = Ui.VStack(8,
            new Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(32),
                Background = Theme.AccentSoft, HorizontalAlignment = HorizontalAlignment.Center,
                Child = Ui.Icon("\uE753", 28, Theme.Accent)
                    .With(i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; }),
            },
            Ui.Title3("Drop files to upload").With(t => t.HorizontalAlignment = HorizontalAlignment.Center),
            _dropTarget);
        dropHint.HorizontalAlignment = HorizontalAlignment.Center;
        dropHint.VerticalAlignment = VerticalAlignment.Center;
        _dropOverlay.Children.Add(dropHint);

        // The pane occupies the column beside the file list (the column is 0 px wide when the
        // pane is hidden).
        _layout = new Grid { AllowDrop = true, Background = Theme.Transparent };
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _layout.ColumnDefinitions.Add(_detailsColumn);
        _layout.Children.Add(top);
        _layout.Children.Add(actionRow);
        _layout.Children.Add(content);
        Grid.SetColumn(_details, 1);
        Grid.SetRowSpan(_details, 3);
        _layout.Children.Add(_details);
        // The overlay spans all three rows and both columns, so the drop hint covers the details
        // pane too.
        Grid.SetRowSpan(_dropOverlay, 3);
        Grid.SetColumnSpan(_dropOverlay, 2);
        _layout.Children.Add(_dropOverlay);
        Content = _layout;

        // Polls only while loaded and routed, and passes true to LoadAsync, unlike the refresh
        // button's false.
        _pollTimer = Timer(5, () => { if (IsLoaded && _hasRoute) _ = LoadAsync(true); });
        // A change while the page is unloaded or has no route sets _stale instead of loading,
        // leaving the reload for later.
        _changeTimer = Timer(0.6, () =>
        {
            if (IsLoaded && _hasRoute) _ = LoadAsync(true);
            else _stale = true;
        });
        _usageTimer = Timer(2, () => _ = _model.RefreshUserAsync());
        // The shortest-interval timer, used to batch rebinding of the visible rows.
        _locationTimer = Timer(0.15, RebindAll);

        AttachPageDrop();
        // The true flag delivers key presses even after a child control such as the list has
        // handled them.
        AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
        // The Menu modifier is Alt, so Alt+Up goes to the parent folder; the event is marked
        // handled first.
        var up = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Up, Modifiers = Windows.System.VirtualKeyModifiers.Menu };
        up.Invoked += (_, e) => { e.Handled = true; GoUp(); };
        KeyboardAccelerators.Add(up);
        // Hidden placement keeps the accelerator from adding its key hint to tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        // Subscription is paired with Loaded and Unloaded, so repeated attach and detach of the
        // page turns the same subscriptions on and off.
        Loaded += (_, _) => Subscribe(true);
        Unloaded += (_, _) => Subscribe(false);
        // Called last, after every control above has been assigned.
        ApplyViewChrome();
    }
}
