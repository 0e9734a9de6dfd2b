/*
 * Parses "-name value" command-line pairs into a lookup that ignores case, and answers lookups
 * from it.
 */
namespace SeldaRia.App;

/// <summary>Command-line debug flags, as on macOS: "-flag" with an optional value.</summary>
public static class DebugFlags {
    private static readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);

    public static void Load(string[] args) {
        for (int i = 0; i < args.Length; i++) {
            // Arguments that don't start with a single dash are skipped, and so are ones starting
            // with "--".
            if (!args[i].StartsWith('-') || args[i].StartsWith("--")) continue;
            string name = args[i][1..];
            // A value is taken only when the next argument doesn't start with '-'. For example,
            // ["-apiBase", "X", "-trace"] gives apiBase="X" and trace="YES". A repeated flag keeps
            // the last value.
            string value = i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[++i] : "YES";
            Values[name] = value;
        }
    }

    public static string? Get(string name) =>
        name.Equals("apiBase", StringComparison.OrdinalIgnoreCase) ? Values.GetValueOrDefault(name) : null;

    public static bool On(string name) =>
        Get(name) is { } v && (v == "YES" || v == "1" || v == "true");
}
