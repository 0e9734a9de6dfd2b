using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SeldaRia.App.Premium;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.App.Account;

/// <summary>
/// The account page: profile, Premium, the Telegram bot link, sync, legal and help links, and account deletion.
/// </summary>
public sealed class AccountPage : UserControl, IRefreshable
{
    /// <summary>
    /// Pending link from ConnectAsync. It is non-null only while the page is waiting for the bot,
    /// and is cleared once the user is linked, the poll times out, or Disconnect runs.
    /// </summary>
    TelegramLink _link;
    /// <summary>
    /// Set across the awaited link and unlink calls. Update may rebuild the Telegram section during
    /// such a call, and the new buttons read this flag so they come up disabled.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Source for the running poll, or null. PollAsync compares its own token with this one to tell
    /// whether it is still the current poll.
    /// </summary>
    CancellationTokenSource _poll;

    readonly AppModel _model = AppModel.Shared;
    readonly StackPanel _root = Ui.VStack(22);
    readonly StackPanel _profile = Ui.VStack(0);
    readonly StackPanel _premium = Ui.VStack(14);
    readonly StackPanel _telegram = Ui.VStack(12);
    readonly TextBlock _telegramError = Ui.ErrorText();

    /// <summary>
    /// Only _profile, _premium and _telegram are rebuilt later by Update. The sync, help and delete
    /// cards are built once here and never change.
    /// </summary>
    public AccountPage()
    {
        _root.Children.Add(Cards.PageHeader("Account", "Your SeldaRia account, Premium and the Telegram bot."));
        _root.Children.Add(Cards.Card("Account", _profile, 0, null));
        _root.Children.Add(Cards.Card("SeldaRia Premium", _premium, 18, null));
        _root.Children.Add(Cards.Card("Telegram bot", _telegram, 18, null));
        _root.Children.Add(SyncCard());
        _root.Children.Add(Cards.Card("Legal & help", HelpRows(), 0, null));
        _root.Children.Add(DeleteCard());
        Content = Ui.Page(_root, 780, 28);

        // The handler is attached while the page is loaded and detached on unload. This keeps the
        // shared model from holding and invoking this page while it is off screen.
        Loaded += (_, _) =>
        {
            _model.PropertyChanged += OnModelChanged;
            Update();
        };
        Unloaded += (_, _) =>
        {
            _model.PropertyChanged -= OnModelChanged;
            // Leaving the page also ends any wait for the bot. StopPolling clears _poll, so
            // PollAsync then keeps _link instead of discarding it.
            StopPolling();
        };

        Update();
        _ = _model.RefreshUserAsync();
    }

    /// <summary>
    /// Besides the user, this reloads the config when it is missing, because the bot name shown in
    /// the Telegram card comes from Config.
    /// </summary>
    public void Refresh()
    {
        Update();
        _ = _model.RefreshUserAsync();
        if (_model.Config == null) _ = _model.LoadConfigAsync();
    }

    void OnModelChanged(object sender, PropertyChangedEventArgs e)
    {
        // Other property names are ignored, so unrelated model changes do not rebuild the
        // sections.
        if (e.PropertyName is "User" or "Config") Update();
    }

    void Update()
    {
        var user = _model.User;
        // Nothing is drawn until a user is known. Any later User change arrives through
        // OnModelChanged and fills the sections then.
        if (user == null) return;

        // Once the server reports the account as linked, the pending code is useless. Dropping it
        // and stopping the poll lets UpdateTelegram take the connected branch.
        if (user.TelegramLinked.GetValueOrDefault() && _link != null)
        {
            _link = null;
            StopPolling();
        }

        UpdateProfile(user);
        UpdatePremium(user);
        UpdateTelegram(user);
    }

