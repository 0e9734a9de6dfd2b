/*
 * Builds the Premium dialog: a scrollable view listing perks and either the account's subscription
 * status or the purchase prices with a link to the mobile apps. PremiumDialog opens one dialog at
 * a time and keeps the billing products it last fetched in a static field, so a later open can
 * show them before the network answers. The view subscribes to AppModel.User changes and rebuilds
 * itself when the account changes; ShowAsync unsubscribes it once the dialog closes. PremiumInfo
 * holds the static copy: glyph and detail lookups keyed on words in each perk's text, plan and
 * source labels, status lines and support and download links.
 */
namespace SeldaRia.App.Premium;

using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using SeldaRia.App.Account;
using static SeldaRia.UI.Ui;

/// <summary>
/// Shows what Premium offers and what the signed-in account has. It sends you to the apps
/// to subscribe or to manage the subscription.
/// </summary>
public static class PremiumDialog
{
    /// <summary>
    /// Cached across dialog opens. It stays null until the first successful BillingProductsAsync,
    /// and a failed fetch leaves the previous value in place.
    /// </summary>
    private static BillingProducts? _products;
    /// <summary>
    /// Set while a dialog is showing, so a second ShowAsync call returns at once instead of
    /// stacking another dialog.
    /// </summary>
    private static bool _open;

    public static async Task ShowAsync(XamlRoot? root)
    {
        // With no root passed in, falls back to the main window's XamlRoot; with neither, nothing
        // is shown.
        root ??= App.Current?.MainWindow?.Content?.XamlRoot;
        if (root is null || _open) return;
        _open = true;
        try
        {
            var content = new PremiumView();
            var dialog = SeldaRia.UI.Dialogs.Create(root, "", content, close: "Close");
            // Raises ContentDialog's default size caps so the 540-wide view and its 640-high
            // scroller fit without being squeezed.
            dialog.Resources["ContentDialogMaxWidth"] = 640d;
            dialog.Resources["ContentDialogMaxHeight"] = 900d;
            // The heading is drawn inside the view itself, so the dialog's own title area is
            // removed.
            dialog.Title = null;
            await SeldaRia.UI.Dialogs.ShowAsync(dialog);
            // Unhooks the view from the shared model after close; otherwise later User changes
            // would keep calling Build on a view nobody sees.
            content.Detach();
        }
        finally { _open = false; }
    }

    private sealed class PremiumView : UserControl
    {
        private readonly AppModel _model = AppModel.Shared;
        private readonly StackPanel _body = VStack(20);
        private readonly StackPanel _perks = VStack(14);
        private readonly StackPanel _prices = HStack(12);
        /// <summary>
        /// Starts collapsed and is shown only after a Refresh that still finds no Premium on the
        /// account.
        /// </summary>
        private readonly TextBlock _refreshNote = Caption("", null, true).With(t => t.Visibility = Visibility.Collapsed);

        public PremiumView()
        {
            Width = 540;
            Content = new ScrollViewer { Content = _body, MaxHeight = 640,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 12, 0) };
            _model.PropertyChanged += OnModelChanged;
            Build();
            // Shows cached perks from an earlier open right away, or the fallback list when there
            // are none, before the fresh fetch below returns.
            ShowPerks(PremiumDialog._products?.Perks is { Count: > 0 } p ? p : null);
            // Runs without being awaited; its errors are caught and logged inside, so a failed
            // fetch leaves the cached or fallback perks and prices in place.
            _ = LoadProductsAsync();
        }

        public void Detach() => _model.PropertyChanged -= OnModelChanged;

