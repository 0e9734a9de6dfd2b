/*
 * Holds one account's details for an admin listing as a record of init-only properties, so each
 * row is filled in once when it is created.
 */
using System;

namespace SeldaRia.Core.Api;

/// <summary>An account row for the admin panel (<c>GET /api/admin/users</c>).</summary>
public sealed record AdminUserRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    /// <summary>
    /// A row created without a Role reads as "user".
    /// </summary>
    public string Role { get; init; } = "user";
    public bool Banned { get; init; }
    public long UsedBytes { get; init; }
    public long? QuotaBytes { get; init; }
    public bool Premium { get; init; }
    public DateTimeOffset? PremiumUntil { get; init; }
    public string PremiumSource { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
