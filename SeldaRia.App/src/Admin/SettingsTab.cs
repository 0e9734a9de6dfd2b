/*
 * Loads the admin settings once, fills text boxes from them, and saves validated edits back
 * through the API. Money amounts arrive in microunits, are shown as decimal whole-currency text by
 * Money, and are parsed back by Micros on save. The host shows a spinner until Show swaps in the
 * form, or a failure view whose retry calls Reload. Editing the currency box relabels the money
 * headings as you type. A successful save replaces the loaded record and updates
 * AdminPage.Currency.
 */
using SeldaRia.Core.Api;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.App.Admin;

/// <summary>Rates and engagement limits. Money authored in whole currency, stored as microunits.</summary>
internal sealed class SettingsTab : AdminTab
{
    private readonly TextBox _views, _downloads, _minWithdrawal, _holdDays, _watchSeconds, _perIp, _currency;
    private readonly TextBlock _message;
    private readonly Button _save;
    private readonly StackPanel _form;
    private readonly ContentControl _host;
    /// <summary>
    /// Headings of the money fields only. Each heading's Tag keeps its bare label, so the currency
    /// suffix is rebuilt from it rather than appended again.
    /// </summary>
    private readonly List<TextBlock> _currencyLabels;
    /// <summary>
    /// Null until the first Show. It stops Reload from fetching again, stops SaveAsync from running
    /// before data exists, and is the base record for the saved copy.
    /// </summary>
    private AdminSettings? _loaded;

