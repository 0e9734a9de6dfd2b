using System;
using System.Threading.Tasks;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UiText = SeldaRia.UI.Ui;

namespace SeldaRia.App.Drive;

/// <summary>
/// The extra options on a shared link: a password, an expiry and a download limit.
/// Nothing changes on the link until Save is pressed.
/// </summary>
sealed class LinkSettingsView : UserControl
{
    ApiClient _api = AppModel.Shared.Api;
    Action<Node> _onChanged;
    Action _upgrade;
    Node _node;

    ToggleSwitch _passwordOn, _expiresOn, _limitOn;
    PasswordBox _password;
    TextBlock _passwordHint, _expiredHint, _used;
    CalendarDatePicker _date;
    TimePicker _time;
    NumberBox _limit;
    StackPanel _passwordFields, _expiryFields, _limitFields;
    Button _save;
    TextBlock _error;

    bool _busy, _saved;
    /// <summary>While the fields are being filled in from the server, nothing the user didn't do.</summary>
    bool _resetting;
    DateTimeOffset? _initialExpiry;
    /// <summary>The error on screen came from the server, so typing doesn't get to hide it.</summary>
    bool _errorFromServer;

    static bool IsPremium => AppModel.Shared.User?.IsPremium ?? false;

    public LinkSettingsView(Node node, Action<Node> onChanged, Action upgrade)
    {
        _node = node;
        _onChanged = onChanged;
        _upgrade = upgrade;

        var stack = UiText.VStack(12);

        if (!IsPremium)
        {
            var upgrade_ = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Theme.AccentSoft, BorderBrush = Theme.Brush(Theme.AccentColor, 0.4), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10) };
            upgrade_.Content = UiText.Row(
                new UIElement[] { new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Background = Theme.Accent, Child = UiText.With(UiText.Icon("\uECA5", 14, Theme.White), i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; }) } },
                UiText.With(UiText.VStack(1, UiText.Text("Passwords, expiry and download limits", 13, UiText.SemiBold), UiText.Caption("Part of SeldaRia Premium")), s => s.VerticalAlignment = VerticalAlignment.Center),
                new UIElement[] { UiText.With(UiText.Text("Get Premium", 12, UiText.SemiBold, Theme.Accent), t => t.VerticalAlignment = VerticalAlignment.Center) },
                12);
            upgrade_.Click += (_, _) => _upgrade();
            AutomationProperties.SetName(upgrade_, "Get SeldaRia Premium for link settings");
            stack.Children.Add(upgrade_);
        }

        _passwordOn = Toggle("Require a password", "\uE72E");
        _password = UiText.PasswordBox("Password (4–128 characters)");
        _password.MaxLength = 128;
        _passwordHint = UiText.Caption("", null, true);
        _passwordFields = UiText.VStack(6, _password, _passwordHint);
        _passwordFields.Margin = new Thickness(28, 0, 0, 0);
        stack.Children.Add(_passwordOn);
        stack.Children.Add(_passwordFields);

        _expiresOn = Toggle("Expires", "\uE823");
        // MinDate is fixed when the view is built, so a view left open keeps allowing that day.
        _date = new CalendarDatePicker { MinDate = DateTimeOffset.Now, PlaceholderText = "Pick a date", MinWidth = 170 };
        AutomationProperties.SetName(_date, "Expiry date");
        _time = new TimePicker { MinuteIncrement = 5 };
        AutomationProperties.SetName(_time, "Expiry time");
        _expiredHint = UiText.Caption("This link has expired. Pick a later date or turn expiry off.", Theme.Danger, true);
        _expiryFields = UiText.VStack(6,
            UiText.HStack(8, UiText.With(UiText.Footnote("Turns off"), t => t.VerticalAlignment = VerticalAlignment.Center), _date, _time),
            _expiredHint);
        _expiryFields.Margin = new Thickness(28, 0, 0, 0);
        stack.Children.Add(_expiresOn);
        stack.Children.Add(_expiryFields);

        _limitOn = Toggle("Limit downloads", "\uE896");
        _limit = new NumberBox { Minimum = 1, Maximum = 1_000_000, Value = 100, SmallChange = 1, LargeChange = 10, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 160 };
        AutomationProperties.SetName(_limit, "Maximum downloads");
        _limitFields = UiText.HStack(8,
            UiText.With(UiText.Footnote("Up to"), t => t.VerticalAlignment = VerticalAlignment.Center),
            _limit,
            UiText.With(UiText.Footnote("downloads"), t => t.VerticalAlignment = VerticalAlignment.Center));
        _limitFields.Margin = new Thickness(28, 0, 0, 0);
        stack.Children.Add(_limitOn);
        stack.Children.Add(_limitFields);

        _used = UiText.Footnote("");
        stack.Children.Add(_used);

        stack.Children.Add(_error = UiText.ErrorText());
        // Spelled out next to the button that does it, because the three toggles above make it
        // sound more permanent than it is.
        _save = UiText.AccentButton("Save link settings", onClick: (_, _) => _ = SaveAsync());
        stack.Children.Add(UiText.Row(
            Array.Empty<UIElement>(),
            UiText.Caption("Applies to everyone who opens the link, you included. Viewing and playing still work after the download limit is reached.", null, true),
            new UIElement[] { UiText.With(_save, b => b.VerticalAlignment = VerticalAlignment.Top) },
            16));

        _passwordOn.Toggled += (_, _) => Input();
        _expiresOn.Toggled += (_, _) => Input();
        _limitOn.Toggled += (_, _) => Input();
        _password.PasswordChanged += (_, _) => Input();
        _date.DateChanged += (_, _) => Input();
        _time.TimeChanged += (_, _) => Input();
        _limit.ValueChanged += (_, _) => Input();

        Content = stack;

        Reset();
    }

    // ----- Pieces.

    /// <summary>A toggle with its title where WinUI puts the label, so it reads as a setting rather than a state.</summary>
    static ToggleSwitch Toggle(string title, string glyph) => new()
    {
        Header = null,
        OnContent = UiText.Label(title, glyph, Theme.Text, 13, UiText.Medium),
        OffContent = UiText.Label(title, glyph, Theme.Text, 13, UiText.Medium),
        MinWidth = 0,
    };

    ShareSettings Settings => _node.Share;
    bool HasPassword => Settings?.HasPassword ?? false;

    void Reset()
    {
        _resetting = true;
        var s = Settings;

        _passwordOn.IsOn = s?.HasPassword ?? false;
        _password.Password = "";

        _expiresOn.IsOn = s?.ExpiresAt != null;
        // A week from now beats opening on an expiry that already passed or is about to.
        var expires = s?.ExpiresAt ?? DateTimeOffset.Now.AddDays(7);
        // An expiry that has passed or falls within the next hour opens as a week from now
        // instead, and only a stored value is converted to local time for the pickers.
        var replaced = expires <= DateTimeOffset.Now.AddHours(1);
        var local = replaced ? DateTimeOffset.Now.AddDays(7) : expires.ToLocalTime();
        _date.Date = local.Date;
        // The picker steps by 5 minutes, so the minute is rounded down to match it. For example,
        // 14:37 shows as 14:35.
        _time.Time = new TimeSpan(local.Hour, local.Minute / 5 * 5, 0);

        _limitOn.IsOn = s?.MaxDownloads.HasValue ?? false;
        if (s?.MaxDownloads is { } limit) _limit.Value = limit;

        // This is taken from the pickers rather than from the stored value, so an unchanged expiry
        // compares equal to itself after the 5-minute rounding. It stays null when no expiry is
        // stored, or when the pickers open on a week from now instead of the stored value.
        _initialExpiry = s?.ExpiresAt != null && !replaced ? ChosenExpiry() : null;

        _resetting = false;
        Changed();
    }

    /// <summary>
    /// The date and time as one instant in the local zone: whatever minute within the day they
    /// ended up on (the picker's steps), and the offset as it is for that instant.
    /// </summary>
    DateTimeOffset ChosenExpiry()
    {
        var day = _date.Date?.Date ?? DateTime.Today.AddDays(7);
        var at = day.Add(_time.Time);
        // The offset is looked up for the chosen instant rather than for now, so a date on the
        // other side of a daylight-saving switch keeps its wall-clock time.
        return new DateTimeOffset(at, TimeZoneInfo.Local.GetUtcOffset(at));
    }

    // ----- What to change.

    /// <summary>What the password should be, or null to leave it alone.</summary>
    ShareField<string>? PasswordChange
    {
        get
        {
            if (_passwordOn.IsOn)
                return _password.Password.Length > 0 ? ShareField<string>.Set(_password.Password) : null;
            // Turning the toggle off only sends a clear when the server actually has a password.
            return HasPassword ? ShareField<string>.Clear : null;
        }
    }

    ShareField<DateTimeOffset>? ExpiryChange
    {
        get
        {
            var stored = Settings?.ExpiresAt;
            if (!_expiresOn.IsOn) return stored != null ? ShareField<DateTimeOffset>.Clear : null;
            var at = ChosenExpiry();
            // Opening the dialog on an existing expiry and pressing Save must not move it.
            if (stored != null && _initialExpiry is { } was && Math.Abs((was - at).TotalSeconds) < 60) return null;
            if (stored is { } s2 && Math.Abs((s2 - at).TotalSeconds) < 60) return null;
            return ShareField<DateTimeOffset>.Set(at);
        }
    }

    ShareField<long>? LimitChange
    {
        get
        {
            var stored = Settings?.MaxDownloads;
            if (!_limitOn.IsOn) return stored != null ? ShareField<long>.Clear : null;
            // NumberBox reports NaN when its text is cleared. That counts as no change here, and
            // Problem flags it.
            if (double.IsNaN(_limit.Value)) return null;
            // The value is rounded to a whole count, so 2.6 becomes 3. Comparing that count with
            // the stored one avoids resending the same limit.
            long limit = (long)Math.Round(_limit.Value);
            return stored == limit ? null : ShareField<long>.Set(limit);
        }
    }

    bool HasChanges => PasswordChange != null || ExpiryChange != null || LimitChange != null;

    // ----- Shape.

    string Problem()
    {
        string pw = _password.Password;
        // This check covers turning the password on for a link that has none, where an empty box
        // is not allowed. The next check applies to any typed password, new or replacing.
        if (_passwordOn.IsOn && !HasPassword && pw.Length < 4) return "Passwords need at least 4 characters.";
        if (pw.Length > 0 && (pw.Length < 4 || pw.Length > 128)) return "Passwords need 4 to 128 characters.";
        // This only runs when the expiry would actually change, so an unchanged expiry that has
        // already passed does not block saving the other fields.
        if (_expiresOn.IsOn && ExpiryChange is { IsClear: false } e && e.Value <= DateTimeOffset.Now) return "Pick a time in the future.";
        if (_limitOn.IsOn && (double.IsNaN(_limit.Value) || _limit.Value < 1)) return "The limit needs to be at least 1.";
        return null;
    }

    void Changed()
    {
        // Reset sets every control, and each set raises its change event. This guard skips those
        // calls, and Reset runs Changed once at the end.
        if (_resetting) return;

        bool premium = IsPremium;
        // Free users can only switch a toggle off, never on, so settings they already have can
        // still be removed.
        _passwordOn.IsEnabled = !_busy && (premium || _passwordOn.IsOn);
        _expiresOn.IsEnabled = !_busy && (premium || _expiresOn.IsOn);
        _limitOn.IsEnabled = !_busy && (premium || _limitOn.IsOn);
        _password.IsEnabled = _date.IsEnabled = _time.IsEnabled = _limit.IsEnabled = premium && !_busy;

        UiText.SetVisible(_passwordFields, _passwordOn.IsOn);
        UiText.SetVisible(_expiryFields, _expiresOn.IsOn);
        UiText.SetVisible(_limitFields, _limitOn.IsOn);

        _password.PlaceholderText = HasPassword ? "New password (leave empty to keep it)" : "Password (4–128 characters)";
        _passwordHint.Text = HasPassword && _password.Password.Length == 0 ? "A password is set. People enter it once to open the link." : "";
        UiText.SetVisible(_passwordHint, _passwordHint.Text.Length > 0);
        // The expired hint follows the saved settings, not the pickers, so it stays until a save
        // succeeds.
        UiText.SetVisible(_expiredHint, Settings is { } expired && DriveFormat.IsExpired(expired));

        if (Settings is { } s && (s.MaxDownloads != null || s.DownloadsUsed > 0))
        {
            _used.Text = "Downloaded so far: " + Format.Number(s.DownloadsUsed) + (s.MaxDownloads is { } max ? " of " + Format.Number(max) : "");
            _used.Foreground = DriveFormat.IsLimitReached(s) ? Theme.Danger : Theme.Muted;
            _used.Visibility = Visibility.Visible;
        }
        else _used.Visibility = Visibility.Collapsed;

        bool changes = HasChanges;
        // Problem is only worked out when something would be sent. With no changes, the button is
        // simply disabled with no tooltip or error.
        string problem = changes ? Problem() : null;
        _save.IsEnabled = changes && problem == null && !_busy;
        _save.Content = UiText.Label(_busy ? "Saving…" : _saved && !changes ? "Saved" : "Save link settings", _saved && !changes ? "\uE73E" : null, Theme.White, 12, UiText.SemiBold);
        ToolTipService.SetToolTip(_save, problem);
        // A password problem only shows once something is typed, so turning the toggle on
        // doesn't start with a red line.
        if (problem != null && (_password.Password.Length > 0 || !problem.StartsWith("Passwords"))) UiText.ShowError(_error, problem);
        else if (!_errorFromServer) UiText.ShowError(_error, null);
    }

    void Input()
    {
        // Any user edit makes the server error stale, so Changed may hide it again.
        _errorFromServer = false;
        Changed();
    }

    async Task SaveAsync()
    {
        // This check repeats the button's conditions because the press can arrive before Changed
        // has disabled the button, and a second press during a save is ignored.
        if (_busy || !HasChanges || Problem() != null) return;
        _busy = true;
        _errorFromServer = false;
        UiText.ShowError(_error, null);
        Changed();

        try
        {
            // The returned node replaces the local one, so Settings, HasPassword and the download
            // count all reflect the server afterwards.
            _node = await _api.UpdateShareAsync(_node.Id, PasswordChange, ExpiryChange, LimitChange);
            // This makes the button read "Saved" with a check mark until the next edit creates
            // changes again.
            _saved = true;
            _onChanged(_node);
            // This is cleared before Reset so that the Changed call at its end enables the
            // controls again.
            _busy = false;
            Reset();
        }
        catch (ApiException e) when (e.Code == "premium_required" || e.Status == 403 && e.Message.Contains("Premium", StringComparison.OrdinalIgnoreCase))
        {
            _busy = false;
            _errorFromServer = true;
            UiText.ShowError(_error, "Setting these needs SeldaRia Premium.");
            Changed();
            _upgrade();
        }
        catch (Exception e)
        {
            _busy = false;
            _errorFromServer = true;
            // Only API messages are shown as they are. Any other exception gets a generic line.
            UiText.ShowError(_error, e is ApiException ? e.Message : "Something went wrong. Please try again.");
            Changed();
        }
    }
}
