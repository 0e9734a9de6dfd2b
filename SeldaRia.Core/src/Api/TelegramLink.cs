/*
 * Positional record of a code, URL and nullable ExpiresIn value.
 */
namespace SeldaRia.Core.Api;

public sealed record TelegramLink(string Code, string Url, int? ExpiresIn);
