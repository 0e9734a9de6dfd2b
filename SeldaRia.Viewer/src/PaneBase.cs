using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.Viewer;

/// <summary>A pane that works from a local copy of the file, so staging it is written once.</summary>
public abstract class FilePane : PaneBase
{
    readonly string _title;
    bool _started;

    protected FilePane(ViewerContext ctx, string title = "Opening") : base(ctx)
    {
        _title = title;
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the control is re-parented; the flag keeps staging to a
            // single start. Retry calls StartAsync directly, bypassing it.
            if (_started) return;
            _started = true;
            _ = StartAsync();
        };
    }

    /// <summary>The staged file; set once the bytes are local.</summary>
    protected string? LocalPath { get; private set; }

    /// <summary>
    /// Shows the spinner, waits for the file to be staged locally, then gives it to the
    /// concrete viewer. The spinner carries bytes when the server says how many are coming —
    /// a bar that fills is the difference between "preparing" and "stuck".
    /// </summary>
    protected async Task StartAsync()
    {
        var progress = new ProgressPanel(_title);
        Content = progress;

        var lastTick = 0L;
        void OnProgress(long done, long total)
        {
            // A 10 GB video repaints hundreds of times a second without this.
            var now = Environment.TickCount64;
            // Throttled to one update per 80 ms, but the final update, where done reaches total,
            // and any update with an unknown total always pass.
            if (now - lastTick < 80 && (total <= 0 || done < total))
                return;
            lastTick = now;
            // Progress may come from a worker thread, so the update goes through Ui.
            Ctx.Ui(() => progress.Set(done, total));
        }

        Doc.Source.Progress += OnProgress;
        try
        {
            var local = await Doc.LocalFileAsync(Ctx.Token);
            // Unsubscribed at once so late events cannot overwrite the "Preparing" state; the
            // finally covers the paths that throw.
            Doc.Source.Progress -= OnProgress;
            // A token cancelled while the download was finishing means another file owns the pane
            // now, so nothing is shown.
            if (Ctx.Token.IsCancellationRequested) return;
            LocalPath = local;
            progress.Title = "Preparing";
            // Zero total puts the panel back into an indeterminate state while BuildAsync runs.
            progress.Set(0, 0);
            Content = await BuildAsync(local, Ctx.Token);
        }
        catch (OperationCanceledException)
        {
            // The viewer moved on to another file; its successor has its own spinner.
        }
        catch (Exception e)
        {
            // Failures caused by cancellation are not shown, since the pane is no longer current.
            if (Ctx.Token.IsCancellationRequested) return;
            // Retry runs the whole staging sequence again with a fresh spinner.
            ShowError("Couldn't open this file", e, () => _ = StartAsync());
        }
        finally
        {
            Doc.Source.Progress -= OnProgress;
        }
    }

    /// <summary>Builds the finished pane from the staged file. Throwing is fine — the base class turns it into a message with a Hex escape hatch.</summary>
    protected abstract Task<UIElement> BuildAsync(string path, CancellationToken ct);
}

/// <summary>The common scaffolding: background, the shared error screen, and the handle a pane uses to put anything back on screen.</summary>
public abstract class PaneBase : UserControl, IViewerPane
{
    protected ViewerContext Ctx { get; }
    protected ViewerDocument Doc => Ctx.Doc;

    protected PaneBase(ViewerContext ctx)
    {
        Ctx = ctx;
        Background = Theme.Bg;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>Most panes have none.</summary>
    public virtual bool Handle(ViewerCommand command) => false;
    public virtual void Release() { }

    /// <summary>The "Couldn't open this file" screen, with the two ways out that always exist: try again, or look at the bytes.</summary>
    protected void ShowError(string title, Exception e, Action retry)
    {
        // The full exception goes only to the log; the screen shows just the message.
        Log.Warn("viewer", $"{Doc.Item.Name}: {title}: {e}");
        Content = VUi.Message("\uE7BA", title, e.Message,
            ("Try Again", retry),
            ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex)));
    }
}
