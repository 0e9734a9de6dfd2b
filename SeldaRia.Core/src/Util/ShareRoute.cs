namespace SeldaRia.Core.Util;

/// A reference to a shared file, pulled from any of the shapes it travels in:
/// a `seldaria://` URI, a web link, or — when the user has typed it
/// themselves — the bare token. `Item` narrows the share down to one file.
public sealed record ShareRoute(string Token, string? Item = null, ShareAction Action = ShareAction.Open)
{
    // "seldaria://s?share={token}&item={id}" and "https://…/s/{token}?item={id}"
    // name the same share; `Parse` treats them as the same thing.
    public string Id => $"{Token}-{Item}-{Action}";

    /// <summary>
    /// Returns null for empty or whitespace input, for an unknown URI scheme, and for any token
    /// that fails `IsToken`, so callers never get a route with an unchecked token.
    /// </summary>
    public static ShareRoute? Parse(string raw)
    {
        var s = raw?.Trim() ?? "";
        if (s.Length == 0) return null;

        // File URIs are excluded, so a local path such as "/tmp/x" is never read as a link and
        // falls through to the bare-token check.
        if (Uri.TryCreate(s, UriKind.Absolute, out var uri) && !uri.IsFile)
        {
            var q = Query(uri);
            string? Named(string name) =>
                q.TryGetValue(name, out var v) && v.Length > 0 ? v : null;

            switch (uri.Scheme.ToLowerInvariant())
            {
                case "seldaria":
                    // Only the host decides the action: "save" in any letter case gives Save, and
                    // any other host gives Open.
                    if (Named("share") is not { } token || !IsToken(token)) return null;
                    return new ShareRoute(
                        token,
                        Named("item"),
                        string.Equals(uri.Host, "save", StringComparison.OrdinalIgnoreCase)
                            ? ShareAction.Save
                            : ShareAction.Open
                    );

                case "http":
                case "https":
                    var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    // The token is the segment right after the first "s", so "/en/s/abcd1234"
                    // yields "abcd1234"; a trailing "/s" with nothing after it is rejected.
                    var i = Array.IndexOf(parts, "s");
                    if (i < 0 || i + 1 >= parts.Length || !IsToken(parts[i + 1])) return null;
                    return new ShareRoute(parts[i + 1], Named("item"), ShareAction.Open);
            }

            return null;
        }

        return IsToken(s) ? new ShareRoute(s) : null;
    }

    /// <summary>
    /// Between 8 and 128 characters, using only ASCII letters, digits, '-' and '_'.
    /// </summary>
    static bool IsToken(string s) =>
        s.Length is >= 8 and <= 128 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// The one-time code inside a phone-link URL, if that's what `text` is.
    public static string? TelegramCode(string? text)
    {
        if (!Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri)) return null;
        // Matches either form, a "connect-telegram" host or a path ending in "/connect-telegram";
        // the path check is case-sensitive.
        if (!uri.Host.Equals("connect-telegram", StringComparison.OrdinalIgnoreCase)
            && !uri.AbsolutePath.EndsWith("/connect-telegram"))
            return null;
        return Query(uri).TryGetValue("code", out var code) && code.Length > 0 ? code : null;
    }

    // Decoded, `+` being a space. `Uri.Query` is the raw remainder after `?`,
    // so the query gets its own pass here.
    public static Dictionary<string, string> Query(Uri uri)
    {
        var result = new Dictionary<string, string>();
        foreach (var pair in uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            // '+' becomes a space before unescaping, so an encoded "%2B" still decodes to a
            // literal '+'.
            var name = Uri.UnescapeDataString((i < 0 ? pair : pair[..i]).Replace('+', ' '));
            var value = i < 0 ? "" : Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
            // With a repeated name the first value wins; a name with no '=' maps to "".
            result.TryAdd(name, value);
        }
        return result;
    }
}
