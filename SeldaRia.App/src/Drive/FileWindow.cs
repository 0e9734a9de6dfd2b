/*
 * Opens local files in the same player or viewer windows used for cloud files. Open resolves the
 * full path, reports a missing file with a toast, and routes by media type. Both paths build a
 * list from the file's folder so next and previous work, and both fall back to the single file
 * when it is not in that list. Siblings lists visible files and sorts them naturally. ShareDialog
 * shows a share view in a loop so that after an upgrade prompt it reopens on the same tab with the
 * latest node.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;
using SeldaRia.App.Premium;
using SeldaRia.UI;

namespace SeldaRia.App.Drive;

/// <summary>
/// Opens files from local disk in the player or viewer.
/// </summary>
public static class LocalFileWindow
{
    /// <summary>
    /// The cap is applied before sorting, so in very large folders enumeration order decides which
    /// files are kept. The opened file can fall outside the cap and then plays or views alone.
    /// </summary>
    const int MaxSiblings = 2000;

    /// <summary>
    /// Opens a file from local disk in the player or viewer — the same windows as
    /// cloud files.
    /// </summary>
    public static void Open(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // A missing file logs a warning, shows a 4-second error toast and stops.
            if (!File.Exists(full)) { Log.Warn("local", "open: file not found"); MainShell.Current?.Toasts.Show("That file isn't there anymore.", true, null, null, 4); return; }
            var name = Path.GetFileName(full);
            if (ViewerSupport.IsMedia(name, MimeTypes.For(name))) OpenMedia(full);
            else OpenViewer(full);
        }
        catch (Exception ex) { Log.Error("local", "open", ex); MainShell.Current?.Toasts.Show("Couldn't open this file.", true, null, null, 4); }
    }

    static void OpenMedia(string path)
    {
        // The playable siblings of the same folder, so next/previous works.
        var dir = Siblings(path);
        var playlist = dir.Where(p => ViewerSupport.IsMedia(Path.GetFileName(p), MimeTypes.For(Path.GetFileName(p)))).ToList();
        // Falls back to a one-item playlist when the file is not among the siblings, for example
        // when it was cut off by the cap or Siblings failed.
        if (!playlist.Contains(path, StringComparer.OrdinalIgnoreCase)) playlist = [path];
        // Sibling subtitle files travel along; matching by stem.
        var subtitles = dir.Where(p => ViewerSupport.SubtitleExtensions.Contains(Format.Extension(p))).ToList();
        var items = playlist.Select(p => MediaItemFor(p, subtitles)).ToList();
        // Math.Max keeps the index at 0 if the lookup returns -1.
        var index = Math.Max(0, playlist.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)));
        Player.PlayerWindow.Open(items, index, new PlayerOptions { AutoplayNext = Account.Prefs.AutoplayNext, RememberPosition = Account.Prefs.RememberPosition });
    }

    /// <summary>The absolute file URI is already playable — nothing to fetch.</summary>
    static MediaItem MediaItemFor(string path, IReadOnlyList<string> subtitles)
    {
        var name = Path.GetFileName(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        // A subtitle matches when its stem equals the media stem or starts with the stem plus a
        // dot. For "film.mkv", both "film.srt" and "film.en.srt" match but "film2.srt" does not.
        // Each subtitle resolves straight to its file URI.
        var subs = subtitles.Where(s =>
        {
            var subStem = Path.GetFileNameWithoutExtension(s);
            return subStem.Equals(stem, StringComparison.OrdinalIgnoreCase)
                || subStem.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase);
        }).Select(s => new SubtitleSource(s, Path.GetFileName(s), _ => Task.FromResult(new Uri(s).AbsoluteUri))).ToList();
        var uri = new Uri(path).AbsoluteUri;
        // Playback starts from the file URI with no fetch step.
        return new MediaItem(path, name, MimeTypes.For(name), null,
            _ => Task.FromResult(new PlaybackStart(uri))) { Subtitles = subs };
    }

    static void OpenViewer(string path)
    {
        // The viewer list excludes media files, which go to the player instead.
        var dir = Siblings(path).Where(p => !ViewerSupport.IsMedia(Path.GetFileName(p), MimeTypes.For(Path.GetFileName(p)))).ToList();
        if (!dir.Contains(path, StringComparer.OrdinalIgnoreCase)) dir = [path];
        var items = dir.Select(p => ViewerItem.Local(p, null, null, MimeTypes.For(Path.GetFileName(p)))).ToList();
        var index = Math.Max(0, dir.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)));
        // The index cannot exceed the list, because dir either contains path or was reduced to it.
        Viewer.ViewerWindow.Open(items[index], items, new ViewerOptions());
    }

    /// <summary>Same folder, natural order.</summary>
    static List<string> Siblings(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path, and the file is then opened alone.
            if (dir == null) return [path];
            var files = new DirectoryInfo(dir).EnumerateFiles()
                .Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden)
                    && !f.Attributes.HasFlag(FileAttributes.System) && !f.Name.StartsWith('.'))
                .Take(MaxSiblings).Select(f => f.FullName).ToList();
            // Sorts by file name only, using NaturalComparer.
            files.Sort((a, b) =>
                NaturalComparer.Instance.Compare(Path.GetFileName(a), Path.GetFileName(b)));
            return files;
        }
        catch (Exception ex) { Log.Warn("local", "siblings: " + ex.Message); return [path]; }
    }
}

/// <summary>
/// Modal share dialog.
/// </summary>
public static class ShareDialog
{
    /// <summary>
    /// onChanged is called on every change the view reports, and the loop ends when the dialog
    /// closes without an upgrade request.
    /// </summary>
    public static async Task ShowAsync(XamlRoot root, Node node, Action<Node> onChanged)
    {
        // After an upgrade prompt the dialog reopens on the tab it was on.
        var current = node;
        var tab = 0;
        while (true)
        {
            // The callback updates current, so a reopened dialog shows the latest node.
            var view = new ShareView(current, tab, n => { current = n; onChanged(n); });
            var dialog = Dialogs.Create(root, "Share “" + current.Name + "”", view,
                null, "Done");
            // Widens the dialog to 680 pixels.
            dialog.Resources["ContentDialogMaxWidth"] = 680d;
            view.Dialog = dialog;
            await Dialogs.ShowAsync(dialog);
            if (!view.UpgradeRequested) return;
            await PremiumDialog.ShowAsync(root);
            // Reloads the user after the premium prompt and before the share view is rebuilt.
            await AppModel.Shared.RefreshUserAsync();
            // The next view opens on the tab that was active when the upgrade was requested.
            tab = view.Tab;
        }
    }
}
