using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace SeldaRia.Viewer;

/// <summary>
/// What a pane is handed: the document, the options, the session, and the one
/// handle back to the shell. Panes never import the app — they ask the host to
/// switch kinds, modes and files, and post toasts through here.
/// </summary>
public sealed class ViewerContext
{
    internal ViewerContext(UniversalViewer host, ViewerDocument doc, ViewerOptions options, ViewerSession session, CancellationToken token)
        => (Host, Doc, Options, Session, Token) = (host, doc, options, session, token);

    internal UniversalViewer Host { get; }

    public ViewerDocument Doc { get; }
    public ViewerOptions Options { get; }
    public ViewerSession Session { get; }
    public CancellationToken Token { get; }
    public bool AllowsExport => Options.AllowsExport;

    /// <summary>The XAML root — for panes that raise a content dialog or walk to the window.</summary>
    public XamlRoot? XamlRoot => Host.XamlRoot;
    /// <summary>The hosting window, for the pickers that need an HWND and for raising dialogs after an await when the viewer may already have moved on.</summary>
    public Window? Window => Host.FindWindow();
    /// <summary>
    /// Each of these reads through Host, so they reflect the host's current state rather than a
    /// value captured when the context was made.
    /// </summary>
    public DispatcherQueue Dispatcher => Host.DispatcherQueue;

    public void Toast(string message, bool error = false) => Host.Toast(message, error);
    public void OpenAs(ViewerKind kind) => Host.OpenAs(kind);
    public void SetMode(ViewerMode mode) => Host.SetMode(mode);
    public void OpenNested(ViewerItem item, IReadOnlyList<ViewerItem>? siblings = null) => Host.OpenNested(item, siblings);

    /// <summary>Moving between this file and the others around it.</summary>
    public bool CanNavigate => Host.Navigator.Items.Count > 1;
    public void Navigate(int delta) => Host.Navigate(delta);

    /// <summary>Walking through a folder's pictures on a timer.</summary>
    public bool Slideshow
    {
        get => Host.Slideshow;
        set => Host.Slideshow = value;
    }

    /// <summary>Run on the UI thread — immediately if already there.</summary>
    public void Ui(Action action)
    {
        // TryEnqueue's result is ignored, so the action is dropped if the queue no longer accepts
        // work.
        if (Dispatcher.HasThreadAccess) action();
        else Dispatcher.TryEnqueue(() => action());
    }
}

/// <summary>Hooks the app sets so the viewer can hand work on to the rest of the program.</summary>
public static class ViewerHooks
{
    /// <summary>Opens a media item in the app's full player.</summary>
    public static Action<ViewerItem, ViewerOptions>? PlayMedia { get; set; }
}