        /// <summary>
        /// Only a User change triggers a rebuild, for example when Refresh finds a new subscription
        /// and the status card replaces the purchase section.
        /// </summary>
        private void OnModelChanged(object? s, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(AppModel.User)) Build(); }

        private async Task LoadProductsAsync()
        {
            try
            {
                PremiumDialog._products = await _model.Api.BillingProductsAsync();
                // An empty perk list from the server counts the same as none, so the fallback
                // perks are shown.
                ShowPerks(PremiumDialog._products.Perks.Count > 0 ? PremiumDialog._products.Perks : null);
                // Fills _prices even for a Premium account; the tiles only appear when Build has
                // placed _prices in the body.
                ShowPrices();
            }
            catch (Exception ex) { Log.Warn("premium", $"products: {ex.Message}"); }
        }

        private void Build()
        {
            var user = _model.User;
            bool isPremium = user?.IsPremium == true;
            // Build runs again whenever AppModel.User changes. _perks, _prices and _refreshNote are
            // reused, so they are taken off their old parents before they are added back.
            _body.Children.Clear();
            Unparent(_perks);
            Unparent(_refreshNote);

            var crown = Cards.PremiumTile(72).With(b => b.HorizontalAlignment = HorizontalAlignment.Center);
            var header = VStack(10, crown,
                Title("SeldaRia Premium").With(t => t.HorizontalAlignment = HorizontalAlignment.Center),
                Text(isPremium ? "Thanks for supporting SeldaRia." : "More room for your files, and full control over every link you share.",
                    15, Regular, Theme.Muted, wrap: true)
                    .With(t => { t.TextAlignment = TextAlignment.Center; t.HorizontalAlignment = HorizontalAlignment.Center; }));
            header.Margin = new Thickness(0, 4, 0, 0);
            _body.Children.Add(header);

            // The status card appears only for Premium accounts; everyone else sees prices and the
            // apps panel below instead.
            if (isPremium && user is not null) _body.Children.Add(StatusCard(user));

            _body.Children.Add(Panel(_perks, padding: 18));
            if (!isPremium)
            {
                _body.Children.Add(_prices);
                ShowPrices();
                _body.Children.Add(GetInApps());
            }
            _body.Children.Add(Footer());
        }

        /// <summary>
        /// Only Panel and Border parents are handled; an element with any other parent, or none, is
        /// left as it is.
        /// </summary>
        private static void Unparent(FrameworkElement el)
        {
            switch (el.Parent)
            {
                case Microsoft.UI.Xaml.Controls.Panel p: p.Children.Remove(el); break;
                case Border b: b.Child = null; break;
            }
        }

        private static UIElement StatusCard(User user)
        {
            var heading = HStack(8,
                Icon("\uE73E", 15, Theme.Good).With(i => i.VerticalAlignment = VerticalAlignment.Center),
                Text("You're Premium", 16, SemiBold));
            // A plan other than monthly or yearly gives null, which hides both the badge and the
            // Plan row.
            var plan = user.PlanName();
            if (plan is not null) heading.Children.Add(Badge(plan));

            var col = VStack(8, heading);
            var status = user.StatusLine();
            if (status is not null) col.Children.Add(Footnote(status));

            // Rows label the ACCOUNT, not you — "Renews"/"Ends", never "Your plan".
            var facts = new InfoRows();
            if (plan is not null) facts.Add("Plan", plan);
            // The row appears only when an end date exists; a renewing subscription reads
            // "Renews", and anything else, including an unknown renewal flag, reads "Ends".
            if (user.PremiumUntil is { } until)
                facts.Add(user.PremiumWillRenew == true ? "Renews" : "Ends", Format.Day(until));
            facts.Add("From", user.SourceName());
            facts.Margin = new Thickness(0, 4, 0, 4);
            col.Children.Add(facts);

            // Store-billed subscriptions get an extra pointer to the purchasing app in front of
            // the source's own manage text.
            col.Children.Add(Caption(user.PremiumSource is "apple" or "google"
                ? $"Manage your subscription in the app you bought it in. {user.ManageLine()}"
                : user.ManageLine(), null, true));
            col.Children.Add(GhostButton("Priority support", "\uE715", true,
                (_, _) => Shell.OpenUrl(PremiumInfo.SupportMailUrl(true)))
                .With(b => b.HorizontalAlignment = HorizontalAlignment.Left));
            return Panel(col);
        }

        private void ShowPerks(IReadOnlyList<string>? perks)
        {
            _perks.Children.Clear();
            // Each perk becomes a row of an icon tile and its text, with an optional second line
            // when Detail recognises the perk.
            foreach (var perk in perks ?? PremiumInfo.FallbackPerks)
            {
                var tile = new Border
                {
                    Width = 32, Height = 32, CornerRadius = new CornerRadius(9),
                    Background = Theme.AccentSoft, VerticalAlignment = VerticalAlignment.Top,
                    Child = Icon(PremiumInfo.Glyph(perk), 14, Theme.Accent)
                        .With(i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; }),
                };
                var lines = VStack(2, Text(perk, 15, SemiBold, wrap: true));
                var detail = PremiumInfo.Detail(perk);
                if (detail is not null) lines.Children.Add(Footnote(detail, wrap: true));
                _perks.Children.Add(Row([tile], lines, [], 12));
            }
        }

        private void ShowPrices()
        {
            _prices.Children.Clear();
            var products = PremiumDialog._products?.Products ?? [];
            // The first product whose plan or store id matches wins, so either field alone is
            // enough to find the tile's product.
            var monthly = products.FirstOrDefault(p => p.Plan == "monthly" || p.Id == PremiumInfo.MonthlyId);
            var yearly = products.FirstOrDefault(p => p.Plan == "yearly" || p.Id == PremiumInfo.YearlyId);
            // With no matching products, for example before the first fetch succeeds, the price
            // row stays empty.
            if (monthly is null && yearly is null) return;

            // Prices are in US dollars, so they are formatted with en-US rules whatever the user's
            // locale: 4.99 becomes "$4.99".
            var us = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            if (monthly is not null)
                _prices.Children.Add(PlanTile("Monthly", monthly.PriceUsd.ToString("C2", us), "per month", "Cancel any time"));
            if (yearly is not null)
            {
                string? badge = null;
                // A zero or missing monthly price would divide by zero, so the saving badge is
                // skipped.
                if (monthly is not null && monthly.PriceUsd > 0)
                {
                    // Compares a year of monthly payments with the yearly price: monthly 5 and
                    // yearly 48 gives 1 − 48/60 = 0.2, so "SAVE 20%", and the tile's footnote
                    // shows 48/12 as "$4.00/mo".
                    int save = (int)Math.Round((1 - yearly.PriceUsd / (monthly.PriceUsd * 12)) * 100);
                    if (save > 0) badge = $"SAVE {save}%";
                }
                _prices.Children.Add(PlanTile("Yearly", yearly.PriceUsd.ToString("C2", us), "per year",
                    (yearly.PriceUsd / 12).ToString("C2", us) + "/mo", badge));
            }
            var shares = _prices.Children.OfType<FrameworkElement>();
            // Two tiles share the row at 264 each; a single tile takes the full 540.
            foreach (var el in shares) el.Width = _prices.Children.Count > 1 ? 264 : 540;
        }

        private static UIElement PlanTile(string name, string price, string per, string footnote, string? badge = null)
        {
            var top = Row([],
                Text(name, 14, SemiBold),
                badge is null ? [] : [Badge(badge, Theme.Accent, Theme.White)], 8);
            return Panel(VStack(4, top, Text(price, 24, Bold), Caption(per),
                Text(footnote, 12, Medium, Theme.Brush(Theme.TextColor, 0.85))), 14, 16);
        }

        private UIElement GetInApps()
        {
            var refresh = GhostButton("Refresh", "\uE72C", true, null);
            // After the refresh, an account that is still not Premium gets the note; one that
            // turns Premium is rebuilt through OnModelChanged if the model raises the User change.
            refresh.Click += async (_, _) =>
            {
                await Cards.BusyAsync(refresh, _model.RefreshUserAsync);
                if (_model.User?.IsPremium != true)
                {
                    _refreshNote.Text = "No Premium on this account yet. Subscribe in the SeldaRia app with the same account, then refresh.";
                    _refreshNote.Visibility = Visibility.Visible;
                }
            };
            return Panel(VStack(12,
                Text("Premium is available in the SeldaRia app for iPhone, iPad, Mac and Android. Once you subscribe there, it works here too when you sign in with the same account.",
                    14, Regular, Theme.Text, wrap: true),
                HStack(10, AccentButton("Get the apps", "\uE8A7", true, (_, _) => Shell.OpenUrl(PremiumInfo.AppsUrl)), refresh),
                _refreshNote), padding: 18);
        }

        private static UIElement Footer()
        {
            var links = HStack(18,
                Link("Terms of Service", (_, _) => LegalWindows.ShowDoc(LegalDoc.Terms)),
                Link("Privacy Policy", (_, _) => LegalWindows.ShowDoc(LegalDoc.Privacy)));
            links.HorizontalAlignment = HorizontalAlignment.Center;
            return links;
        }
    }
}