    public SettingsTab()
    {
        _views = Field(); _downloads = Field(); _minWithdrawal = Field();
        _holdDays = Field(); _watchSeconds = Field(); _perIp = Field(); _currency = Field();
        _message = Ui.With(Ui.Text("", 13, null, null, true), t => t.Visibility = Visibility.Collapsed);

        _host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Must exist before the Labeled calls below, because Labeled adds money headings to it.
        _currencyLabels = [];
        _save = Ui.AccentButton("Save settings", onClick: async (_, _) => await SaveAsync());
        _form = Ui.VStack(16,
            Labeled("Pay per 1,000 views", _views, "Paid to the uploader for validated video views.", money: true),
            Labeled("Pay per 1,000 downloads", _downloads, "Paid for validated downloads of shared files.", money: true),
            Labeled("Minimum withdrawal", _minWithdrawal, "Smallest amount a user can withdraw.", money: true),
            Labeled("Hold period (days)", _holdDays, "Time to catch fraud before earnings can be withdrawn."),
            Labeled("Watch time for a view (seconds)", _watchSeconds, "Capped at half the length for short videos."),
            Labeled("Paid events per IP per day", _perIp, "Limits view farming from a single network."),
            Labeled("Currency", _currency, "3-letter code. Payouts are made in this currency."),
            _message,
            Ui.Row(Ui.Spacer(), _save));
        _host.Content = AdminPage.Spinner();

        var card = Ui.Panel(_host, padding: 20);
        card.MaxWidth = 640;
        card.HorizontalAlignment = HorizontalAlignment.Left;
        Content = new ScrollViewer { Content = card, Padding = new Thickness(28),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _currency.TextChanged += (_, _) => UpdateCurrencyLabels();
    }

    private static TextBox Field() => Ui.With(Ui.TextBox(), t =>
    {
        t.Width = 260;
        t.HorizontalAlignment = HorizontalAlignment.Left;
    });

    private StackPanel Labeled(string label, TextBox box, string hint, bool money = false)
    {
        var heading = Ui.Text(label, 13, Ui.Medium, null, false);
        if (money)
        {
            // Stored so UpdateCurrencyLabels can always produce, for example, "Minimum withdrawal
            // (USD)" and never "Minimum withdrawal (USD) (EUR)".
            heading.Tag = label;
            _currencyLabels.Add(heading);
        }
        return Ui.VStack(5, heading, box, Ui.Caption(hint));
    }

    private void UpdateCurrencyLabels()
    {
        // " usd " becomes "(USD)". An empty box restores the bare labels.
        var currency = _currency.Text.Trim().ToUpperInvariant();
        foreach (var label in _currencyLabels)
            label.Text = currency.Length > 0 ? $"{label.Tag} ({currency})" : (string)label.Tag!;
    }

    public override void Reload()
    {
        // After a successful load no refetch happens, so the form keeps whatever it shows.
        if (_loaded is not null) return;
        LoadAsync(Api.AdminSettingsAsync, Show,
            e => _host.Content = AdminPage.Failed(e, Reload));
    }

    /// <summary>
    /// Keeps at least two and at most six decimals. For example, 1_500_000 shows "1.50" and
    /// 1_234_567 shows "1.234567".
    /// </summary>
    private static string Money(long micros) => (micros / 1_000_000m).ToString("0.00####",
        System.Globalization.CultureInfo.InvariantCulture);

    private void Show(AdminSettings s)
    {
        _loaded = s;
        _views.Text = Money(s.RatePer1000Views);
        _downloads.Text = Money(s.RatePer1000Downloads);
        _minWithdrawal.Text = Money(s.MinWithdrawal);
        _holdDays.Text = s.HoldDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _watchSeconds.Text = s.MinWatchSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _perIp.Text = s.MaxPaidEventsPerIpPerDay.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _currency.Text = s.Currency;
        // Publishes the loaded currency on AdminPage's static Currency.
        AdminPage.Currency = s.Currency;
        UpdateCurrencyLabels();
        _host.Content = _form;
    }

    /// <summary>
    /// Accepts a comma as the decimal separator by turning it into a dot, so "1,5" and "1.5" both
    /// give 1_500_000. Negative or unparsable input yields null. Digits past the sixth decimal are
    /// rounded away, and a value too large for long also yields null.
    /// </summary>
    private static long? Micros(string text)
        => decimal.TryParse(text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
            out var v) && v >= 0 && v <= long.MaxValue / 1_000_000m ? (long)Math.Round(v * 1_000_000m) : null;

    /// <summary>
    /// Accepts only whole numbers. "3.5" and "-1" give null.
    /// </summary>
    private static long? Whole(string text)
        => long.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : null;

    private void Message(string text, bool ok)
    {
        _message.Text = text;
        _message.Foreground = ok ? Theme.Good : Theme.Danger;
        _message.Visibility = Visibility.Visible;
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // Saving does nothing until settings have loaded.
        if (_loaded is null) return;
        var currency = _currency.Text.Trim().ToUpperInvariant();
        // All fields are checked together, and any failure gives one message. The currency must be
        // exactly three ASCII letters after trimming and upper-casing, so "eu" and "€UR" fail.
        if (Micros(_views.Text) is not { } views || Micros(_downloads.Text) is not { } dl
            || Micros(_minWithdrawal.Text) is not { } minW || Whole(_holdDays.Text) is not { } hold
            || Whole(_watchSeconds.Text) is not { } watch || Whole(_perIp.Text) is not { } perIp
            || currency.Length != 3 || !currency.All(char.IsAsciiLetter))
        {
            Message("Fill in every field with a number of 0 or more, and a 3-letter currency.", false);
            return;
        }

        // Copies the loaded record, so AdminSettings members not edited here keep their loaded
        // values.
        var settings = _loaded with
        {
            Currency = currency, RatePer1000Views = views, RatePer1000Downloads = dl,
            MinWithdrawal = minW, HoldDays = hold, MinWatchSeconds = watch,
            MaxPaidEventsPerIpPerDay = perIp
        };
        // Hides the previous result before the request. _message is also handed to BusyAsync.
        _message.Visibility = Visibility.Collapsed;
        if (await Account.Cards.BusyAsync(_save, () => Api.SaveAdminSettingsAsync(settings), _message))
        {
            // The baseline and the shared currency change only after the API call succeeds.
            _loaded = settings;
            AdminPage.Currency = currency;
            Message("Saved. New rates apply to views from now on.", true);
        }
        else _message.Foreground = Theme.Danger;
    }
}
