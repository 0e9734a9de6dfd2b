/*
 * Shows a modal dialog for browsing a remote drive one folder level at a time, and returns the
 * folder on screen when the primary button is pressed, or null otherwise. A local Go function does
 * the loading. It fetches a listing, rebuilds the breadcrumb links and the folder rows, and
 * records the current id and name that the final result reads. Breadcrumb clicks, row clicks and
 * newly created folders all navigate through Go. Excluded ids are shown dimmed and cannot be
 * entered. The first Go is awaited before the dialog opens, so the list is already filled when it
 * appears.
 */
using SeldaRia.Core.Api;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.App.Common;

/// <summary>A folder the picker chose (<see cref="Id"/> null = My Drive).</summary>
public sealed record FolderPick(string? Id, string Name);

/// <summary>
/// A folder chooser for move/copy against a remote drive. One level at a time (folders only
/// — you can only move *into* a folder), navigable through the breadcrumbs. Returns the folder
/// the dialog settled on, or null if it was cancelled.
/// </summary>
public static class FolderPickerDialog
{
    /// <summary>
    /// The result is the folder last loaded by Go, not a highlighted row, because the list allows
    /// no selection. If the first load fails, the result is startFolder with the name "My Drive".
    /// </summary>
    public static async Task<FolderPick?> PickAsync(XamlRoot root, string title, string actionLabel = "Move here", IReadOnlyCollection<string>? excludeIds = null, string? startFolder = null)
    {
        var api = AppModel.Shared.Api;
        // A null excludeIds becomes an empty set, so the Contains checks below need no null test.
        var exclude = excludeIds is null ? [] : new HashSet<string>(excludeIds);
        string? current = startFolder;
        string currentName = "My Drive";
        var crumbs = Ui.HStack(4);
        var list = new ListView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, Height = 320 };
        var status = Ui.Footnote("");
        var error = Ui.ErrorText();

        var newFolder = Ui.GhostButton("New folder", "\uE8F4");

        var body = Ui.VStack(10,
            crumbs,
            new Border { Background = Theme.Surface2, BorderBrush = Theme.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = list },
            Ui.Row([], status, [newFolder], 8),
            error);
        body.Width = 460;

        var dialog = Dialogs.Create(root, title, body, actionLabel, "Cancel");

        // The old rows and the error are cleared before the await. current and currentName change
        // only after ListAsync succeeds, so a failed load keeps the previous folder as the result
        // even though the list is empty.
        async Task Go(string? folder)
        {
            status.Text = "Loading…";
            Ui.ShowError(error, null);
            list.Items.Clear();
            try
            {
                var listing = await api.ListAsync(folder);
                current = folder;
                currentName = listing.Folder?.Name ?? "My Drive";
                var folders = listing.Items.Where(n => n.IsFolder).OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

                crumbs.Children.Clear();
                // The root crumb uses an empty id, which the loop turns back into null (My Drive).
                // Server crumbs with empty ids are dropped so the root is not shown twice. The
                // open folder is appended if the trail lacks it. For example, crumbs [root,
                // ("a","Work")] with folder ("b","Reports") give My Drive › Work › Reports.
                var trail = new List<Crumb> { new("", "My Drive") };
                trail.AddRange(listing.Breadcrumbs.Where(b => !string.IsNullOrEmpty(b.Id)));
                if (listing.Folder is not null && trail.All(c => c.Id != listing.Folder.Id))
                {
                    trail.Add(new(listing.Folder.Id, listing.Folder.Name));
                }

                for (int i = 0; i < trail.Count; i++)
                {
                    var crumb = trail[i];
                    if (i > 0)
                    {
                        crumbs.Children.Add(Ui.With(Ui.Icon("\uE76C", 10, Theme.Muted), c => c.VerticalAlignment = VerticalAlignment.Center));
                    }

                    // target is captured per iteration, so each link reopens its own folder.
                    string? target = crumb.Id.Length == 0 ? null : crumb.Id;
                    crumbs.Children.Add(Ui.Link(crumb.Name, (_, _) => Go(target)));
                }

                foreach (var f in folders)
                {
                    // Excluded folders stay visible but dimmed, and the ItemClick handler refuses
                    // to open them.
                    bool disabled = exclude.Contains(f.Id);
                    var cell = Ui.Row([new FileIcon(FileCategory.Other, 26)], Ui.Text(f.Name), [Ui.Icon("\uE76C", 10, Theme.Muted)], 10);
                    cell.Opacity = disabled ? 0.4 : 1;
                    cell.Padding = new Thickness(4, 6, 4, 6);
                    // The Node stored in Tag is what the ItemClick handler reads back to find the
                    // folder id.
                    cell.Tag = f;
                    list.Items.Add(cell);
                }

                status.Text = folders.Count == 0 ? "No folders here" : "";
                dialog.Title = title + " · " + currentName;
            }
            catch (Exception e)
            {
                status.Text = "";
                Ui.ShowError(error, e.Message);
            }
        }

        list.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is FrameworkElement { Tag: Node f } && !exclude.Contains(f.Id))
            {
                _ = Go(f.Id);
            }
        };

        newFolder.Click += async (_, _) =>
        {
            var box = Ui.TextBox("Folder name");
            var ok = Ui.AccentButton("Create", null, true);
            var inline = Ui.Row([], box, [ok], 8);
            // The name row goes just above the error text, which is the last child of body.
            body.Children.Insert(body.Children.Count - 1, inline);
            box.Focus(FocusState.Programmatic);
            ok.Click += async (_, _) =>
            {
                var name = box.Text.Trim();
                // A blank or whitespace-only name is ignored without any message.
                if (name.Length == 0)
                {
                    return;
                }

                try
                {
                    // The folder is created inside the one on screen (null means the root), and
                    // then Go opens it, so confirming picks the new folder. On failure the inline
                    // row stays so the name can be edited and tried again.
                    var made = await api.CreateFolderAsync(name, current);
                    body.Children.Remove(inline);
                    AppModel.Shared.NotifyDriveChanged();
                    await Go(made.Id);
                }
                catch (Exception e)
                {
                    Ui.ShowError(error, e.Message);
                }
            };
            await Task.CompletedTask;
        };

        await Go(current);

        // Only the primary button yields a FolderPick; Cancel or any other close returns null.
        return await Dialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? new FolderPick(current, currentName) : null;
    }
}
