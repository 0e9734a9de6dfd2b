/*
 * Hosts a UniversalViewer in a window of its own. Open builds the window, shows it and returns it.
 * The viewer's CurrentChanged event keeps the window title on the file now shown, and closing the
 * window closes the viewer. ViewerHarness builds a separate window with an open-files button, and
 * each batch of files picked there replaces the viewer it holds.
 */
using SeldaRia.Core.Media;
using SeldaRia.UI;
using Microsoft.UI.Xaml;

namespace SeldaRia.Viewer;

/// <summary>A window of its own for a file, paging through its siblings, with the title following the file shown.</summary>
public sealed class ViewerWindow : AppWindowBase
{
    public UniversalViewer Viewer { get; }

    private ViewerWindow(ViewerItem item, IReadOnlyList<ViewerItem> siblings, ViewerOptions options)
        : base(item.Name, 1100, 760)
    {
        Viewer = new UniversalViewer(item, siblings, options);
        // The title starts as the first item's name through the base constructor, then follows
        // each file the viewer moves to.
        Viewer.CurrentChanged += shown => WindowTitle = shown.Name;
        Body = Viewer;
        Closed += OnClosed;
    }

    public static ViewerWindow Open(ViewerItem item, IReadOnlyList<ViewerItem> siblings, ViewerOptions options)
    {
        var window = new ViewerWindow(item, siblings, options);
        window.Activate();
        return window;
    }

    private void OnClosed(object sender, WindowEventArgs args) => Viewer.Close();
}

/// <summary>
/// Debug seam for manual runs, in the manner of the player's: a window that opens local files in
/// the viewer, paging through the files picked together.
/// </summary>
public static class ViewerHarness
{
    public static void Open()
    {
        var window = new AppWindowBase("Viewer harness", 1100, 760);
        var host = new Microsoft.UI.Xaml.Controls.ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        UniversalViewer? current = null;

        void Show(IReadOnlyList<string> paths)
        {
            // Each pick replaces the viewer. The old one is closed first, then the first picked
            // file opens with every picked file as its siblings.
            current?.Close();
            var items = paths.Select(p => ViewerItem.Local(p)).ToList();
            current = new UniversalViewer(items[0], items, new ViewerOptions());
            host.Content = current;
        }

        var pick = Ui.AccentButton("Open files…", "\uE8E5", true, async (_, _) =>
        {
            var paths = await Pickers.OpenFilesAsync(window);
            // An empty pick leaves the current viewer in place. Show reads items[0], so it must
            // never be given an empty list.
            if (paths.Count > 0) Show(paths);
        });
        var bar = Ui.HStack(8, pick);
        bar.Padding = new Thickness(12, 8, 12, 8);
        bar.Background = Theme.Surface;
        var grid = new Microsoft.UI.Xaml.Controls.Grid();
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(bar);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(host, 1);
        grid.Children.Add(host);
        window.Body = grid;
        window.Closed += (_, _) => current?.Close();
        window.Activate();
        // The placeholder shows until the first pick replaces it through Show.
        host.Content = Ui.EmptyState("\uE8A5", "Viewer harness", "Open local files to see them in the viewer.");
    }
}
