/*
 * Shows a dialog that merges the Telegram bot chat named by a claim code into the signed-in
 * account. The dialog opens with a spinner and a disabled primary button while LoadAsync fetches a
 * preview in the background. The button is enabled only once the preview is rendered, so the user
 * can't confirm before seeing what will move. Clicking it calls the claim API, swaps in the
 * returned user and switches the body to a confirmation through Done. The shared done flag is read
 * after the dialog closes to decide whether to navigate to the drive.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.App.Account;

/// <summary>
/// Claiming a telegram:… code: become the account the bot chat belongs to, after seeing exactly
/// what's about to be merged in.
/// </summary>
public static class TelegramClaim
{
    public static async Task ShowAsync(XamlRoot root, string code)
    {
        var model = AppModel.Shared;
        // With no signed-in user there is no account to merge into, so no dialog is shown.
        if (model.User == null) return;

        var body = Ui.VStack(14);
        body.Width = 420;
        body.Children.Add(Ui.With(Ui.Loading(), g => g.MinHeight = 120));

        var dialog = Dialogs.Create(root, "Connect Telegram", body, "Connect Telegram", "Cancel", null, destructive: false);
        dialog.IsPrimaryButtonEnabled = false;
        var error = Ui.ErrorText();

        var done = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Once the claim has succeeded, any further click does nothing.
            if (done) return;
            args.Cancel = true;                                   // we decide when it closes
            // The deferral holds the dialog while the claim runs. It is completed in finally on
            // every path so the dialog is never left waiting.
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            Ui.ShowError(error, null);
            try
            {
                var user = await model.Api.TelegramClaimAsync(code);
                model.SetUser(user);
                model.NotifyDriveChanged();
                Done();
            }
            catch (ApiException e)
            {
                // A 409 with no server message gets the payout-conflict text. Any other
                // ApiException shows the server's own message.
                Ui.ShowError(error, e.Status == 409 && string.IsNullOrEmpty(e.Message)
                    ? "Both accounts have a payout waiting. Try again once one of them has been paid."
                    : e.Message);
                dialog.IsPrimaryButtonEnabled = true;
            }
            catch (Exception e)
            {
                Log.Warn("telegram", $"claim: {e.Message}");
                Ui.ShowError(error, "Couldn't connect. Please try again.");
                dialog.IsPrimaryButtonEnabled = true;
            }
            finally { deferral.Complete(); }
        };

        void Done()
        {
            done = true;
            body.Children.Clear();
            body.Children.Add(Ui.Label("You're connected", "\uE73E", Theme.Good, 15, Ui.SemiBold));
            body.Children.Add(Ui.Body(
                $"Telegram and {Who(model.User)} are now one account. Keep sending files to the bot — they'll show up in your drive.",
                true));
            dialog.PrimaryButtonText = "";                        // take the button away: this is just acknowledgement
            dialog.CloseButtonText = "Open my drive";
            dialog.DefaultButton = ContentDialogButton.Close;
        }

        // The preview is the consent.
        async Task LoadAsync()
        {
            try
            {
                var preview = await model.Api.TelegramClaimPreviewAsync(code);
                // If this account has already claimed the code, the dialog skips straight to the
                // connected state.
                if (preview.AlreadyConnected) { Done(); return; }

                body.Children.Clear();
                body.Children.Add(Ui.Headline("Connect Telegram to this account?"));

                var rows = new InfoRows();
                rows.Add("Telegram", string.IsNullOrEmpty(preview.TelegramUsername)
                    ? preview.Name : $"{preview.Name} (@{preview.TelegramUsername})");
                rows.Add("SeldaRia", Who(model.User!));
                rows.Add("Videos & files", $"{Format.Number(preview.Files)} will move");

                body.Children.Add(Ui.With(Ui.Panel(rows, 14, 10), p => p.Background = Theme.Surface2));

                body.Children.Add(Ui.Text(
                    $"This can't be undone. Your Telegram chat will then sign in as {Who(model.User!)}.",
                    13, Ui.Regular, Theme.Star, wrap: true));
                // The shared error text sits below the preview so claim failures appear in place.
                body.Children.Add(error);
                dialog.IsPrimaryButtonEnabled = true;
            }
            catch (Exception e)
            {
                body.Children.Clear();
                body.Children.Add(Ui.Label("This link has expired", "\uE823", Theme.Text, 15, Ui.SemiBold));
                // The server's message is shown unless it is empty or the status is 404. Those
                // cases get the advice to fetch a new link.
                body.Children.Add(Ui.Footnote(
                    e is ApiException { Message.Length: > 0, Status: not 404 } x
                        ? x.Message : "Get a new link from the Telegram bot.", wrap: true));
                dialog.PrimaryButtonText = "";
                dialog.CloseButtonText = "Close";
            }
        }

        // This is not awaited, so the preview fills in while the dialog is already showing.
        _ = LoadAsync();
        await Dialogs.ShowAsync(dialog);
        if (done) model.Navigate(Route.Root);                     // open the merged account's drive
    }

    /// <summary>
    /// Prefers a non-empty email, then the name, and uses a generic phrase when user is null.
    /// </summary>
    static string Who(User? user) => user?.Email is { Length: > 0 } ? user.Email : user != null ? user.Name : "this account";
}
