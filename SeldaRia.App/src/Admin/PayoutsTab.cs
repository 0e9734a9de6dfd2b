/*
 * Shows an admin list of withdrawal requests filtered by a three-way status selector, and lets the
 * admin settle pending ones. Changing the selector calls Reload, which shows a spinner, fetches
 * rows for the chosen status and passes them to Show, or replaces the list with a failure card
 * whose retry calls Reload again. Show builds one card per row through Row. Pending rows get
 * Reject and Mark as paid buttons that run ActAsync, which prompts for a note, calls the server,
 * shows a toast and reloads.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.App.Admin;

/// <summary>
/// Withdrawals users have requested. A pending one is sent to the user's own account, then resolved here.
/// The amount has already been reserved out of their available balance.
/// </summary>
internal sealed class PayoutsTab : AdminTab
{
    /// <summary>
    /// Index-aligned with the Segmented labels below: Status turns the selected index into the
    /// server filter string, so both arrays must keep the same order and length.
    /// </summary>
    private static readonly string[] Statuses = { "pending", "paid", "rejected" };

    private readonly StackPanel _list;
    private readonly Segmented _status = new(new[] { "Pending", "Paid", "Rejected" });

    public PayoutsTab()
    {
        Content = ListLayout(_status, out _list);
        _status.SelectionChanged += _ => Reload();
    }

    /// <summary>
    /// A negative Selected such as -1 is clamped to index 0, so the filter falls back to "pending"
    /// instead of throwing.
    /// </summary>
    private string Status => Statuses[Math.Max(0, _status.Selected)];

    public override void Reload()
    {
        _list.Children.Clear();
        _list.Children.Add(AdminPage.Spinner());
        // Status is read when the request starts, so switching tabs again simply triggers another
        // Reload for the new filter.
        LoadAsync(() => Api.AdminWithdrawalsAsync(Status), Show, e =>
        {
            _list.Children.Clear();
            _list.Children.Add(AdminPage.Failed(e, Reload));
        });
    }

    private void Show(List<AdminWithdrawal> rows)
    {
        _list.Children.Clear();
        if (rows.Count == 0)
        {
            // Only the pending filter gets the specific "waiting" wording; paid and rejected share
            // a generic message.
            _list.Children.Add(Ui.EmptyState("\uE73E", Status == "pending" ? "No payouts waiting." : "Nothing here."));
            return;
        }

        foreach (var w in rows) _list.Children.Add(Row(w));
    }

    private UIElement Row(AdminWithdrawal w)
    {
        // Heading and accent feed only the badge of settled rows; the "Processing" fallback also
        // catches any unrecognised status.
        var (heading, accent) = w.Status switch
        {
            "paid" => ("Paid", Theme.Good),
            "rejected" => ("Rejected", Theme.Danger),
            _ => ("Processing", Theme.Star),
        };

        var currency = AdminPage.Currency;
        var account = Ui.VStack(3,
            Ui.Text(w.UserName, 13, Ui.SemiBold),
            Ui.With(Ui.Caption(w.UserEmail), t => t.IsTextSelectionEnabled = true));
        account.Width = 210;

        var amount = Ui.With(Ui.Text(Format.Money(w.Amount, currency), 15, Ui.Bold), t => t.Width = 110);

        // A row without payout details shows a dash as its label and an empty detail line.
        var (label, detail) = w.Payout?.Display ?? ("—", "");
        var destination = Ui.VStack(3,
            Ui.Caption(label),
            Ui.With(Ui.Text(detail, 12, Ui.Regular, Theme.Text, wrap: true), t =>
            {
                t.FontFamily = Theme.MonoFont;
                t.IsTextSelectionEnabled = true;
            }));

        var state = Ui.VStack(6, Ui.With(Ui.Caption(Format.Date(w.CreatedAt)), t => t.HorizontalAlignment = HorizontalAlignment.Right));
        state.HorizontalAlignment = HorizontalAlignment.Right;
        if (w.Status == "pending")
        {
            var reject = Account.Cards.DangerButton("Reject", onClick: async (_, _) => await ActAsync(w, false));
            var pay = Ui.AccentButton("Mark as paid", onClick: async (_, _) => await ActAsync(w, true));
            state.Children.Add(Ui.HStack(8, reject, pay));
        }
        else
        {
            state.Children.Add(Ui.With(Ui.Badge(heading, Theme.Brush(accent.Color, 0.15), accent), b => b.HorizontalAlignment = HorizontalAlignment.Right));
            if (!string.IsNullOrEmpty(w.Note))
                state.Children.Add(Ui.With(Ui.Caption(w.Note, wrap: true), t =>
                {
                    t.IsTextSelectionEnabled = true;
                    t.MaxWidth = 260;
                    t.TextAlignment = TextAlignment.Right;
                }));
        }

        return AdminPage.Card(Ui.Row(new UIElement[] { account, amount }, destination, new UIElement[] { state }));
    }

    /// <summary>
    /// Asks for the payment reference (when paying) or the reason (when rejecting), then hits the server. The
    /// reference is what lands in the user's payout detail, so it should be the UTR / transaction id.
    /// </summary>
    private async Task ActAsync(AdminWithdrawal w, bool pay)
    {
        var note = await SeldaRia.UI.Dialogs.PromptAsync(
            XamlRoot,
            pay ? "Mark as paid" : "Reject withdrawal",
            pay ? "Payment reference (UTR / transaction id)" : "Reason (shown to the user)",
            primary: pay ? "Mark as paid" : "Reject",
            message: pay
                ? $"Send {Format.Money(w.Amount, AdminPage.Currency)} to {w.UserName} first, then record the reference here."
                : "The amount goes back to the user's available balance.");
        // A null note means the prompt was dismissed: nothing is sent and the list is not
        // reloaded.
        if (note is null) return;

        try
        {
            if (pay) await Api.AdminPayAsync(w.Id, note);
            else await Api.AdminRejectAsync(w.Id, note);
            AdminPage.Toasts?.Show(pay ? "Marked as paid" : "Withdrawal rejected");
        }
        catch (Exception e)
        {
            AdminPage.Toasts?.Error(e);
        }

        // Reload runs after both success and failure, so the list re-reads server state either
        // way; after a successful action the row leaves the pending view.
        Reload();
    }
}
