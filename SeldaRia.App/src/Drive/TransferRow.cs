/*
 * Draws one transfer as a three-column row: a direction icon, then the name, status and progress
 * bar, then action buttons. Bind attaches a Transfer. While the row is loaded and bound, it
 * listens to PropertyChanged and calls Render. Render updates the texts and the progress in place
 * on every change, but rebuilds the action buttons only when the state changes. Loaded and
 * Unloaded switch the subscription on and off, and _subscribed ensures the handler is attached at
 * most once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
namespace SeldaRia.App.Drive;

/// <summary>
/// One transfer, rendered in place. Its content is updated from <see cref="Transfer"/> changes
/// rather than rebuilt: the pane can list hundreds in a folder, and a ~10 Hz rebuild of each
/// row would dominate the UI thread. Unloaded rows (virtualized away) cost nothing — the class
/// only subscribes while loaded.
/// </summary>
internal sealed class TransferRow : Grid
{
    private readonly FontIcon _icon;
    private readonly TextBlock _name;
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly StackPanel _actions;

    private Transfer? _transfer;

    // The hover/idle actions are only relaid out when the state flips, not on every progress
    // tick — rebuilding the icon buttons 10×/s for hundreds of rows is what would otherwise
    // dominate the UI thread.
    private TransferState? _shownState;
    /// <summary>
    /// Mirrors whether OnChanged is currently attached to _transfer, so repeated Loaded events or
    /// Bind calls never add it twice.
    /// </summary>
    private bool _subscribed;

    public TransferRow()
    {
        Padding = new Thickness(0, 8, 0, 8);
        ColumnSpacing = 10;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _icon = Ui.Icon("\uE898", 14, Theme.Muted);
        var iconHost = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            Background = Theme.Hover, VerticalAlignment = VerticalAlignment.Top,
            Child = Ui.With(_icon, i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; }),
        };
        Children.Add(iconHost);

        _name = Ui.Text("", 13, Ui.Medium);
        _status = Ui.Text("", 11, Ui.Regular, Theme.Muted);

        _bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 3, MinHeight = 3, Margin = new Thickness(0, 3, 0, 0) };

        var middle = Ui.VStack(2, _name, _status, _bar);
        middle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(middle, 1);
        Children.Add(middle);

        _actions = Ui.HStack(0);
        _actions.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_actions, 2);
        Children.Add(_actions);

        Loaded += (_, _) => Subscribe(true);
        Unloaded += (_, _) => Subscribe(false);
    }

    /// <summary>
    /// Rebinding the same instance does nothing. Otherwise the row detaches from the old transfer
    /// before swapping. Clearing _shownState forces the actions to be rebuilt for the new one. A
    /// row that is not loaded still renders once, so its content is right before Loaded subscribes
    /// and renders again.
    /// </summary>
    public void Bind(Transfer transfer)
    {
        if (ReferenceEquals(transfer, _transfer))
        {
            return;
        }

        Subscribe(false);
        _transfer = transfer;
        _shownState = null;
        if (transfer is null)
        {
            return;
        }

        if (IsLoaded)
        {
            Subscribe(true);
        }

        Render();
    }

    /// <summary>
    /// Does nothing when unbound or already in the requested state. Turning the subscription on
    /// renders at once to catch changes missed while unloaded.
    /// </summary>
    private void Subscribe(bool on)
    {
        if (_transfer is null || on == _subscribed)
        {
            return;
        }

        if (on)
        {
            _transfer.PropertyChanged += OnChanged;
        }
        else
        {
            _transfer.PropertyChanged -= OnChanged;
        }

        _subscribed = on;
        if (on)
        {
            Render();
        }
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Render();

    private void Render()
    {
        var t = _transfer;
        if (t is null)
        {
            return;
        }

        bool up = t.Direction == TransferDirection.Upload;
        _icon.Glyph = up ? "\uE898" : "\uE896";
        // Private transfers show a masked name and no tooltip that would reveal the full one.
        _name.Text = t.IsPrivate ? Format.Masked(t.Name) : t.Name;
        ToolTipService.SetToolTip(_name, t.IsPrivate ? null : t.Name);

        _bar.Value = t.Fraction;
        // The bar is indeterminate only while running with no known total (TotalBytes of zero or
        // less).
        _bar.IsIndeterminate = t.State == TransferState.Running && !(t.TotalBytes > 0);
        _bar.Visibility = t.IsActive ? Visibility.Visible : Visibility.Collapsed;

        _status.Foreground = t.State == TransferState.Failed ? Theme.Danger : Theme.Muted;
        // While running with a known total, the status shows done of total, plus speed and ETA
        // once Speed is positive. With 5 MB of 20 MB done at 1 MB/s, the ETA part is "15s left".
        // With no total, uploads say "Uploading…", while downloads show the bytes received once
        // there are any.
        _status.Text = t.State switch
        {
            TransferState.Waiting => "Waiting…",
            TransferState.Running => t.TotalBytes > 0
                ? $"{Format.Size(t.DoneBytes)} of {Format.Size(t.TotalBytes)}"
                    + (t.Speed > 0 ? $" · {Format.Size((long)t.Speed)}/s" + Eta(t) : "")
                : up ? "Uploading…" : (t.DoneBytes > 0 ? Format.Size(t.DoneBytes) : "Preparing…"),
            TransferState.Done => up
                ? $"Uploaded · {Format.Size(t.TotalBytes)}"
                : t.IsPrivate ? "In Downloads in SeldaRia" : $"Saved · {Format.Size(t.TotalBytes)}",
            TransferState.Failed => t.Error ?? "Failed",
            TransferState.Cancelled => "Cancelled",
            _ => "",
        };
        // The status tooltip shows the error for failures, and the saved path only for non-private
        // transfers.
        ToolTipService.SetToolTip(_status, t.State == TransferState.Failed ? t.Error : (t.SavedTo is { } p && !t.IsPrivate ? p : null));

        // Rebuild actions only when the state that drives them changes — except a completed
        // transfer whose actions are still empty.
        if (_shownState == t.State && !(t.State == TransferState.Done && _actions.Children.Count == 0))
        {
            return;
        }

        // A Done row with no buttons is re-evaluated on every change, because its buttons depend
        // on IsPrivate and SavedTo as well as on the state.
        _shownState = t.State;
        _actions.Children.Clear();
        if (t.IsActive)
        {
            Action("\uE711", "Cancel", t.Cancel);
        }

        if (t.CanRetry)
        {
            Action("\uE72C", "Retry", t.Retry);
        }

        // Only finished downloads get open actions. Private ones lead to the in-app Downloads
        // page, and others need a SavedTo path.
        if (t is { State: TransferState.Done, Direction: TransferDirection.Download })
        {
            if (t.IsPrivate)
            {
                Action("\uE8A7", "Open in Downloads", () => AppModel.Shared.Navigate(new Route.Downloads()));
            }
            else if (t.SavedTo is { } saved)
            {
                Action("\uE8A7", "Open with SeldaRia", () => LocalFileWindow.Open(saved));
                Action("\uE838", "Show in folder", () => Shell.ShowInExplorer(saved));
            }
        }
    }

    /// <summary>
    /// Remaining bytes divided by speed. No ETA is shown when speed is zero or less, when nothing
    /// remains, or when the estimate exceeds 48 hours. Under a minute it rounds up to whole
    /// seconds, so 14.2 s shows as "15s left". Longer estimates go through Format.Duration.
    /// </summary>
    private static string Eta(Transfer t)
    {
        if (t.Speed <= 0 || t.TotalBytes <= t.DoneBytes)
        {
            return "";
        }

        double seconds = (t.TotalBytes - t.DoneBytes) / t.Speed;
        if (seconds > 60 * 60 * 48)
        {
            return "";
        }

        return seconds < 60 ? $" · {Math.Ceiling(seconds)}s left" : " · " + Format.Duration(seconds) + " left";
    }

    /// <summary>
    /// Appends a padded icon button that runs action when clicked.
    /// </summary>
    private void Action(string glyph, string label, Action action)
    {
        var b = Ui.IconButton(glyph, label, (_, _) => action(), 13, Theme.Muted);
        b.Padding = new Thickness(7);
        _actions.Children.Add(b);
    }
}