/// <summary>Copy and glyphs for Premium. Everything here is data, not view code.</summary>
public static class PremiumInfo
{
    public const string MonthlyId = "in.seldaria.premium.monthly";
    public const string YearlyId = "in.seldaria.premium.yearly";

    /// <summary>Picks a glyph from keywords in the perk's text; an unknown perk gets a check mark.</summary>
    public static string Glyph(string perk)
    {
        string p = perk.ToLowerInvariant();
        // Checks run in order and the first match wins. They are plain substring tests on the
        // lowercased text, so any word containing a keyword picks that glyph.
        if (p.Contains("storage") || p.Contains(" tb")) return "\uE753";
        if (p.Contains("hd") || p.Contains("stream") || p.Contains("quality")) return "\uE714";
        if (p.Contains("password")) return "\uE72E";
        if (p.Contains("expir")) return "\uE787";
        if (p.Contains("download limit") || p.Contains("limit")) return "\uE896";
        if (p.Contains("stat")) return "\uE9D2";
        if (p.Contains("support")) return "\uE715";
        return "\uE73E";
    }

    /// <summary>The ONE extra line under a perk, for the perks a short phrase can't carry.</summary>
    public static string? Detail(string perk)
    {
        string p = perk.ToLowerInvariant();
        // Uses the same ordered substring matching as Glyph; a perk matching no keyword gets no
        // second line.
        if (p.Contains("storage")) return "Five times the free 1 TB, for every file type.";
        if (p.Contains("hd") || p.Contains("stream"))
            return "On the free plan, shared videos play and download in SD (below 720p).";
        if (p.Contains("password")) return "Only people with the password can open them.";
        if (p.Contains("expir")) return "Links turn off on a date you choose.";
        if (p.Contains("download limit")) return "Links turn off after a set number of downloads.";
        if (p.Contains("stat")) return "Opens, plays and downloads, day by day for 30 days.";
        if (p.Contains("support")) return "Your requests go to the front of the queue.";
        return null;
    }

