/*
 * Immutable record holding one support email, preset to a default.
 */
namespace SeldaRia.Core.Api;

public sealed record SupportInfo
{
    public string Email { get; init; } = "support@help-desk.example";
}
