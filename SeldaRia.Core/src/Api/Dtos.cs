using System.Text.Json;
using System.Text.Json.Serialization;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Api;

/// <summary>
/// A field that is either set to a value or cleared.
/// </summary>
public readonly record struct ShareField<T>(bool IsClear, T? Value)
{
    /// <summary>
    /// A null value still means "set", not "clear"; only IsClear distinguishes clearing from
    /// assigning null or default.
    /// </summary>
    public static ShareField<T> Set(T? value) => new(false, value);
    public static ShareField<T> Clear => new(true, default);
}

#region User & Auth models

/// <summary>
/// SeldaRia account.
/// </summary>
public sealed record User
{
    /// <summary>
    /// Sets the same defaults as the property initializers, so a bare new User() has empty strings
    /// and the "user" role.
    /// </summary>
    public User() { Id = ""; Name = ""; Email = ""; Role = "user"; }

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string Role { get; init; } = "user";
    public long QuotaBytes { get; init; }
    public long UsedBytes { get; init; }
    public bool? TelegramLinked { get; init; }
    public string? TelegramUsername { get; init; }

    /// <summary>Whether the account has a password set.</summary>
    public bool? HasPassword { get; init; }

    // Premium / entitlements overlay
    public bool Premium { get; init; }
    public DateTimeOffset? PremiumUntil { get; init; }
    public string? PremiumPlan { get; init; }
    public string? PremiumSource { get; init; }
    public bool? PremiumWillRenew { get; init; }

    /// <summary>
    /// Exact, case-sensitive match; any other casing is not admin.
    /// </summary>
    [JsonIgnore] public bool IsAdmin => Role == "admin";
    [JsonIgnore] public bool IsPremium => Premium;

    /// <summary>First whole word of <see cref="Name"/> (falls back
    /// to <see cref="Name"/> when there is none).</summary>
    [JsonIgnore]
    public string FirstName =>
        Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Name;

    /// <summary><see cref="Email"/>, or "Telegram account" when it is empty
    /// (e.g. a Telegram-only account).</summary>
    [JsonIgnore]
    public string DisplayEmail =>
        string.IsNullOrEmpty(Email) ? "Telegram account" : Email;

    /// <summary>Premium status text: null without premium, "Active" without
    /// an end date, otherwise when it renews or ends.</summary>
    [JsonIgnore]
    public string? PremiumStatusLine
    {
        get
        {
            if (!Premium) return null;
            // Premium with no end date reads as indefinitely active rather than expired.
            if (PremiumUntil is not { } until) return "Active";
            var day = Format.Day(until);
            // A null PremiumWillRenew is treated like false, so unknown renewal shows "Ends".
            return PremiumWillRenew == true ? $"Renews {day}" : $"Ends {day}";
        }
    }
}

public sealed record AuthResponse(User User, string Token);
#endregion