    public static string? PlanName(this User user) => user.PremiumPlan switch
    { "monthly" => "Monthly", "yearly" => "Yearly", _ => null };

    /// <summary>
    /// Any source other than apple or google, including null, is shown as SeldaRia.
    /// </summary>
    public static string SourceName(this User user) => user.PremiumSource switch
    { "apple" => "Apple", "google" => "Google Play", _ => "SeldaRia" };

    /// <summary>The one-line answer to "am I a member, and until when".</summary>
    public static string? StatusLine(this User user)
    {
        // Non-Premium accounts get no status line, and the status card leaves it out.
        if (!user.IsPremium) return null;
        string? until = user.PremiumUntil is { } u ? Format.Day(u) : null;
        // Admin grants are matched first, whatever the renewal flag. Otherwise, with an end date,
        // true gives "Renews …", false gives "Ends … · won't renew" and an unknown flag gives
        // "Active until …"; with no date the line is just "Active".
        return (user.PremiumSource, user.PremiumWillRenew) switch
        {
            ("admin", _) => until is null ? "Granted by SeldaRia" : $"Granted by SeldaRia · until {until}",
            (_, true) when until is not null => $"Renews {until}",
            (_, false) when until is not null => $"Ends {until} · won't renew",
            (_, _) when until is not null => $"Active until {until}",
            _ => "Active",
        };
    }

    /// <summary>Where the subscription is managed.</summary>
    public static string ManageLine(this User user) => user.PremiumSource switch
    {
        "apple" => "Billed through your Apple ID. Manage your subscription in the SeldaRia app on your iPhone, iPad or Mac, or in your Apple ID settings.",
        "google" => "Billed through Google Play. Manage your subscription in Google Play on your Android device.",
        _ => "Premium works everywhere you sign in to SeldaRia.",
    };

    /// <summary>Matches the app's support-mail destination when the config is there.</summary>
    public static string SupportEmail => AppModel.Shared.Config?.Support?.Email is { Length: > 0 } e ? e : "support@fileshare.example";

    /// <summary>
    /// The subject is URL-escaped so it survives inside the mailto link; Premium requests get a
    /// bracketed prefix.
    /// </summary>
    public static string SupportMailUrl(bool premium) =>
        $"mailto:{SupportEmail}?subject={Uri.EscapeDataString(premium ? "[Premium] " : "SeldaRia for Windows")}";

    /// <summary>
    /// The leading slash makes "/download" replace any path on the web origin rather than append to
    /// it.
    /// </summary>
    public static string AppsUrl => new Uri(AppModel.Shared.Api.WebOrigin, "/download").ToString();

    /// <summary>
    /// Shown when no fetched perk list exists or it is empty. Each entry contains a keyword that
    /// Glyph and Detail recognise.
    /// </summary>
    public static readonly string[] FallbackPerks =
    [
        "5 TB of storage",
        "HD streaming (720p and up) and original-quality downloads on shared videos",
        "Password-protected share links",
        "Expiry dates for share links",
        "Download limits for share links",
        "Stats for every share link",
        "Priority support",
    ];
}
