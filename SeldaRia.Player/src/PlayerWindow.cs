using System.Collections.Generic;
using SeldaRia.Core.Media;
using SeldaRia.UI;
using Microsoft.UI.Xaml;

namespace SeldaRia.Player;

public sealed class PlayerWindow : AppWindowBase
{
    public MediaPlayerView View { get; }

    private PlayerWindow(IReadOnlyList<MediaItem> queue, int startIndex, PlayerOptions options)
        : base("SeldaRia Player", 1100, 680)
    {
        Title = "SeldaRia Player";
        SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();

        View = new MediaPlayerView(queue, startIndex, options) { HostShowsTitle = true };
        Body = View;
        // Closed is hooked right away, so the view gets its Shutdown call whenever this window
        // closes.
        Closed += OnClosed;
    }

    /// <summary>
    /// A null options argument becomes a fresh PlayerOptions; startIndex goes to the view as
    /// given.
    /// </summary>
    public static PlayerWindow Open(IReadOnlyList<MediaItem> queue, int startIndex = 0, PlayerOptions? options = null)
    {
        var window = new PlayerWindow(queue, startIndex, options ?? new PlayerOptions());
        window.Activate();
        return window;
    }

    private void OnClosed(object sender, WindowEventArgs args) => View.Shutdown();
}
