using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.App.Share;

/// <summary>
/// Report a link. Choosing the copyright reason turns the form into a copyright notice that asks
/// for the rights holder, the original work, a contact email, the statements and a signature.
/// </summary>
internal static class ShareReportDialog
{
    public static async Task ShowAsync(XamlRoot root, string link, bool copyright = false)
    {
        SeldaRia.Core.Api.ApiClient api = AppModel.Shared.Api;
        // The link box starts filled with the given link, which the user may still edit before
        // validation parses it.
        var linkBox = Ui.TextBox("https://share.example/s/…", link);

        var reasons = new ComboBox { PlaceholderText = "Choose a reason", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 40 };
        // Items are added in the order of ReportReasons.All, so a combo box index maps straight
        // back into that array; ApplyMode and Picked both rely on this.
        foreach (var reason in SeldaRia.Core.Api.ReportReasons.All) reasons.Items.Add(SeldaRia.Core.Api.ReportReasons.Label(reason));
        if (copyright) reasons.SelectedIndex = Array.IndexOf(SeldaRia.Core.Api.ReportReasons.All, ReportReason.Copyright);

        var rightsHolder = Ui.TextBox("Name of the person or company that owns the work");
        var isAgent = Check("I'm acting for the rights holder");
        var agentName = Ui.TextBox("Your name and authority");
        var agentField = Field(StatementLabel("Your name"), agentName);
        // The agent name field stays hidden until the agent box is checked, and hides again when
        // it is unchecked.
        agentField.Visibility = Visibility.Collapsed;
        isAgent.Checked += (_, _) => agentField.Visibility = Visibility.Visible;
        isAgent.Unchecked += (_, _) => agentField.Visibility = Visibility.Collapsed;
        var originalWork = Ui.TextBox("A link to the original work, or a description of it");
        var phone = Ui.TextBox("Optional");

        var goodFaith = Check("I have a good-faith belief that this use isn't authorised by the copyright owner, its agent, or the law.");
        var accurate = Check("The information in this notice is accurate, and under penalty of perjury I'm the owner or authorised to act for them.");
        var signature = Ui.TextBox("Your full legal name");

        var copyrightPanel = Ui.VStack(12, [
            Ui.Footnote("A copyright notice needs the details below. Knowingly false notices can have legal consequences. The uploader may receive a copy and can send a counter-notice."),
            Field(StatementLabel("Rights holder"), rightsHolder), isAgent, agentField,
            Field(StatementLabel("Original work"), originalWork), Field(StatementLabel("Phone"), phone),
            Ui.SectionLabel("Statements"),
            goodFaith, accurate,
            Field(StatementLabel("Signature"), signature),
        ]);

        var detailsLabel = StatementLabel("What's wrong? (optional)");
        var details = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 84, CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 12, 8) };
        var emailLabel = StatementLabel("Your email (optional)");
        var email = Ui.TextBox("you@example.com");
        var error = Ui.ErrorText();

        var content = Ui.VStack(14,
            Field(StatementLabel("SeldaRia share link"), linkBox),
            Field(StatementLabel("Reason"), reasons),
            copyrightPanel,
            Field(detailsLabel, details),
            Field(emailLabel, email),
            error);
        content.Width = 460;

        var dialog = SeldaRia.UI.Dialogs.Create(root, "Report this link", content, "Send report", "Cancel");

        // Switches every mode-dependent label between report and notice wording, and clears any
        // error so a message from the other mode does not linger.
        void ApplyMode()
        {
            bool dmca = reasons.SelectedIndex >= 0 && SeldaRia.Core.Api.ReportReasons.All[reasons.SelectedIndex] == ReportReason.Copyright;
            Ui.SetVisible(copyrightPanel, dmca);
            dialog.Title = dmca ? "Copyright notice" : "Report this link";
            dialog.PrimaryButtonText = dmca ? "Send notice" : "Send report";
            detailsLabel.Text = dmca ? "Anything else (optional)" : "What's wrong? (optional)";
            emailLabel.Text = dmca ? "Contact email" : "Your email (optional)";
            Ui.ShowError(error, null);
        }

        reasons.SelectionChanged += (_, _) => ApplyMode();
        // Runs once before showing, because the preselection above happened before the
        // SelectionChanged handler was attached.
        ApplyMode();

        ReportReason? Picked()
            => reasons.SelectedIndex >= 0 ? SeldaRia.Core.Api.ReportReasons.All[reasons.SelectedIndex] : null;
        bool IsCopyright() => Picked() == ReportReason.Copyright;

        string? Validate()
        {
            if (SeldaRia.Core.Util.ShareRoute.Parse(linkBox.Text) is null) return "Enter the SeldaRia share link you're reporting.";
            if (Picked() is not ReportReason reason) return "Choose a reason.";

            var contact = email.Text.Trim();
            if (contact.Length > 0 && !LooksLikeEmail(contact)) return "Check the email address.";
            if (reason != ReportReason.Copyright) return null;

            if (rightsHolder.Text.Trim().Length == 0) return "Enter the rights holder.";
            if (isAgent.IsChecked == true && agentName.Text.Trim().Length == 0)
                return "Enter your name and your authority to act for the rights holder.";
            if (originalWork.Text.Trim().Length == 0) return "Describe or link the original work.";
            if (!LooksLikeEmail(contact)) return "Enter an email address so we can reach you about this notice.";
            if (goodFaith.IsChecked != true || accurate.IsChecked != true)
                return "Confirm both statements to send a copyright notice.";
            if (signature.Text.Trim().Length == 0) return "Sign with your full legal name.";
            return null;
        }

        // The written record of the notice, sent as the report's message.
        string CopyrightRecord()
        {
            var record = new System.Text.StringBuilder();
            record.AppendLine("COPYRIGHT NOTICE (sent from the SeldaRia Windows app)");
            record.AppendLine($"Rights holder: {rightsHolder.Text.Trim()}");
            if (isAgent.IsChecked == true) record.AppendLine($"Submitted by agent: {agentName.Text.Trim()}");
            record.AppendLine($"Original work: {originalWork.Text.Trim()}");
            if (details.Text.Trim().Length > 0) record.AppendLine($"Details: {details.Text.Trim()}");
            record.AppendLine("Contact: " + email.Text.Trim() + (phone.Text.Trim().Length > 0 ? ", " + phone.Text.Trim() : ""));
            record.AppendLine("Good-faith statement: confirmed");
            record.AppendLine("Accuracy and authority (under penalty of perjury): confirmed");
            record.AppendLine($"Signature: {signature.Text.Trim()}");
            // The timestamp is local time in the user's culture, using the full date and short
            // time pattern.
            record.Append($"Date: {DateTimeOffset.Now.ToString("f", System.Globalization.CultureInfo.CurrentCulture)}");
            return record.ToString();
        }

        // Set only after a successful send, so null once the dialog closes means it was cancelled
        // or sending failed.
        string? ticket = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var problem = Validate();
            // Setting Cancel keeps the dialog open so the user can correct the field named in the
            // error.
            if (problem is not null) { Ui.ShowError(error, problem); args.Cancel = true; return; }

            // The deferral delays the close until the request finishes. Disabling the button stops
            // a second submit meanwhile, and the finally block re-enables it and completes the
            // deferral on both success and failure.
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            Ui.ShowError(error, null);
            try
            {
                // The null-forgiving operators rely on Validate having just passed for the same
                // link text and selection.
                var route = SeldaRia.Core.Util.ShareRoute.Parse(linkBox.Text)!;
                var reason = Picked()!.Value;
                var contact = email.Text.Trim();
                var created = reason == ReportReason.Copyright
                    ? await api.ReportAsync(route.Token, route.Item, reason, CopyrightRecord(), contact, rightsHolder.Text.Trim(), originalWork.Text.Trim())
                    : await api.ReportAsync(route.Token, route.Item, reason, details.Text.Trim(), contact, null, null);
                ticket = created.Ticket;
            }
            catch (Exception ex) { Ui.ShowError(error, ex is ApiException ? ex.Message : "Couldn't send it. " + ex.Message); args.Cancel = true; }
            finally { dialog.IsPrimaryButtonEnabled = true; deferral.Complete(); }
        };

        await SeldaRia.UI.Dialogs.ShowAsync(dialog);
        // Without a ticket there is nothing to confirm, so no alert is shown.
        if (ticket is null) return;
        // The selection still holds the reason that was sent, since the dialog has closed and
        // cannot be changed any more.
        if (IsCopyright())
            await SeldaRia.UI.Dialogs.AlertAsync(root, "Notice received", $"Your ticket is {ticket}. Our moderators review every notice, and we'll email you at {email.Text.Trim()}.");
        else
            await SeldaRia.UI.Dialogs.AlertAsync(root, "Report sent", "Your ticket is " + ticket + ". Our moderators review every report.");
    }

    private static bool LooksLikeEmail(string s)
    {
        int at = s.IndexOf('@');
        return at > 0 && at < s.Length - 3 && s.IndexOf('.', at) > at + 1 && !s.Contains(' ');
    }

    internal static TextBlock StatementLabel(string text)
        => Ui.Text(text, 13, Ui.Medium, Theme.Muted, false);

    internal static StackPanel Field(TextBlock label, Control input)
        => Ui.VStack(6, label, input);

    /// <summary>
    /// The text is capped at 420 so long statements wrap inside the 460-wide content.
    /// </summary>
    internal static CheckBox Check(string text) => new()
    {
        Content = Ui.With(Ui.Text(text, 13, Ui.Regular, Theme.Text, true), t => t.MaxWidth = 420)
    };
}
