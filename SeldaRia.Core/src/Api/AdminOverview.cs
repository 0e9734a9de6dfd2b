/*
 * Immutable record grouping nine 64-bit counters and totals; each is set only during object
 * initialization and defaults to zero when omitted.
 */
namespace SeldaRia.Core.Api;

public sealed record AdminOverview
{
    public long Users { get; init; }
    public long Files { get; init; }
    public long StorageBytes { get; init; }
    public long ViewsToday { get; init; }
    public long DownloadsToday { get; init; }
    public long EarningsToday { get; init; }
    public long PendingWithdrawals { get; init; }
    public long PendingWithdrawalAmount { get; init; }
    public long OpenReports { get; init; }
}
