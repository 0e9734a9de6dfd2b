/*
 * Builds the Drive area's modal dialogs: a name prompt that checks its input before passing it to
 * the caller's submit callback, a keyboard-shortcut reference built from a static table, and a
 * storage-full notice. Each dialog is made with Dialogs.Create; the name prompt runs through
 * Dialogs.RunAsync with its error text block, and the others through Dialogs.ShowAsync. The
 * storage notice reads the shared app model's current user and, for accounts without premium, can
 * open the premium dialog and then reload that user.
 */
using SeldaRia.App.Premium;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace SeldaRia.App.Drive;

public static class DriveDialogs
{
    /// <summary>
    /// Submit receives the trimmed name only after it passes the checks in the RunAsync callback; a
    /// failed check is thrown as an ApiException instead of calling submit.
    /// </summary>
    public static Task<bool> NameAsync(XamlRoot root, string title, string action, string initial, bool selectStem,
        Func<string, Task> submit)
    {
        var box = Ui.TextBox("Name", initial);
        box.MinWidth = 380;
        box.MaxLength = 255;
        var error = Ui.ErrorText();
        var dialog = Dialogs.Create(root, title, Ui.VStack(10, box, error), action);
        // With an empty or whitespace-only initial name, such as a new folder prompt, the primary
        // button starts disabled.
        dialog.IsPrimaryButtonEnabled = initial.Trim().Length > 0;
        box.TextChanged += (_, _) =>
        {
            dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
            // Each edit clears any message left by an earlier failed submit.
            Ui.ShowError(error, null);
        };
        box.Loaded += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            // Example: "report.pdf" gives dot 6, so "report" is selected and the extension kept;
            // ".env" gives dot 0 and "notes" gives -1, so both select the whole text.
            var dot = initial.LastIndexOf('.');
            if (selectStem && dot > 0) box.Select(0, dot);
            else box.SelectAll();
        };
        return Dialogs.RunAsync(dialog, async () =>
        {
            var name = box.Text.Trim();
            // The button state only guards the UI, so blank input is checked again here.
            if (name.Length == 0)
                throw new ApiException(0, "Enter a name.");
            // Rejects the "." and ".." path names as well as any name holding a forward or back
            // slash.
            if (name is "." or ".." || name.Contains('/') || name.Contains('\\'))
                throw new ApiException(0, "Names can't contain / or \\.");
            await submit(name);
        }, error);
    }

    /// <summary>
    /// Each pair is the keys text and what it does, shown as rows in this order; the table only
    /// feeds the help dialog.
    /// </summary>
    static readonly (string Keys, string Action)[] Shortcuts =
    [
        ("Enter  ·  Double-click", "Open the selected item"),
        ("Ctrl + click", "Select or deselect an item"),
        ("Shift + click  ·  Shift + arrows", "Select a range"),
        ("Ctrl + A", "Select everything"),
        ("Esc", "Clear the selection"),
        ("F2", "Rename"),
        ("Delete", "Move to the trash"),
        ("Delete  ·  Shift + Delete", "Delete forever (in the trash)"),
        ("Ctrl + D", "Download"),
        ("Ctrl + X, then Ctrl + V", "Move items to another folder"),
        ("Ctrl + V", "Upload files copied in Explorer"),
        ("Shift + F10  ·  Menu key", "Actions for the selection"),
        ("Alt + Enter", "Show or hide details"),
        ("Backspace  ·  Alt + Up", "Go to the parent folder"),
        ("Alt + Left  ·  Alt + Right", "Back / forward"),
        ("F5", "Refresh"),
        ("Ctrl + F", "Search"),
        ("Ctrl + Shift + N", "New folder"),
        ("Ctrl + U", "Upload files"),
        ("Ctrl + L", "Open a shared link"),
        ("Ctrl + 1 … 5", "My Drive, Recent, Starred, Shared, Trash"),
        ("Drag onto a folder", "Move items into it"),
        ("Drag files from Explorer", "Upload them here"),
        ("?", "Show these shortcuts"),
    ];

    public static Task ShortcutsAsync(XamlRoot root)
    {
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Every entry gets its own auto-height row: the action text sits in the star-width left
        // column, and the key chip is right-aligned in the auto-width right column.
        for (var i = 0; i < Shortcuts.Length; i++)
        {
            var (keys, action) = Shortcuts[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = Ui.Text(action).With(t =>
            {
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Margin = new Thickness(0, 6, 0, 6);
            });
            var chip = new Border
            {
                Background = Theme.Surface2,
                BorderBrush = Theme.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = Ui.Text(keys, 12, Ui.Medium),
            };
            Grid.SetRow(label, i);
            Grid.SetRow(chip, i);
            Grid.SetColumn(chip, 1);
            grid.Children.Add(label);
            grid.Children.Add(chip);
        }

        // The height cap of 460 makes the list scroll inside the dialog; the dialog has no primary
        // button, only Close.
        var content = new ScrollViewer { Content = grid, MaxHeight = 460, Width = 480, Padding = new Thickness(0, 0, 12, 0) };
        return Dialogs.ShowAsync(Dialogs.Create(root, "Keyboard shortcuts", content, null, "Close"));
    }

    // ---- quota -------------------------------------------------------

    /// Whether an error is the server refusing a write that would pass the storage limit.
    public static bool IsQuotaError(Exception e) => e is ApiException { Code: "quota_exceeded" } or ApiException { Status: 413 };

    /// Why the account can't take more -- and what to do about it.
    public static async Task QuotaAsync(XamlRoot root, long? needed = null)
    {
        var user = AppModel.Shared.User;
        // Space left is clamped at zero, so an account already over its limit shows 0 instead of a
        // negative size; a missing user also counts as 0.
        var left = user is null ? 0 : Math.Max(0, user.QuotaBytes - user.UsedBytes);
        // Example: needed 5 MB with 2 MB left reads "This needs 5 MB, and you have 2 MB left." in
        // Format.Size's output.
        var detail = needed is { } n
            ? $"This needs {Format.Size(n, 1)}, and you have {Format.Size(left, 1)} left."
            : $"Your SeldaRia storage is full ({Format.Size(left, 1)} left).";
        var message = detail + (user?.IsPremium == true
            ? " Free up space by deleting files and emptying the trash."
            : " SeldaRia Premium gives you more storage. You can also free up space by deleting files and emptying the trash.");

        // A null user also counts as not premium, because null?.IsPremium is null, which is not
        // true.
        var upgrade = user?.IsPremium != true;
        var dialog = Dialogs.Create(root, "Not enough storage", message, upgrade ? "See Premium" : null,
            upgrade ? "Not now" : "OK");
        // Only the primary button, which exists just for non-premium users, opens the premium
        // dialog; afterwards the shared user is reloaded.
        if (await Dialogs.ShowAsync(dialog) == ContentDialogResult.Primary)
        {
            await PremiumDialog.ShowAsync(root);
            await AppModel.Shared.RefreshUserAsync();
        }
    }
}
