/*
 * Shows the admin user list and lets an operator grant or clear Premium and suspend or restore
 * accounts. Reload clears the list, shows a spinner and fetches rows for the current search text
 * through LoadAsync. Show then renders each row as a card, or an empty state when nothing matches.
 * Each row's buttons open a dialog, call the admin API, report the outcome in a toast and end with
 * Reload, so the list is fetched again from the server.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.App.Account;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.App.Admin;

/// <summary>Users: search, admin / ban badges, suspend + restore. Suspending asks whether the
/// user's files should be deleted as well.</summary>
internal sealed class UsersTab : AdminTab
{
    /// <summary>
    /// Assigned through the out parameter of ListLayout in the constructor; every state (spinner,
    /// error, rows, empty) replaces its children.
    /// </summary>
    private readonly StackPanel _list;
    private readonly AutoSuggestBox _search = new()
    {
        PlaceholderText = "Search name or email", QueryIcon = new SymbolIcon(Symbol.Find), Width = 360,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    public UsersTab()
    {
        Content = ListLayout(_search, out _list);
        // The list is refreshed only when a query is submitted, not on each keystroke.
        _search.QuerySubmitted += (_, _) => Reload();
        AutomationProperties.SetName(_search, "Search users");
    }

    public override void Reload()
    {
        _list.Children.Clear();
        _list.Children.Add(AdminPage.Spinner());
        // The trimmed text is captured before the async call, so the fetch uses the query as it
        // was when Reload ran.
        var query = _search.Text.Trim();
        // On failure the spinner is replaced by a failed view that is handed Reload, giving the
        // operator a way to retry.
        LoadAsync(() => Api.AdminUsersAsync(query), Show, e => { _list.Children.Clear(); _list.Children.Add(AdminPage.Failed(e, Reload)); });
    }

    private void Show(List<AdminUserRow> rows)
    {
        _list.Children.Clear();
        if (rows.Count == 0)
        {
            _list.Children.Add(Ui.EmptyState("\uE716", "No users found."));
            return;
        }

        foreach (var u in rows) _list.Children.Add(Row(u));
    }

    private UIElement Row(AdminUserRow u)
    {
        var marks = Ui.HStack(6, Ui.Text(u.Name, 13, Ui.SemiBold));
        // Badges follow the name in a fixed order: admin, then suspended, then Premium.
        if (u.Role == "admin") marks.Children.Add(Ui.Badge("admin"));
        if (u.Banned) marks.Children.Add(Ui.Badge("suspended", Theme.Brush(Theme.DangerColor, 0.15), Theme.Danger));
        if (u.Premium) marks.Children.Add(Ui.Badge("Premium", glyph: "\uECA5"));

        var text = Ui.VStack(3, marks,
            Ui.With(Ui.Caption(string.IsNullOrEmpty(u.Email) ? "Telegram account" : u.Email), t => t.IsTextSelectionEnabled = true));
        if (u.Premium) text.Children.Add(Ui.Caption(PremiumLine(u)));
        text.VerticalAlignment = VerticalAlignment.Center;
        // When QuotaBytes is null the second line is left blank instead of showing a limit.
        var storage = Ui.VStack(2, Ui.Text(Format.Size(u.UsedBytes, 1)), Ui.Caption(u.QuotaBytes is { } q ? "of " + Format.Size(q, 0) : ""));
        storage.Width = 110;
        storage.VerticalAlignment = VerticalAlignment.Center;
        var joined = Ui.With(Ui.Caption("Joined " + Format.Day(u.CreatedAt)), t =>
        {
            t.Width = 130; t.VerticalAlignment = VerticalAlignment.Center;
        });
        var actions = Ui.HStack(8);
        actions.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(Ui.GhostButton("Premium…", "\uECA5", true,
            async (_, _) => await PremiumAsync(u)));
        // Admin accounts get only the Premium button, never Suspend or Restore.
        if (u.Role != "admin")
        {
            actions.Children.Add(u.Banned
                ? Ui.GhostButton("Restore", null, true, async (_, _) => await SetBannedAsync(u, false))
                : Cards.DangerButton("Suspend", null, true, async (_, _) => await SetBannedAsync(u, true)));
        }
        return AdminPage.Card(Ui.Row(
            new UIElement[] { Ui.With(new Avatar(u.Name, 34), a => a.VerticalAlignment = VerticalAlignment.Center) }, text,
            new UIElement[] { storage, joined, actions }, 14));
    }

    /// <summary>The premium badge's subtitle: the source and, if it ends, until when.</summary>
    private static string PremiumLine(AdminUserRow u)
    {
        // Any other source value, including null, falls back to the plain word Premium.
        var source = u.PremiumSource switch { "apple" => "Apple", "google" => "Google Play", "admin" => "Granted", _ => "Premium" };
        // For example, source "apple" with an end date gives "Apple · until " plus the formatted
        // day; without an end date it gives just "Apple".
        return u.PremiumUntil is { } until ? $"{source} · until {Format.Day(until)}" : source;
    }

    /// <summary>Grant a user Premium until a chosen date, or revoke an operator grant — store
    /// subscriptions keep their own expiry either way (Api.AdminSetPremiumAsync).</summary>
    private async Task PremiumAsync(AdminUserRow u)
    {
        var date = new CalendarDatePicker
        {
            Date = u.PremiumSource == "admin" && u.PremiumUntil is { } cur ? cur : DateTimeOffset.Now.AddMonths(1),
            MinDate = DateTimeOffset.Now.Date.AddDays(1), PlaceholderText = "Pick a date",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var body = Ui.VStack(12,
            Ui.Footnote(u.Premium
                ? $"Now: {PremiumLine(u)}. A grant gives Premium until the end of the chosen day. Store subscriptions (Apple, Google Play) aren't affected."
                : "Gives Premium until the end of the chosen day (support, testing). Store subscriptions (Apple, Google Play) aren't affected."),
            Ui.Field("Premium until", date));
        body.Width = 400;
        var dlg = Dialogs.Create(XamlRoot, $"Premium for {u.Name}", body, "Grant", "Cancel",
            u.PremiumSource == "admin" ? "Clear grant" : null, false);
        // None (Cancel, or closing the dialog) leaves the account untouched.
        var result = await Dialogs.ShowAsync(dlg);
        if (result == ContentDialogResult.None) return;
        DateTimeOffset? until = null;                                                                 // Secondary = clear the grant
        if (result == ContentDialogResult.Primary)
        {
            // Grant with no date picked does nothing and leaves the account untouched.
            if (date.Date is not { } d) return;
            // A picked day becomes 23:59:59 local time on that day, matching the "until the end of
            // the chosen day" wording.
            var end = d.Date.AddDays(1).AddSeconds(-1);
            // The UTC offset is taken for that end moment, not for now, so a daylight-saving
            // change before the chosen day is respected.
            until = new DateTimeOffset(end, TimeZoneInfo.Local.GetUtcOffset(end));
        }
        try
        {
            await Api.AdminSetPremiumAsync(u.Id, until);
            AdminPage.Toasts?.Show(until is not null ? $"Premium granted until {Format.Day(until.Value)}" : "Premium grant cleared");
            // They're updating their own account right now? Reflect it at once.
            if (AppModel.Shared.User?.Id == u.Id) await AppModel.Shared.RefreshUserAsync();
        }
        catch (Exception ex) { AdminPage.Toasts?.Error(ex); }
        // Reload runs after both success and failure, so the row shows whatever the server now
        // holds.
        Reload();
    }

    private async Task SetBannedAsync(AdminUserRow u, bool banned)
    {
        // Only offer "delete their files" for a suspension.
        var wipeFiles = new CheckBox { Content = Ui.Text("Also delete their files") };
        // Restoring shows no checkbox, so file deletion is never requested when unbanning.
        var body = banned
            ? Ui.VStack(12, Ui.Footnote($"{u.Name} ({u.Email}) is signed out everywhere and can't sign in. Their share links stop working."), wipeFiles)
            : Ui.VStack(12, Ui.Footnote($"{u.Name} can sign in again."));
        body.MaxWidth = 420;
        var dlg = Dialogs.Create(XamlRoot, banned ? "Suspend this user?" : "Restore this user?", body,
            banned ? "Suspend" : "Restore", "Cancel", null, banned);
        if (await Dialogs.ShowAsync(dlg) != ContentDialogResult.Primary) return;

        try
        {
            // IsChecked is nullable, so only an explicit tick counts, and files are wiped only on
            // a suspension.
            await Api.AdminSetBannedAsync(u.Id, banned, banned && wipeFiles.IsChecked == true);
            AdminPage.Toasts?.Show(banned ? "User suspended" : "User restored");
        }
        catch (Exception ex) { AdminPage.Toasts?.Error(ex); }
        // The list is fetched again in every outcome that reaches the API call.
        Reload();
    }
}
