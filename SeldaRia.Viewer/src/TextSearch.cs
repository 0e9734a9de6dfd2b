using System.Text.RegularExpressions;

namespace SeldaRia.Viewer;

/// <summary>A match position in the logical-line model. Columns are UTF-16 offsets
/// into the line text.</summary>
public readonly record struct TextMatch(int Line, int Column, int Length);

public static class TextSearch
{
    /// <summary>Find all matches of <paramref name="query"/> (plain substring or .NET regex) in
    /// the given lines. Capped at <paramref name="limit"/> matches to keep huge files responsive.</summary>
    public static List<TextMatch> Find(
        string[] lines, string query, bool caseSensitive, bool regex, CancellationToken ct, int limit = 20000)
    {
        var results = new List<TextMatch>();
        if (query.Length == 0) return results;
        Regex? rx = null;
        if (regex)
            rx = new Regex(query, RegexOptions.CultureInvariant | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase),
                TimeSpan.FromSeconds(2));
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (int i = 0; i < lines.Length && results.Count < limit; i++)
        {
            // Checks cancellation only every 1024 lines to keep per-line overhead low.
            if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
            string line = lines[i];
            if (rx is not null)
            {
                foreach (Match m in rx.Matches(line))
                {
                    // Empty matches such as "^" or "a*" are skipped since they have nothing to
                    // highlight.
                    if (m.Length == 0) continue;
                    results.Add(new TextMatch(i, m.Index, m.Length));
                    if (results.Count >= limit) break;
                }
            }
            else
            {
                int from = 0;
                while (from <= line.Length - query.Length)
                {
                    int at = line.IndexOf(query, from, comparison);
                    if (at < 0) break;
                    results.Add(new TextMatch(i, at, query.Length));
                    if (results.Count >= limit) break;
                    // Matches do not overlap: searching "aa" in "aaaa" gives columns 0 and 2.
                    from = at + Math.Max(1, query.Length);
                }
            }
        }
        return results;
    }
}
