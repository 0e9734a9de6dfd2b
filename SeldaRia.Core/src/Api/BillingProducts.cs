/*
 * Records listing billing products and perk strings; both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace SeldaRia.Core.Api;

public sealed record BillingProducts
{
    public List<BillingProduct> Products { get; init; } = new();
    public List<string> Perks { get; init; } = new();
}

public sealed record BillingProduct(string Id, string Plan, double PriceUsd);
