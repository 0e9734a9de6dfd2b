/*
 * Shows the offline library's downloaded files as a list and lets the user open or delete them.
 * The list is bound directly to the library's Entries collection. Each row is built when its
 * container is filled. UpdateChrome chooses between the list and the empty state and rewrites the
 * summary; it runs on construction, on Refresh, on Loaded and on every change to Entries while the
 * page is loaded. OfflineOpener removes an entry whose file is gone, then passes the remaining
 * files to the player or viewer so the user can move between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SeldaRia.Core.Api;
using SeldaRia.Core.Transfers;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.App.Share;

/// <summary>Files this computer has downloaded from other people's share links.</summary>
public sealed class DownloadsPage : UserControl, IRefreshable
{
    private readonly ListView _list;
    private readonly TextBlock _summary;
    private readonly Button _deleteAll;
    private readonly Grid _listHost;
    private readonly StackPanel _empty;
    /// <summary>
    /// Read from AppModel.Shared.Offline at construction, the same property OfflineOpener reads
    /// when it opens or drops entries.
    /// </summary>
    private readonly OfflineLibrary _library = AppModel.Shared.Offline;

    public DownloadsPage()
    {
        _summary = Ui.Footnote("");
        // Shown only while there are entries (see UpdateChrome); the click starts DeleteAllAsync
        // without awaiting it.
        _deleteAll = Ui.GhostButton("Delete all…", "\uE74D", true,
            (_, _) => DeleteAllAsync(), Theme.Danger);

        var heading = Ui.VStack(4, Ui.Title2("Downloads"),
            Ui.Footnote("Files you downloaded from other people's share links. They open in SeldaRia's player and viewer and stay in the app.", null, true));
        // No leading elements, the heading as the main content, and the summary and Delete all
        // button as trailing elements, both centred vertically.
        var header = Ui.Row(Array.Empty<UIElement>(), heading,
            new UIElement[] { Ui.With(_summary, t => t.VerticalAlignment = VerticalAlignment.Center), Ui.With(_deleteAll, b => b.VerticalAlignment = VerticalAlignment.Center) }, 14);
        header.Padding = new Thickness(28, 20, 28, 16);

        // Selection is off and item clicks are on, so clicking a row goes straight to Open instead
        // of selecting it.
        _list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = true,
            ItemsSource = _library.Entries,
            Padding = new Thickness(16, 0, 16, 24),
        };
        // OfflineLibrary is the single source of truth; we never own a copy.
        _list.ContainerContentChanging += (_, e) =>
        {
            // Recycled containers are skipped. Every other container gets a freshly built row for
            // its entry, and setting Handled tells the list the container is already filled.
            if (e.InRecycleQueue || e.Item is not OfflineLibrary.Entry entry) return;
            e.ItemContainer.Content = BuildRow(entry);
            e.ItemContainer.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            e.Handled = true;
        };
        _list.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is OfflineLibrary.Entry entry) Open(entry);
        };

        _empty = Ui.EmptyState("\uE896", "No downloads yet",
            "Files you download from someone else's share link are kept here and open in SeldaRia. They don't use your SeldaRia storage.");

        // The list and the empty state share one grid cell, and UpdateChrome makes exactly one of
        // them visible.
        _listHost = new Grid();
        _listHost.Children.Add(_list);
        _listHost.Children.Add(_empty);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(header);
        Grid.SetRow(_listHost, 1);
        layout.Children.Add(_listHost);
        Content = layout;

        Loaded += (_, _) =>
        {
            // Removing before adding keeps repeated Loaded events from attaching the handler
            // twice, which would run UpdateChrome twice per change.
            _library.Entries.CollectionChanged -= OnEntriesChanged;
            _library.Entries.CollectionChanged += OnEntriesChanged;
            UpdateChrome();
        };
        // Changes are not tracked while unloaded; the next Loaded calls UpdateChrome and catches
        // up.
        Unloaded += (_, _) => _library.Entries.CollectionChanged -= OnEntriesChanged;
        UpdateChrome();
    }

    public void Refresh() => UpdateChrome();

    private void OnEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => UpdateChrome();

    private void UpdateChrome()
    {
        // With zero entries only the empty state shows and the summary is blank. With any entries
        // the list and Delete all appear, and the summary combines the file count with TotalBytes.
        int count = _library.Entries.Count;
        Ui.SetVisible(_empty, count == 0);
        Ui.SetVisible(_list, count > 0);
        Ui.SetVisible(_deleteAll, count > 0);
        _summary.Text = count == 0
            ? ""
            : $"{Core.Util.Format.Plural(count, "file")} · {Core.Util.Format.Size(_library.TotalBytes)} on this computer";
    }

    private FrameworkElement BuildRow(OfflineLibrary.Entry entry)
    {
        // Chooses between Play and Open for both the row button and the context menu.
        bool media = OfflineOpener.IsMedia(entry);

        // Details are the size, then the sharer when known, then the save date, joined by " · ".
        // An entry with no SharedBy shows only its size and date.
        var details = new List<string> { Core.Util.Format.Size(entry.Size) };
        if (!string.IsNullOrEmpty(entry.SharedBy)) details.Add($"Shared by {entry.SharedBy}");
        details.Add($"Saved {Core.Util.Format.Date(entry.SavedAt)}");

        var textPanel = Ui.VStack(2,
            Ui.Text(Core.Util.Format.Masked(entry.Name), 14, Ui.Medium),
            Ui.Caption(string.Join(" · ", details)));
        textPanel.VerticalAlignment = VerticalAlignment.Center;

        var trailing = new List<UIElement>();
        // Only a non-empty quality gets a badge. "original" gets the good colour; any other value
        // is muted and has a tooltip naming it.
        if (QualityLabel(entry.Quality) is { } quality)
        {
            var badge = Ui.Badge(quality,
                quality == "Original" ? Theme.Brush(Theme.GoodColor, 0.15) : Theme.Surface2,
                quality == "Original" ? Theme.Good : Theme.Muted);
            ToolTipService.SetToolTip(badge, quality == "Original"
                ? "Downloaded in its original quality"
                : $"Downloaded in {quality}. SeldaRia Premium downloads shared videos in their original quality.");
            trailing.Add(badge);
        }
        trailing.Add(Ui.With(
            Ui.GhostButton(media ? "Play" : "Open", media ? "\uE768" : "\uE890", true, (_, _) => Open(entry)),
            b => b.VerticalAlignment = VerticalAlignment.Center));
        trailing.Add(Ui.With(
            Ui.IconButton("\uE74D", "Delete from this computer", (_, _) => DeleteAsync(entry), 14, Theme.Muted),
            b => b.VerticalAlignment = VerticalAlignment.Center));

        var icon = new FileIcon(FileCategories.Of(entry.Name, entry.Mime), 36);
        var row = Ui.Row(new UIElement[] { icon }, textPanel, trailing.ToArray(), 12);
        row.Padding = new Thickness(4, 8, 4, 8);

        // The right-click menu repeats the row's open and delete actions.
        var menu = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = media ? "Play" : "Open", Icon = new FontIcon { Glyph = media ? "\uE768" : "\uE890", FontFamily = Theme.IconFont } };
        open.Click += (_, _) => Open(entry);
        var delete = new MenuFlyoutItem { Text = "Delete…", Icon = new FontIcon { Glyph = "\uE74D", FontFamily = Theme.IconFont } };
        delete.Click += (_, _) => DeleteAsync(entry);
        menu.Items.Add(open);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(delete);
        row.ContextFlyout = menu;
        return row;
    }

    /// <summary>A non-default saved quality, rendered for humans.</summary>
    private static string? QualityLabel(string? quality) => quality switch
    {
        null or "" => null,
        "original" => "Original",
        _ => quality,
    };

    private void Open(OfflineLibrary.Entry entry)
    {
        // A snapshot of all entries lets the player or viewer step to other downloads. False means
        // either the file was missing, in which case OfflineOpener has already removed the entry,
        // or opening threw and was logged; both cases show the same alert.
        if (OfflineOpener.Open(entry, _library.Entries.ToList())) return;
        // Without a XamlRoot there is nowhere to show the dialog, so nothing is shown.
        if (XamlRoot is not null)
            _ = Dialogs.AlertAsync(XamlRoot, "Can't open this file", "It's no longer on this computer, so it was removed from Downloads.");
    }

    private async Task DeleteAsync(OfflineLibrary.Entry entry)
    {
        // Nothing is deleted without confirmation, so a missing XamlRoot means no deletion.
        if (XamlRoot is null) return;
        bool confirmed = await Dialogs.ConfirmAsync(XamlRoot, $"Delete “{Core.Util.Format.Masked(entry.Name)}”?",
            "It's removed from this computer. The shared link isn't affected.", "Delete", true);
        if (!confirmed) return;
        _library.Delete(entry);
    }

    private async Task DeleteAllAsync()
    {
        // The count check keeps the dialog from offering to delete zero files.
        if (XamlRoot is null || _library.Entries.Count == 0) return;
        bool confirmed = await Dialogs.ConfirmAsync(XamlRoot, "Delete all downloads?",
            $"{Core.Util.Format.Plural(_library.Entries.Count, "file")} ({Core.Util.Format.Size(_library.TotalBytes)}) are removed from this computer. The shared links aren't affected.",
            "Delete all", true);
        if (confirmed) _library.DeleteAll();
    }
}

/// <summary>Opens a downloaded file in the app's own player or viewer.</summary>
internal static class OfflineOpener
{
    /// <summary>
    /// This check also splits media entries, which go to the player, from other entries, which go
    /// to the viewer, in Open.
    /// </summary>
    public static bool IsMedia(OfflineLibrary.Entry entry) => Core.Media.ViewerSupport.IsMedia(entry.Name, entry.Mime);

    /// <param name="all">The entries to "load more" from. Defaults to just this one.</param>
    public static bool Open(OfflineLibrary.Entry entry, IReadOnlyList<OfflineLibrary.Entry>? all = null)
    {
        var library = AppModel.Shared.Offline;
        // If the chosen entry's file is gone, the entry is removed from the library and nothing
        // opens.
        if (!File.Exists(library.PathOf(entry)))
        {
            library.Delete(entry);
            return false;
        }

        // Other entries whose files are missing are left out of the list but not deleted. With no
        // list given, only this entry is used.
        var entries = (all ?? [entry]).Where(e => File.Exists(library.PathOf(e))).ToList();

        try
        {
            if (IsMedia(entry))
            {
                // The player gets only media entries and starts at this one. Example: entries
                // [doc, video A, song B], opening B, give media [A, B] and index 1. An entry
                // missing from the list plays alone.
                var media = entries.Where(IsMedia).ToList();
                int index = media.FindIndex(e => e.Id == entry.Id);
                if (index < 0) { media = [entry]; index = 0; }
                // Recording is off for downloads, while autoplay and remembered position follow
                // the account preferences.
                Player.PlayerWindow.Open(
                    media.Select(e => MediaItemFor(library, e)).ToList(), index,
                    new Core.Media.PlayerOptions { AllowsRecording = false, AutoplayNext = Account.Prefs.AutoplayNext, RememberPosition = Account.Prefs.RememberPosition });
            }
            else
            {
                var viewer = entries.Where(e => !IsMedia(e)).Select(e => ViewerItemFor(library, e)).ToList();
                // Viewer items are matched by their "offline:" id. If this entry is not among
                // them, a new item is built and shown alone. Export is off.
                var item = viewer.FirstOrDefault(i => i.Id == ItemId(entry)) ?? ViewerItemFor(library, entry);
                if (!viewer.Contains(item)) viewer = [item];
                Viewer.ViewerWindow.Open(item, viewer, new Core.Media.ViewerOptions { AllowsExport = false });
            }
            return true;
        }
        catch (Exception error)
        {
            // Any exception from building items or opening a window is logged and turned into
            // false.
            Core.Util.Log.Error("downloads", "open", error);
            return false;
        }
    }

    /// <summary>
    /// Media and viewer items share this id format, which is what lets Open find the entry among
    /// the viewer items.
    /// </summary>
    private static string ItemId(OfflineLibrary.Entry entry) => $"offline:{entry.Id}";

    private static Core.Media.MediaItem MediaItemFor(OfflineLibrary library, OfflineLibrary.Entry entry)
    {
        // The loader delegate ignores its argument and returns the local file's URI as an already
        // completed task.
        string url = new Uri(library.PathOf(entry)).AbsoluteUri;
        return new(ItemId(entry), Core.Util.Format.Masked(entry.Name), entry.Mime, null,
            _ => Task.FromResult(new Core.Media.PlaybackStart(url)));
    }

    private static Core.Media.ViewerItem ViewerItemFor(OfflineLibrary library, OfflineLibrary.Entry entry)
    {
        string url = new Uri(library.PathOf(entry)).AbsoluteUri;
        return new(ItemId(entry), ShareParts.ViewerName(entry.Name), entry.Mime, entry.Size,
            _ => Task.FromResult(url));
    }
}
