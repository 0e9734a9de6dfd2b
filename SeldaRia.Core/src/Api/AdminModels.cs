/*
 * Init-only records hold admin-queue rows for withdrawals and abuse reports, and each withdrawal
 * can nest its payout details. Only PayoutDetails adds logic: a computed label and value pair that
 * shows where the money goes.
 */
using System.Text.Json.Serialization;

namespace SeldaRia.Core.Api;

public sealed record PayoutDetails
{
    /// <summary>
    /// Display matches this case-sensitively, so only the exact lower-case codes get their specific
    /// labels.
    /// </summary>
    public string Method { get; init; } = "";
    public string? Email { get; init; }
    public string? Network { get; init; }
    public string? Address { get; init; }
    public string? UpiId { get; init; }
    public string? Name { get; init; }
    public string? AccountName { get; init; }
    public string? AccountNumber { get; init; }
    public string? Ifsc { get; init; }

    /// <summary>
    /// Kept out of JSON so the computed pair is never serialized. Each known method code picks its
    /// own label and field: for example, Method "usdt" with Network "trc20" gives ("USDT · TRC20",
    /// Address). An unknown code only gets its first letter upper-cased ("crypto" becomes "Crypto")
    /// and an empty value. An empty Method stays empty because of the length check.
    /// </summary>
    [JsonIgnore]
    public (string Method, string Value) Display =>
        Method switch
        {
            "paypal" => ("PayPal", Email ?? ""),
            "usdt" => ("USDT · " + (Network ?? "").ToUpperInvariant(), Address ?? ""),
            "upi" => ("UPI · " + Name, UpiId ?? ""),
            "bank" => ("Bank · " + AccountName, AccountNumber + " · " + Ifsc),
            _ => (Method.Length > 0 ? char.ToUpperInvariant(Method[0]) + Method[1..] : Method, ""),
        };
}

/// <summary>Withdrawal row from the admin queue.</summary>
public sealed record AdminWithdrawal
{
    public string Id { get; init; } = "";
    public long Amount { get; init; }
    public string Status { get; init; } = "";
    public PayoutDetails? Payout { get; init; }
    public string? Note { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ProcessedAt { get; init; }
    public string UserId { get; init; } = "";
    public string UserName { get; init; } = "";
    public string UserEmail { get; init; } = "";
}

/// <summary>Abuse report row from the admin queue.</summary>
public sealed record AdminReport
{
    public string Id { get; init; } = "";
    public string Ticket { get; init; } = "";
    public string Claimant { get; init; } = "";
    public string OriginalUrl { get; init; } = "";
    public string Source { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Details { get; init; } = "";
    public string ReporterEmail { get; init; } = "";
    public string Status { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public string NodeId { get; init; } = "";
    public string NodeName { get; init; } = "";
    public string NodeMime { get; init; } = "";
    public string ShareToken { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string OwnerEmail { get; init; } = "";
}
