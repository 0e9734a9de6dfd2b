using System.Text.Json.Serialization;

namespace SeldaRia.Core.Api;

/// <summary>
/// The Firebase web/mobile client config (<c>/api/config</c> <c>firebase</c>) — non-secret, just
/// enough to sign in (a verified ID token is what unlocks native write access). Client-side only;
/// no web <c>adminConfig</c>, no GitHub, no account private data.
/// </summary>
public sealed record FirebaseClientConfig
{
    /// <summary>Firebase project id.</summary>
    [JsonPropertyName("projectId")] public string ProjectId { get; init; } = "";

    /// <summary>Firebase web API key.</summary>
    [JsonPropertyName("apiKey")] public string ApiKey { get; init; } = "";

    /// <summary>Firebase auth domain.</summary>
    [JsonPropertyName("authDomain")] public string AuthDomain { get; init; } = "";

    /// <summary>Firebase app id (optional).</summary>
    [JsonPropertyName("appId")] public string? AppId { get; init; }

    /// <summary>iOS OAuth client id.</summary>
    [JsonPropertyName("googleIosClientId")] public string? GoogleIosClientId { get; init; }

    /// <summary>Android OAuth client id.</summary>
    [JsonPropertyName("googleAndroidClientId")] public string? GoogleAndroidClientId { get; init; }

    /// <summary>Desktop OAuth client id.</summary>
    [JsonPropertyName("googleDesktopClientId")] public string? GoogleDesktopClientId { get; init; }

    /// <summary>Desktop OAuth client secret (public for installed apps).</summary>
    [JsonPropertyName("googleDesktopClientSecret")] public string? GoogleDesktopClientSecret { get; init; }

    /// <summary>Whether Sign in with Apple is enabled.</summary>
    [JsonPropertyName("appleSignIn")] public bool? AppleSignIn { get; init; }
}

/// <summary>
/// The deployment's client config the server reports at <c>GET /api/config</c> — Firebase client
/// config (so a native app can sign in, which unlocks write), the external bots a native app
/// hands off to, and the support contact / identity surfaced in account &amp; legal screens. Owned
/// here so a self-hosted install configures every one without recompiling; the C# seam over
/// <c>cloudflare-files/web/config.js</c>.
/// </summary>
public sealed record ClientConfig
{
    /// <summary>The Telegram share/claw bot username.</summary>
    [JsonPropertyName("telegramBot")] public string TelegramBot { get; init; }

    /// <summary>The takedown bot username.</summary>
    [JsonPropertyName("takedownBot")] public string TakedownBot { get; init; }

    /// <summary>Firebase web/mobile client config.</summary>
    [JsonPropertyName("firebase")] public FirebaseClientConfig Firebase { get; init; }

    /// <summary>Support contact / identity (absent if unset).</summary>
    [JsonPropertyName("support")]
    public SupportInfo? Support { get; init; }
}
