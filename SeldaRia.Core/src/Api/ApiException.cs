using System.Net.Http.Headers;

using SeldaRia.Core.Util;

namespace SeldaRia.Core.Api;

/// <summary>
/// An API failure mapped so the UI can tell "the link isn't wrong" apart from
/// an outage. Both deserve the same calm panel — never a leaked stack trace —
/// but "can't reach SeldaRia" and a failed decrypt are not the same thing.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int status, string message, string? code = null)
        : base(message)
    {
        Status = status;
        Code = code;
    }

    /// <summary>
    /// Zero when the request never reached a server.
    /// </summary>
    public int Status { get; }

    /// <summary>The backend's stable <c>error</c> code, when there is one.</summary>
    public string? Code { get; }

    /// <summary>
    /// The share is there, but needs a passcode. The fragment key still
    /// decrypts locally, so a viewer can unlock in place rather than sending
    /// the person off to retype a URL that was already correct.
    /// </summary>
    public bool IsShareLock => Code == "password_required" || Code == "wrong_password";

    /// <summary>
    /// Needs both a zero status and the "offline" code, so another zero-status error built with a
    /// different code is not treated as offline.
    /// </summary>
    public bool IsOffline => Status == 0 && Code == "offline";

    /// <summary>
    /// A property that builds a new exception on each read, so every throw gets its own stack
    /// trace.
    /// </summary>
    public static ApiException Offline =>
        new(0, "Can't reach SeldaRia. Check your internet connection.", "offline");
}

/// <summary>
/// JSON options matching the backend API exactly.
/// <list type="bullet">
/// <item><description>Property names are <c>snake_case</c>.</description></item>
/// <item><description>
/// Dictionary <em>keys</em> are marks and must be preserved verbatim — they
/// are ISO-8601 dates like <c>2026-05-18</c>, unlike every other key.
/// </description></item>
/// </list>
/// </summary>
public static class ApiJson
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        // API uses snake_case; map to C# PascalCase.
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,

        // Marks are keyed by ISO dates — never mangle those.
        DictionaryKeyPolicy = null,

        // Be lenient — backend may add fields we don't need yet.
        PropertyNameCaseInsensitive = true,

        DefaultIgnoreCondition =
            System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,

        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,

        AllowTrailingCommas = true,
    };

    /// <summary>
    /// Returns null for the JSON literal null and throws JsonException on malformed text.
    /// </summary>
    public static T? Decode<T>(string text) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(text, Options);

    public static string Encode<T>(T value) =>
        System.Text.Json.JsonSerializer.Serialize(value, Options);
}
