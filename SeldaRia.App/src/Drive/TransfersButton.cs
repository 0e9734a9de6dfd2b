using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Windows.UI;
using static SeldaRia.UI.Ui;

namespace SeldaRia.App.Drive;

/// <summary>
/// The titlebar transfers control: an icon that shows progress and opens a flyout with the uploads
/// and downloads list.
/// </summary>
public sealed class TransfersButton : UserControl
{
    readonly Button _button;
    readonly FontIcon _icon;
    readonly ProgressRing _ring;
    readonly Border _badge;
    readonly TextBlock _badgeText;
    readonly TextBlock _summary;
    readonly HyperlinkButton _clear;
    readonly ListView _list;
    readonly StackPanel _empty;
    readonly Flyout _flyout;
    readonly DispatcherQueueTimer _timer;
    Transfers? _transfers;
    DateTimeOffset _lastQuotaNotice;
    readonly HashSet<Transfer> _watched = new();

    public TransfersButton()
    {
        _icon = Ui.Icon("\uE895", 15);            // sync
        _icon.HorizontalAlignment = HorizontalAlignment.Center;
        _icon.VerticalAlignment = VerticalAlignment.Center;

        // Whole-control progress. IsIndeterminate while there is no total to measure against.
        _ring = new ProgressRing {
            IsIndeterminate = false, Width = 30, Height = 30,
            Minimum = 0, Maximum = 100
        };
        _ring.Foreground = Theme.Accent;
        _ring.Visibility = Visibility.Collapsed;

        // Count of active transfers, large or small, so small uploads have something to look at
        // while they run. When nothing runs and a transfer failed, the badge turns red and shows
        // "!", so a problem is visible without opening the flyout.
        _badgeText = Ui.Text("", 10, Ui.Bold, Theme.White);
        _badge = new Border {
            Background = Theme.Accent, CornerRadius = new CornerRadius(999), MinWidth = 16, Height = 16,
            Padding = new Thickness(4, 0, 4, 1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -3, -5, 0),
            Child = Ui.With(_badgeText, (TextBlock t) => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }),
            Visibility = Visibility.Collapsed
        };

        var stack = new Grid { Width = 30, Height = 30 };
        stack.Children.Add(_ring);
        stack.Children.Add(_icon);
        stack.Children.Add(_badge);

