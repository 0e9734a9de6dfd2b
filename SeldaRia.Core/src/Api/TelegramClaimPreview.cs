/*
 * Immutable record of profile, file and earnings values; strings default to empty, currency to
 * USD, numbers to zero.
 */
namespace SeldaRia.Core.Api;

public sealed record TelegramClaimPreview
{
    public string Name { get; init; } = "";
    public string TelegramUsername { get; init; } = "";
    public long Files { get; init; }
    public long TotalEarned { get; init; }
    public long Available { get; init; }
    public string Currency { get; init; } = "USD";
    public bool AlreadyConnected { get; init; }
}
