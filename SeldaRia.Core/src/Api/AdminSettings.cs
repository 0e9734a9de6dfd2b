/*
 * Immutable settings record; values omitted by initializers or deserialized JSON keep the defaults
 * shown, and three properties use explicit JSON names.
 */
using System.Text.Json.Serialization;
namespace SeldaRia.Core.Api;

public sealed record AdminSettings
{
    /// <summary>
    /// Maps to the JSON key "_id".
    /// </summary>
    [JsonPropertyName("_id")]
    public string Id { get; init; } = "global";
    public string Currency { get; init; } = "USD";
    [JsonPropertyName("rate_per_1000_views")]
    public long RatePer1000Views { get; init; }
    [JsonPropertyName("rate_per_1000_downloads")]
    public long RatePer1000Downloads { get; init; }
    public long MinWithdrawal { get; init; }
    public long HoldDays { get; init; }
    public long MinWatchSeconds { get; init; }
    public long MaxPaidEventsPerIpPerDay { get; init; }
}