    void UpdateProfile(User user)
    {
        _profile.Children.Clear();

        var nameRow = Ui.HStack(8, Ui.Text(user.Name, 18, Ui.SemiBold, null, false));
        if (user.IsPremium) nameRow.Children.Add(Ui.Badge("Premium", null, null, "\uECA5"));
        if (user.IsAdmin) nameRow.Children.Add(Ui.Badge("Admin", Theme.Surface2, Theme.Muted, null));

        var identity = Ui.VStack(2, nameRow, Ui.Footnote(user.DisplayEmail, null, false));
        identity.VerticalAlignment = VerticalAlignment.Center;

        var signOut = Ui.GhostButton("Sign out", "\uF3B1", true, (_, _) => SignOut(), null);
        signOut.VerticalAlignment = VerticalAlignment.Center;

        var header = Ui.Row(new UIElement[] { new Avatar(user.Name, 56) }, identity, new UIElement[] { signOut }, 16);
        header.Padding = new Thickness(18);

        _profile.Children.Add(header);
        _profile.Children.Add(Ui.Divider(false));
        // An account with no email is shown as a Telegram account.
        _profile.Children.Add(Cards.Row("Email", string.IsNullOrEmpty(user.Email) ? "Telegram account" : user.Email));
        _profile.Children.Add(Ui.Divider(false));
        _profile.Children.Add(Cards.Row("Storage", Format.Size(user.UsedBytes, 1) + " of " + Format.Size(user.QuotaBytes, 0)));
        _profile.Children.Add(Ui.Divider(false));
        // Only an explicit false counts as having no password. For example, HasPassword false with
        // an empty Email shows "Telegram", and false with an Email shows "Google". Any other value
        // shows "Email and password".
        _profile.Children.Add(Cards.Row("Sign-in", user.HasPassword == false
            ? (string.IsNullOrEmpty(user.Email) ? "Telegram" : "Google")
            : "Email and password"));
    }

    async void SignOut()
    {
        // The confirmation appears only while transfers are active. With none running, sign-out
        // happens at once. The method is async void because it runs from a click handler.
        if (_model.Transfers.Active.Any()
            && !await Dialogs.ConfirmAsync(XamlRoot, "Sign out?", "Uploads and downloads in progress will stop.", "Sign out", true))
            return;

        _model.SignOut();
    }

    void UpdatePremium(User user)
    {
        _premium.Children.Clear();

        // Premium users get the status view and return early. Everyone else falls through to the
        // pitch below.
        if (user.IsPremium)
        {
            var titleRow = Ui.HStack(8, Ui.Text("You're Premium", 15, Ui.SemiBold, null, false));
            var plan = PremiumInfo.PlanName(user);
            // The plan badge and the status line each appear only when PremiumInfo returns a
            // non-null string.
            if (plan != null) titleRow.Children.Add(Ui.Badge(plan, Theme.Brush(Theme.GoodColor, 0.15), Theme.Good, null));

            var info = Ui.VStack(4, titleRow);
            var status = PremiumInfo.StatusLine(user);
            if (status != null) info.Children.Add(Ui.Footnote(status, null, false));
            info.VerticalAlignment = VerticalAlignment.Center;

            _premium.Children.Add(Ui.Row(new UIElement[] { Cards.PremiumTile(40) }, info, Array.Empty<UIElement>(), 14));
            _premium.Children.Add(Ui.HStack(10,
                Ui.GhostButton("What's included", null, true, (_, _) => PremiumDialog.ShowAsync(XamlRoot), null),
                Ui.GhostButton("Priority support", "\uE715", true, (_, _) => Shell.OpenUrl(PremiumInfo.SupportMailUrl(true)), null)));
            _premium.Children.Add(Ui.Caption(PremiumInfo.ManageLine(user), null, true));
            return;
        }

        var pitch = Ui.VStack(4,
            Ui.Text("Get more with SeldaRia Premium", 15, Ui.SemiBold, null, false),
            Ui.Footnote("5 TB of storage, HD shared videos, password-protected links, expiry dates, download limits, link stats and priority support.", null, true));

        var learnMore = Ui.AccentButton("Learn more", null, true, (_, _) => PremiumDialog.ShowAsync(XamlRoot));
        learnMore.VerticalAlignment = VerticalAlignment.Top;

        _premium.Children.Add(Ui.Row(
            new UIElement[] { Ui.With(Cards.PremiumTile(40), t => t.VerticalAlignment = VerticalAlignment.Top) },
            pitch,
            new UIElement[] { learnMore },
            14));
        _premium.Children.Add(Ui.Caption("Get Premium in the SeldaRia app for iPhone, iPad, Mac or Android. It belongs to your SeldaRia account, so it works here too.", null, true));
    }