        _button = new Button {
            Content = stack, Background = Theme.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(4), CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Center
        };
        _button.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        _button.Resources["ButtonBackgroundPressed"] = Theme.Border;
        ToolTipService.SetToolTip(_button, "Uploads and downloads");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_button, "Uploads and downloads");

        _summary = Ui.Caption("");
        _clear = Ui.Link("Clear finished", (_, _) => _transfers?.ClearFinished());
        _clear.FontSize = 12;

        // Header.
        var header = Ui.Row(Array.Empty<UIElement>(), Ui.VStack(1, Ui.Headline("Transfers"), _summary),
            new UIElement[] { Ui.With(_clear, (HyperlinkButton c) => c.VerticalAlignment = VerticalAlignment.Center) }, 8);
        header.Padding = new Thickness(16, 14, 16, 10);

        _list = new ListView {
            SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false,
            MaxHeight = 440,
            // An item template is required for container recycling; without one the ListView logs
            // "container is null" and rebuilds containers on every change.
            ItemTemplate = (DataTemplate)XamlReader.Load(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid/></DataTemplate>"),
            ItemContainerStyle = ContainerStyle(),
            Padding = new Thickness(0, 0, 0, 8)
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_list, "Transfers");
        _list.ContainerContentChanging += (_, args) =>
        {
            // The template is just a Grid; create one TransferRow per container on first use and
            // rebind it on reuse. An empty template and a fresh element per bind both put the row
            // UI back at zero size, which collapsed the flyout even when transfers existed.
            if (args.ItemContainer.ContentTemplateRoot is not Grid host) return;
            // A recycled container already holds its TransferRow; reusing it avoids building a new
            // row per bind.
            var row = host.Children.Count > 0 ? host.Children[0] as TransferRow : null;
            if (row == null)
            {
                row = new TransferRow();
                host.Children.Clear();
                host.Children.Add(row);
            }
            // Items in the recycle queue are bound to null so a reused row does not keep showing
            // or tracking its old transfer.
            row.Bind(args.InRecycleQueue ? null : args.Item as Transfer);
            // Marking the event handled tells the ListView the content is done and needs no
            // further phases.
            args.Handled = true;
        };

        _empty = Ui.VStack(6, Ui.With(Ui.Icon("\uE895", 22, Theme.Muted), (FontIcon i) => i.HorizontalAlignment = HorizontalAlignment.Center),
            Ui.With(Ui.Footnote("No uploads or downloads yet"), (TextBlock t) => t.HorizontalAlignment = HorizontalAlignment.Center));
        _empty.Padding = new Thickness(0, 24, 0, 32);

        var page = new Grid { Width = 400 };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.Children.Add(header);                          // height comes from the header itself
        Grid.SetRow(_list, 1); Grid.SetRow(_empty, 1);
        page.Children.Add(_list);
        page.Children.Add(_empty);

        // Flyout chrome: the same surface, border and rounded corners as the app's other dialogs
        // and sheets, instead of the bare WinUI flyout frame.
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 460d));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(12)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Surface2));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.Border));
        // Disables the presenter's own scrolling so only the list scrolls, within its 440-pixel
        // limit.
        style.Setters.Add(new Setter(ScrollViewer.VerticalScrollModeProperty, ScrollMode.Disabled));
        _flyout = new Flyout { Content = page, FlyoutPresenterStyle = style, Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // The list binds only while the flyout is open and refreshes first, so the header is
        // current on opening; closing drops the binding so rows stop updating off screen.
        _flyout.Opening += (_, _) => { _list.ItemsSource = _transfers?.Items; Update(); };
        _flyout.Closed += (_, _) => _list.ItemsSource = null;
        _button.Flyout = _flyout;

        Content = _button;

        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(400);                // throughput readout latency
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Update();

        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    // A ListView chrome that lays its rows out full width with no system padding, so each
    // TransferRow's own padding controls the gutters.
    static Style ContainerStyle()
    {
        var s = new Style(typeof(ListViewItem));
        s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 0, 10, 0)));
        // Removes the default minimum item height so short rows are not padded out.
        s.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0d));
        return s;
    }

    void Attach()
    {
        // Loaded can fire more than once without Unloaded in between; this guard keeps handlers
        // from being added twice.
        if (_transfers != null) return;
        _transfers = AppModel.Shared.Transfers;
        // With no transfer list yet, the control stays unbound, and the next Loaded retries.
        if (_transfers == null) return;
        _transfers.Items.CollectionChanged += OnItemsChanged;
        foreach (var t in _transfers.Items) Watch(t);
        Update();
    }

    void Detach()
    {
        if (_transfers == null) return;
        _transfers.Items.CollectionChanged -= OnItemsChanged;
        // Unhooks every transfer handler and stops the timer so a detached control keeps no
        // references into the shared transfer list; Attach can later hook everything again from
        // scratch.
        foreach (var t in _watched) t.PropertyChanged -= OnTransferChanged;
        _watched.Clear(); _transfers = null; _timer.Stop();
    }

    /// <summary>
    /// HashSet.Add returns false for a transfer already watched, so a transfer seen both at attach
    /// and in a later add event gets only one handler.
    /// </summary>
    void Watch(Transfer t) { if (_watched.Add(t)) t.PropertyChanged += OnTransferChanged; }

    void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_transfers == null) return;
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset || e.OldItems != null)
        {
            // A Reset or removal carries no reliable list of what left, so the watched set is
            // diffed against the live collection and handlers are dropped from transfers no longer
            // present, which keeps them from leaking or firing for gone items.
            var current = _transfers.Items.ToHashSet();
            foreach (var t in _watched.Where(t => !current.Contains(t)).ToList()) { t.PropertyChanged -= OnTransferChanged; _watched.Remove(t); }
        }
        if (e.NewItems != null) foreach (Transfer t in e.NewItems.OfType<Transfer>()) Watch(t);
        Update();
    }

    void OnTransferChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A transfer changes hundreds of times while progressing; only a state change is worth a
        // redraw here, since the flyout owns its own per-row and aggregate refresh loop.
        if (e.PropertyName != nameof(Transfer.State) || sender is not Transfer t) return;
        if (t.State == TransferState.Failed && t.Direction == TransferDirection.Upload &&
            (t.Error ?? "").Contains("quota", StringComparison.OrdinalIgnoreCase))
            NotifyQuota();
        Update();
    }

    // A quota failure is surfaced where the person is about to act: a toast over the app and a
    // refreshed account. Several uploads usually fail close together, one notice covers the batch.
    void NotifyQuota()
    {
        // One notice per 20-second window covers a batch of uploads failing together; the first
        // failure after start always passes because the field begins at its default value.
        if (DateTimeOffset.UtcNow - _lastQuotaNotice < TimeSpan.FromSeconds(20)) return;
        _lastQuotaNotice = DateTimeOffset.UtcNow;
        // Captured before the toast so the Details action still has the root it was raised from
        // when clicked later.
        var root = XamlRoot;
        MainShell.Current?.Toasts.Show("Your SeldaRia storage is full, so some uploads stopped.",
            true, "Details", () => { if (root != null) DriveDialogs.QuotaAsync(root); }, 8);
        AppModel.Shared.RefreshUserAsync();
    }

    void Update()
    {
        if (_transfers == null) return;
        var all = _transfers.Items;
        var active = all.Where(t => t.IsActive).ToList();
        bool any = active.Count > 0;
        _ring.Visibility = any ? Visibility.Visible : Visibility.Collapsed;

        if (any)
        {
            long total = active.Sum(t => t.TotalBytes);
            // With no known total, e.g. every active transfer reports zero bytes, the ring spins
            // instead of showing a percentage that would divide by zero.
            _ring.IsIndeterminate = total <= 0;
            // Clamped since the done count can exceed the total; 150 of 100 bytes shows 100, not
            // 150.
            if (total > 0) _ring.Value = Math.Clamp(active.Sum(t => t.DoneBytes) * 100.0 / total, 0, 100);
            // The timer runs only while something is active, giving a 400 ms throughput refresh
            // that state-change events alone would not.
            if (!_timer.IsRunning) _timer.Start();
        }
        else _timer.Stop();

        // The icon shrinks while active so it sits inside the 30-pixel progress ring.
        _icon.FontSize = any ? 12 : 15;
        _icon.Foreground = any ? Theme.Accent : Theme.Text;

        int failed = all.Count(t => t.State == TransferState.Failed);
        _badge.Visibility = any || failed > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Red only when nothing runs and something failed; while transfers run, the badge keeps
        // the accent colour and shows the active count.
        _badge.Background = !any && failed > 0 ? Theme.Brush(0xC81E1E, 1) : Theme.Accent;
        // Caps the count at two digits so it fits the 16-pixel badge: 120 active shows "99+".
        _badgeText.Text = any ? (active.Count > 99 ? "99+" : active.Count.ToString()) : "!";

        // Headline: what is going on overall, up/down counts first, then failures.
        int up = active.Count(t => t.Direction == TransferDirection.Upload);
        // Every active transfer that is not an upload counts as a download.
        int down = active.Count - up;
        var parts = new List<string>();
        if (up > 0) parts.Add(Format.Number(up) + " uploading");
        if (down > 0) parts.Add(Format.Number(down) + " downloading");
        if (failed > 0) parts.Add(Format.Number(failed) + " failed");
        double speed = active.Sum(t => t.Speed);
        if (speed > 0) parts.Add(Format.Size((long)speed, 1) + "/s");
        // "All done" appears only when the list has items and none are active or failed; an empty
        // list leaves the summary blank and hidden.
        _summary.Text = parts.Count > 0 ? string.Join(" · ", parts) : (all.Count > 0 ? "All done" : "");
        Ui.SetVisible(_summary, _summary.Text.Length > 0);
        // Offered only when at least one transfer has stopped, since only those are cleared.
        Ui.SetVisible(_clear, all.Any(t => !t.IsActive));
        Ui.SetVisible(_empty, all.Count == 0); Ui.SetVisible(_list, all.Count > 0);

        // The tooltip and the accessible name share one string so screen readers hear the same
        // progress text sighted users see.
        string tip = any ? "Transfers · " + string.Join(" · ", parts) : "Uploads and downloads";
        ToolTipService.SetToolTip(_button, tip);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_button, tip);
    }
}
