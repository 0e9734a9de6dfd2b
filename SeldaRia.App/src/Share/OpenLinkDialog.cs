/*
 * Shows a dialog where the user pastes a share link or code, checks it when they press Open, and
 * then opens it. A static flag means only one dialog runs at a time, and the flag is cleared even
 * if the dialog throws. Open stays disabled until the text is non-blank. The click handler records
 * a value that TelegramCode accepts, or a parsed ShareRoute, and keeps the dialog open with an
 * error when neither works. The recorded value is acted on only after a Primary result.
 */
using System;
using System.Threading.Tasks;
using Core = SeldaRia.Core;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.App.Share;

/// <summary>
/// Paste a share link to open it. Anyone can open anyone's link — there's nothing
/// here to check — so this is deliberately just a text box and a validation pass.
/// </summary>
public static class OpenLinkDialog
{
    private static bool _open;

    public static async Task ShowAsync(XamlRoot root)
    {
        // A second call while the dialog is showing returns at once.
        if (root is null || _open) return;
        _open = true;
        try { await ShowCoreAsync(root); }
        catch (Exception error) { Core.Util.Log.Error("share", "open link dialog", error); }
        finally { _open = false; }
    }

    private static async Task ShowCoreAsync(XamlRoot root)
    {
        var input = Ui.TextBox("https://share.example/s/…", "");
        input.MinWidth = 420;
        AutomationProperties.SetName(input, "Shared link");
        var error = Ui.ErrorText();

        var panel = Ui.VStack(10, Ui.Footnote("Paste a SeldaRia share link, or the code at the end of one.", null, true), input, error);

        var dialog = Dialogs.Create(root, "Open shared link", panel, "Open");
        dialog.IsPrimaryButtonEnabled = false;

        input.TextChanged += (_, _) =>
        {
            // Editing clears any earlier error and enables Open only for non-blank text.
            dialog.IsPrimaryButtonEnabled = input.Text.Trim().Length > 0;
            Ui.ShowError(error, null);
        };
        input.Loaded += (_, _) => { input.Focus(FocusState.Programmatic); input.SelectAll(); };

        Core.Util.ShareRoute? route = null;
        string? telegramLink = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            string value = input.Text.Trim();

            // A value TelegramCode accepts lets the dialog close and is later passed to
            // Activation.OpenLink.
            if (Core.Util.ShareRoute.TelegramCode(value) != null)
            {
                telegramLink = value;
                return;
            }

            route = Core.Util.ShareRoute.Parse(value);
            if (route is null)
            {
                Ui.ShowError(error, "That isn't a SeldaRia share link. Share links look like https://share.example/s/…");
                args.Cancel = true;
            }
        };

        // Pre-fill from the clipboard so the common case (they just copied the link) is one paste away.
        string? clipboard = await ClipboardLinkAsync();
        if (clipboard is not null) input.Text = clipboard;

        // Cancelling leaves both recorded values unused.
        if (await Dialogs.ShowAsync(dialog) != ContentDialogResult.Primary) return;

        if (telegramLink != null) Activation.OpenLink(telegramLink);
        else if (route != null) ShareWindow.Open(route);
    }

    /// <summary>A share link sitting on the clipboard, or null.</summary>
    private static async Task<string?> ClipboardLinkAsync()
    {
        try
        {
            var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (content is null || !content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                return null;
            string? text = (await content.GetTextAsync())?.Trim();
            // Empty text, or text over 2048 characters, is ignored. Other text must contain "://"
            // or be at least 16 characters long, and must parse as a route. For example, a
            // 10-character word without "://" is rejected before Parse runs.
            if (string.IsNullOrEmpty(text) || text.Length > 2048) return null;
            bool looksLikeALink = text.Contains("://") || text.Length >= 16;
            return looksLikeALink && Core.Util.ShareRoute.Parse(text) != null ? text : null;
        }
        catch (Exception error) { Core.Util.Log.Warn("share", $"clipboard: {error.Message}"); return null; }
    }
}
