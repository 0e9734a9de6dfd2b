/*
 * Stacks short messages at the bottom center, each a bordered row with a status icon, wrapping
 * text and an optional action link. At most three are kept, with the oldest dropped first. Each
 * toast removes itself after its timeout through a one-shot dispatcher timer. Error turns an
 * exception into an error toast, showing its message only for an ApiException.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.Core.Api;
using UIGrid = Microsoft.UI.Xaml.Controls.Grid;

namespace SeldaRia.UI;

/// <summary>Transient bottom toast with an optional action button (e.g. "Undo").</summary>
public sealed class ToastHost : UIGrid
{
    readonly StackPanel _stack;

    public ToastHost()
    {
        IsHitTestVisible = true;
        VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom;
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        Margin = new Thickness(0, 0, 0, 24);
        _stack = Ui.VStack(8);
        Children.Add(_stack);
    }

    public void Show(string message, bool error = false, string? action = null,
        Action? onAction = null, double timeout = 4)
    {
        var row = Ui.HStack(12);
        row.Children.Add(Ui.With(Ui.Icon(error ? "\uE783" : "\uE73E", 14, error ? Theme.Danger : Theme.Good),
            i => i.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center));
        row.Children.Add(Ui.With(Ui.Text(message, 13, Ui.Medium, Theme.Text, wrap: true), t =>
        {
            t.MaxWidth = 460;
            t.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        }));

        // Declared before the link so that its click handler can remove the toast; it is assigned
        // below, before any click can happen.
        Microsoft.UI.Xaml.Controls.Border? toast = null;
        // The link appears only when both a label and a callback are given.
        if (action != null && onAction != null)
        {
            var link = Ui.Link(action, (_, _) =>
            {
                onAction();
                if (toast != null) _stack.Children.Remove(toast);
            });
            link.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            row.Children.Add(link);
        }

        toast = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Theme.Surface2,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 10, 16, 10),
            Child = row,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center
        };
        _stack.Children.Add(toast);
        while (_stack.Children.Count > 3) _stack.Children.RemoveAt(0);

        // Each toast gets its own timer; if the action link or the cap has already removed the
        // toast, the Remove call finds nothing to remove.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(timeout);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => _stack.Children.Remove(toast);
        timer.Start();
    }

    public void Error(Exception e) =>
        Show(e is ApiException ? e.Message : "Something went wrong. Please try again.", error: true);
}