    void UpdateTelegram(User user)
    {
        _telegram.Children.Clear();
        _telegram.Children.Add(Ui.Body("Send files and videos to our Telegram bot and they're saved to your SeldaRia account with a share link, ready to post.", true));
        _telegram.Children.Add(Ui.Footnote("Connect your Telegram account to send files from any chat straight into your drive.", null, true));

        // This is null until the config loads, so the "Open the bot" button is left out. A later
        // Config change rebuilds this section through OnModelChanged.
        string bot = _model.Config?.TelegramBot;

        // Three states are shown: linked, waiting on a pending code, or not connected. Linked
        // takes priority, which matches Update clearing _link once linking succeeds.
        if (user.TelegramLinked.GetValueOrDefault())
        {
            var state = Ui.HStack(8, Ui.Label("Connected", "\uE73E", Theme.Good, 13, Ui.SemiBold));
            var username = user.TelegramUsername;
            if (!string.IsNullOrEmpty(username))
                state.Children.Add(Ui.With(Ui.Footnote("@" + username, null, false), t => t.VerticalAlignment = VerticalAlignment.Center));
            state.VerticalAlignment = VerticalAlignment.Center;

            var actions = Ui.HStack(8);
            if (!string.IsNullOrEmpty(bot))
                actions.Children.Add(Ui.AccentButton("Open the bot", "\uE724", true, (_, _) => Shell.OpenUrl("https://t.me/" + bot)));

            var disconnect = Cards.DangerButton("Disconnect", null, true, null);
            // The button is recreated on every Update, so its enabled state is taken from _busy at
            // build time.
            disconnect.IsEnabled = !_busy;
            disconnect.Click += async (_, _) => await DisconnectAsync(disconnect);
            actions.Children.Add(disconnect);

            _telegram.Children.Add(Ui.Row(Array.Empty<UIElement>(), state, new UIElement[] { actions }, 8));
        }
        else if (_link is { } link)
        {
            if (!string.IsNullOrEmpty(link.Url))
            {
                _telegram.Children.Add(Ui.With(
                    Ui.AccentButton("Open Telegram", "\uE724", true, (_, _) => Shell.OpenUrl(link.Url)),
                    b => b.HorizontalAlignment = HorizontalAlignment.Left));
            }

            // ExpiresIn is in seconds and defaults to 900 when absent. Integer division turns 900
            // into 15 minutes and 1799 into 29. Values under 60 would give 0, which is raised to
            // 1.
            var minutes = Math.Max(1, link.ExpiresIn.GetValueOrDefault(900) / 60);
            // When there is no URL to open, sending the command is the only route, so the leading
            // "Or" is dropped.
            _telegram.Children.Add(Ui.Footnote($"{(string.IsNullOrEmpty(link.Url) ? "Send" : "Or send")} this message to the bot (valid for {minutes} minutes):", null, true));

            var command = "/start " + link.Code;
            var commandBox = new Border
            {
                Background = Theme.Surface2,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10),
                Child = Ui.With(Ui.Text(command, 13, null, null, false), t =>
                {
                    t.FontFamily = Theme.MonoFont;
                    t.IsTextSelectionEnabled = true;
                }),
            };

            var copy = Ui.GhostButton("Copy", "\uE8C8", true, null, null);
            copy.Click += (_, _) =>
            {
                Shell.CopyText(command);
                // The label changes only when the button content is a two-child StackPanel whose
                // second child is a TextBlock. Otherwise the text is still copied. The label stays
                // "Copied" until the section is rebuilt.
                if (copy.Content is StackPanel { Children: { Count: 2 } children } && children[1] is TextBlock label)
                    label.Text = "Copied";
            };
            copy.VerticalAlignment = VerticalAlignment.Center;

            _telegram.Children.Add(Ui.Row(Array.Empty<UIElement>(), commandBox, new UIElement[] { copy }, 8));
            _telegram.Children.Add(Ui.HStack(8, Ui.Spinner(14), Ui.Caption("Waiting for the bot… this page updates when you're connected.", null, false)));
            // The refresh updates User, and the PropertyChanged handler then redraws the page.
            // This button does not call Update itself.
            _telegram.Children.Add(Ui.Link("I've sent it — refresh", async (_, _) => await _model.RefreshUserAsync(), null));
        }
        else
        {
            var connect = Ui.AccentButton("Connect Telegram", "\uE724", true, null);
            connect.IsEnabled = !_busy;
            connect.Click += async (_, _) => await ConnectAsync(connect);

            var paste = Ui.Link("I have a link from the bot", async (_, _) => await PasteLinkAsync(), null);
            paste.VerticalAlignment = VerticalAlignment.Center;

            _telegram.Children.Add(Ui.HStack(14, connect, paste));
        }

