/*
 * Shows content reports in an admin tab, filtered by a three-way status switch, and lets an admin
 * resolve the open ones. Changing the switch or calling Reload clears the list, shows a spinner
 * and fetches reports for the selected status. The spinner is then replaced by cards, an empty
 * state, or a failure view whose retry calls Reload again. Each open report's card has three
 * actions that go through ResolveAsync, which confirms, sends the action, shows a toast and
 * reloads.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using Windows.UI.Text;
using static SeldaRia.UI.Ui;
using static SeldaRia.App.Account.Cards;

namespace SeldaRia.App.Admin;

internal sealed class ReportsTab : AdminTab
{
    /// <summary>
    /// Indexes match the segment labels in _status one to one; reordering either array sends the
    /// wrong status to the server.
    /// </summary>
    private static readonly string[] Statuses = ["open", "removed", "dismissed"];

    private readonly StackPanel _list;
    private readonly Segmented _status = new(["Open", "Removed", "Dismissed"]);

    public ReportsTab()
    {
        Content = ListLayout(_status, out _list);
        _status.SelectionChanged += _ => Reload();
    }

    /// <summary>
    /// A negative Selected value is clamped to index 0, so the query falls back to "open".
    /// </summary>
    private string Status => Statuses[System.Math.Max(0, _status.Selected)];

    public override void Reload()
    {
        // The spinner stays the only child until Show or the failure callback clears the list
        // again.
        _list.Children.Clear();
        _list.Children.Add(AdminPage.Spinner());
        LoadAsync(() => Api.AdminReportsAsync(Status), Show,
            e => { _list.Children.Clear(); _list.Children.Add(AdminPage.Failed(e, Reload)); });
    }

    private void Show(List<AdminReport> rows)
    {
        _list.Children.Clear();
        if (rows.Count == 0)
        {
            _list.Children.Add(Ui.EmptyState("\uE7C1", Status == "open" ? "No open reports." : "Nothing here."));
            return;
        }
        foreach (var r in rows) _list.Children.Add(Card(r));
    }

    private static string ReasonLabel(string reason)
    {
        var s = reason.Replace('_', ' ');
        return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;
    }

    private UIElement Card(AdminReport r)
    {
        var head = HStack(8,
            Ui.With(Text("#" + r.Ticket, 12, weight: SemiBold),
                t => { t.FontFamily = Theme.MonoFont; t.IsTextSelectionEnabled = true; t.VerticalAlignment = VerticalAlignment.Center; }),
            Badge(ReasonLabel(r.Reason), background: Theme.Brush(Theme.DangerColor, .15), foreground: Theme.Danger),
            Ui.With(Text(r.NodeName ?? "Deleted file", 13, weight: Medium),
                t => { t.VerticalAlignment = VerticalAlignment.Center; t.MaxWidth = 360; }));

        // The link is added only when the report carries a share token.
        if (r.ShareToken is { } token) head.Children.Add(Ui.With(
            Link("Open link", (_, _) => Shell.OpenUrl(Api.ShareUrl(token))),
            l => l.VerticalAlignment = VerticalAlignment.Center));

        var body = VStack(8, Row([], head,
            [Ui.With(Caption(Format.Date(r.CreatedAt)), t => t.VerticalAlignment = VerticalAlignment.Center)], 8));
        if (!string.IsNullOrEmpty(r.Claimant)) body.Children.Add(Selectable($"Rights holder: {r.Claimant}"));
        if (!string.IsNullOrEmpty(r.OriginalUrl)) body.Children.Add(Selectable($"Original work: {r.OriginalUrl}"));
        if (!string.IsNullOrEmpty(r.Details)) body.Children.Add(Ui.With(Selectable(r.Details),
            t => t.Foreground = Theme.Brush(Theme.TextColor, .9)));
        // Any source other than "telegram" or "app", including null, is labelled as coming from
        // the website.
        var via = r.Source == "telegram" ? "Via takedown bot" : r.Source == "app" ? "Via app" : "Via website";
        body.Children.Add(Ui.With(Caption($"{via} · Uploader: {r.OwnerEmail ?? "unknown"}" +
            (r.ReporterEmail is { Length: > 0 } rep ? $" · Reporter: {rep}" : ""), null, true),
            t => t.IsTextSelectionEnabled = true));

        // Only open reports get action buttons; removed and dismissed ones are read-only here.
        if (r.Status == "open")
        {
            var actions = HStack(8,
                GhostButton("Dismiss", null, true, async (_, _) => await ResolveAsync(r, "dismiss")),
                DangerButton("Remove file", null, true, async (_, _) => await ResolveAsync(r, "remove")),
                DangerButton("Remove & suspend uploader", null, true, async (_, _) => await ResolveAsync(r, "remove_and_ban")));
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            body.Children.Add(actions);
        }
        return AdminPage.Card(body);
    }

    private static TextBlock Selectable(string text) =>
        Ui.With(Text(text, 13, Regular, Theme.Text, true), t => t.IsTextSelectionEnabled = true);

    private async Task ResolveAsync(AdminReport r, string action)
    {
        var name = r.NodeName ?? "this file";
        // Any action string other than the two removal keys gets the dismiss wording.
        var (title, body, button) = action switch
        {
            "remove" => ("Remove the file?", $"“{name}” is blocked for everyone and its link stops working.", "Remove file"),
            "remove_and_ban" => ("Remove and suspend the uploader?", $"“{name}” is blocked, and {r.OwnerEmail ?? "the uploader"} can't sign in anymore.", "Remove & suspend"),
            _ => ("Dismiss the report?", "Nothing changes for the file. The report moves to Dismissed.", "Dismiss"),
        };
        // The last argument is true for both removal actions and false for dismiss. If the dialog
        // is declined, the method returns before any server call.
        if (!await Dialogs.ConfirmAsync(XamlRoot, title, body, button, action != "dismiss")) return;

        try
        {
            await Api.AdminResolveAsync(r.Id, action);
            // Both removal actions show the same "File removed" toast.
            AdminPage.Toasts?.Show(action == "dismiss" ? "Report dismissed" : "File removed");
        }
        catch (System.Exception e) { AdminPage.Toasts?.Error(e); }
        // Reload runs after success and after failure, so the list is refetched from the server
        // either way.
        Reload();
    }
}
