using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using NSec.Cryptography;

namespace SeldaRia.App.Update;

/// <summary>What an update manifest says. <see cref="Sha256"/> and <see cref="Size"/> describe what's hosted.</summary>
public sealed record UpdateManifest
{
    public required string Version { get; init; }
    public required int Build { get; init; }
    public int? MinBuild { get; init; }
    public string? Notes { get; init; }
    public string? Url { get; init; }
    public long Size { get; init; }
    public string? Sha256 { get; init; }
    /// <summary>Per-architecture installers: <c>{"x64":{"url":…,"size":…,"sha256":…}, "arm64":{…}}</c>. <see cref="Url"/>/<see cref="Size"/>/<see cref="Sha256"/> are the x64 fallback.</summary>
    public Dictionary<string, UpdateInstaller>? Installers { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }

    /// <summary>The installer to take for <paramref name="arch"/> — its own; else, off x64, the x64 one; on x64, the base one.</summary>
    public UpdateInstaller? InstallerFor(string arch) =>
        Installers != null && Installers.TryGetValue(arch, out var mine) && !string.IsNullOrEmpty(mine.Url) ? mine
        : arch != "x64" ? (Installers?.GetValueOrDefault("x64") is { Url.Length: > 0 } x64 ? x64 : null)
        : !string.IsNullOrEmpty(Url) ? new UpdateInstaller { Url = Url, Size = Size, Sha256 = Sha256 ?? "" }
        : null;

    /// <summary>This machine: <c>"arm64"</c> on Arm, else <c>"x64"</c>.</summary>
    public static string CurrentArch => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
}

public sealed record UpdateInstaller
{
    public required string Url { get; init; }
    public long Size { get; init; }
    public required string Sha256 { get; init; }
}

/// <summary>Verifies an update manifest against the key baked into <em>this</em> build (<see cref="PublicKey"/>).</summary>
public static class UpdateSignature
{
    public const string PublicKey = "G1LyPsLnKN0g6wi9nSJ8VQvQYFbvt8NBV/R9JeuJnto=";

    /// <summary>Verifies <paramref name="signatureBase64"/> (of the raw manifest bytes) under <paramref name="publicKeyBase64"/>. False for any malformed input.</summary>
    public static bool Verify(byte[] data, string signatureBase64, string publicKeyBase64 = PublicKey)
    {
        try
        {
            var signature = Convert.FromBase64String(signatureBase64.Trim());
            var key = Convert.FromBase64String(publicKeyBase64.Trim());
            // Ed25519 signatures are 64 bytes and public keys 32; any other length is rejected
            // before import.
            if (signature.Length != 64 || key.Length != 32) return false;
            var algorithm = SignatureAlgorithm.Ed25519;
            var publicKey = NSec.Cryptography.PublicKey.Import(algorithm, key, KeyBlobFormat.RawPublicKey);
            return algorithm.Verify(publicKey, data, signature);
        }
        catch { return false; }
    }

    /// <summary>Reads the manifest; throws if it's empty or has no build number.</summary>
    public static UpdateManifest Parse(byte[] data)
    {
        var options = new System.Text.Json.JsonSerializerOptions(SeldaRia.Core.Api.ApiJson.Options)
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };
        var manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(data, options)
            ?? throw new InvalidDataException("Empty manifest.");
        // A missing build deserialises to zero, so this also catches a manifest that leaves it
        // out.
        if (manifest.Build <= 0) throw new InvalidDataException("The manifest has no build number.");
        return manifest;
    }

    /// <summary>A file's SHA-256, lower case hex.</summary>
    public static async Task<string> Sha256Async(string path, CancellationToken ct = default)
    {
        // Opens for async reading with a 1 MiB buffer; other readers may share the file but
        // writers may not.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        return Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
    }
}