        // The same error TextBlock is added back after each Clear. This keeps any error from
        // ConnectAsync or DisconnectAsync visible across rebuilds.
        _telegram.Children.Add(_telegramError);
    }

    async Task ConnectAsync(Button button)
    {
        // The lambda captures the returned link. If the call fails or returns null, nothing else
        // changes and _busy is simply reset.
        _busy = true;
        TelegramLink link = null;
        var ok = await Cards.BusyAsync(button, async () => link = await _model.Api.TelegramLinkAsync(), _telegramError, null);
        _busy = false;
        if (!ok || link == null) return;

        _link = link;
        if (!string.IsNullOrEmpty(link.Url)) Shell.OpenUrl(link.Url);
        // Polling runs for the lifetime of the code, defaulting to 900 seconds, so the wait ends
        // when the code expires.
        StartPolling(TimeSpan.FromSeconds(link.ExpiresIn.GetValueOrDefault(900)));
        // This rebuild switches the Telegram card to the pending-code view.
        Update();
    }

    async Task DisconnectAsync(Button button)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Disconnect Telegram?", "Files you send to the bot won't be saved to this account anymore. You can connect again any time.", "Disconnect", true))
            return;

        _busy = true;
        var ok = await Cards.BusyAsync(button, _model.Api.TelegramUnlinkAsync, _telegramError, null);
        _busy = false;
        // The pending code is discarded whether or not the unlink succeeded. The final Update
        // re-enables the buttons either way.
        _link = null;
        if (ok) await _model.RefreshUserAsync();
        Update();
    }

    async Task PasteLinkAsync()
    {
        string code = null;
        // The validator stores the parsed code as a side effect. It returns null to accept the
        // text, or an error message to reject it, so after a confirmed entry code holds the value
        // parsed from the last text checked.
        var entered = await Dialogs.PromptAsync(
            XamlRoot,
            "Connect a Telegram account",
            "https://drive.example/connect-telegram?code=…",
            "",
            "Continue",
            false,
            text => (code = ShareRoute.TelegramCode(text)) != null ? null : "That isn't a SeldaRia connect link.",
            "Open the bot, tap 🔗 SeldaRia account, and paste the link here.");
        // A null result means the dialog was cancelled.
        if (entered == null || code == null) return;

        await TelegramClaim.ShowAsync(XamlRoot, code);
    }

    void StartPolling(TimeSpan duration)
    {
        // Only one poll runs at a time. Any earlier one is cancelled before the new source
        // replaces it.
        StopPolling();
        // This constructor cancels the source itself once duration has passed, which is how the
        // poll stops at link expiry.
        var poll = new CancellationTokenSource(duration);
        _poll = poll;
        _ = PollAsync(poll.Token);
    }

    void StopPolling()
    {
        _poll?.Cancel();
        _poll = null;
    }

    /// <summary>Checks every few seconds whether the bot has linked the account, until it has or the link expires.</summary>
    async Task PollAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancellation during the delay throws OperationCanceledException. The empty catch
                // below turns that into a normal exit from the loop.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                await _model.RefreshUserAsync();
                // A successful link stops the loop. The User change then reaches Update, which
                // clears _link.
                if (_model.User?.TelegramLinked.GetValueOrDefault() == true) break;
            }
        }
        catch (OperationCanceledException)
        {
        }

        var linked = _model.User?.TelegramLinked.GetValueOrDefault() == true;
        // The pending code is dropped only when this poll ended unlinked by cancellation and is
        // still the current one. A poll stopped through StopPolling, or replaced by a newer poll,
        // finds _poll null or a different token and leaves _link alone. A poll that simply expired
        // clears _link and redraws the Connect button.
        if (!linked && _link != null && ct.IsCancellationRequested && _poll != null && _poll.Token == ct)
        {
            _link = null;
            Update();
        }
    }

    UIElement SyncCard()
    {
        // Sync is set up on the Settings route. This card only links there.
        var setUp = Ui.GhostButton("Set up sync…", null, true, (_, _) => _model.Navigate(new Route.Settings()), null);
        setUp.VerticalAlignment = VerticalAlignment.Center;

        var text = Ui.VStack(4,
            Ui.Text("Keep a folder on this PC in sync with SeldaRia.", 14, null, null, false),
            Ui.Caption("Off until you turn it on. Changes go both ways, and nothing is deleted for good.", null, true));

        return Cards.Card("Sync this PC", Ui.Row(
            new UIElement[] { Ui.With(Ui.Icon("\uE895", 26, Theme.Accent), i => i.VerticalAlignment = VerticalAlignment.Center) },
            text,
            new UIElement[] { setUp },
            14), 18, null);
    }

    /// <summary>
    /// One row is added per entry in LegalDocs.All, followed by the fixed support and version rows.
    /// </summary>
    UIElement HelpRows()
    {
        var rows = new List<UIElement>();

        foreach (var doc in LegalDocs.All)
            rows.Add(Cards.LinkRow(LegalDocs.Glyph(doc), LegalDocs.Title(doc), () => LegalWindows.ShowDoc(doc), null, null, null));

        rows.Add(Cards.LinkRow("\uE715", "Send a copyright (DMCA) notice", () => LegalWindows.ShowDmca(null), null, null, null));
        rows.Add(Cards.LinkRow("\uE7C1", "Report content", () => LegalWindows.ShowReport(null), null, null, null));
        // Premium status is read when the row is clicked, not when the card is built, so it
        // reflects the current user.
        rows.Add(Cards.LinkRow("\uE897", "Contact support", () => Shell.OpenUrl(PremiumInfo.SupportMailUrl(_model.User?.IsPremium ?? false)), null, null, "\uE8A7"));
        // The leading slash makes "/help" replace any path on WebOrigin, so the link always points
        // at the origin's root help page.
        rows.Add(Cards.LinkRow("\uE774", "Help center", () => Shell.OpenUrl(new Uri(_model.Api.WebOrigin, "/help").ToString()), null, null, "\uE8A7"));
        rows.Add(Cards.LinkRow("\uE943", "Open-source licenses", LegalWindows.ShowLicenses, null, null, null));
        rows.Add(Cards.Row("Version", $"{AppModel.Version} ({AppModel.BuildNumber})"));

        return Cards.Rows(rows.ToArray());
    }

    UIElement DeleteCard()
    {
        // Confirmation and deletion are left entirely to DeleteAccountDialog. This page only opens
        // it.
        var delete = Cards.DangerButton("Delete account…", null, true, async (_, _) => await DeleteAccountDialog.ShowAsync(XamlRoot));
        delete.VerticalAlignment = VerticalAlignment.Center;

        var text = Ui.Footnote("Permanently delete your SeldaRia account, every file and folder in it, and all your share links. This can't be undone.", null, true);

        return Cards.Card("Delete account", Ui.Row(Array.Empty<UIElement>(), text, new UIElement[] { delete }, 14), 18, null);
    }
}
