using System.Globalization;
using System.Text;

namespace SeldaRia.Viewer;

/// <summary>Delimited text: which delimiter a file uses, its rows (quotes as RFC 4180 has them), numbers and column letters.</summary>
public static class CsvParser
{
    public static IEnumerable<byte> Candidates => [(byte)',', (byte)';', (byte)'\t', (byte)'|'];

    public static string Name(byte delimiter) => delimiter switch
    {
        (byte)',' => "Comma",
        (byte)';' => "Semicolon",
        (byte)'\t' => "Tab",
        (byte)'|' => "Pipe",
        _ => "“" + (char)delimiter + "”",
    };

    /// <summary>
    /// The extension decides for .tsv, .tab and .psv; otherwise the candidate that splits the first
    /// lines most evenly into the most columns, comma when none splits them.
    /// </summary>
    public static byte Detect(byte[] utf8, string ext)
    {
        switch (ext.TrimStart('.').ToLowerInvariant())
        {
            case "tsv" or "tab": return (byte)'\t';
            case "psv": return (byte)'|';
        }
        var lines = Parse(utf8.AsSpan(0, Math.Min(utf8.Length, 64 * 1024)).ToArray(), 0).rows.Take(20).Select(r => r[0]).ToList();
        byte best = (byte)',';
        var bestScore = 0.0;
        foreach (var d in Candidates)
        {
            var counts = lines.Select(l => l.Count(c => c == d)).Where(n => n > 0).ToList();
            if (counts.Count == 0) continue;
            var score = counts.Count * (counts.Count(n => n == counts[0]) / (double)counts.Count) * Math.Log(counts[0] + 1);
            if (score > bestScore) { bestScore = score; best = d; }
        }
        return best;
    }

    /// <summary>The rows split at the delimiter (0 splits only lines), and the widest row's cell count.</summary>
    public static (List<string[]> rows, int width) Parse(byte[] utf8, byte delim)
    {
        var text = Encoding.UTF8.GetString(utf8).TrimStart('\uFEFF');
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        var width = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"' && cell.Length == 0 && delim != 0) quoted = true;
            else if (c == delim && delim != 0) { row.Add(cell.ToString()); cell.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow();
            }
            else cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) EndRow();
        return (rows, width);

        void EndRow()
        {
            row.Add(cell.ToString());
            cell.Clear();
            rows.Add(row.ToArray());
            width = Math.Max(width, row.Count);
            row.Clear();
        }
    }

    /// <summary>A cell read as a number: invariant digits, thousands commas allowed.</summary>
    public static bool TryNumber(string s, out double value) =>
        double.TryParse(s.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);

    /// <summary>A spreadsheet column name: 0 is A, 25 is Z, 26 is AA.</summary>
    public static string Letters(int col)
    {
        var name = "";
        for (var n = col + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>Rows ordered by a column: numbers by value when both cells are numbers, otherwise as text, ties kept in order.</summary>
    public static List<int> Sorted(List<int> rows, Func<int, int, string> cell, int col, bool asc)
    {
        int Compare(int a, int b)
        {
            string x = cell(a, col), y = cell(b, col);
            var result = TryNumber(x, out var nx) && TryNumber(y, out var ny) ? nx.CompareTo(ny)
                : string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
            return asc ? result : -result;
        }
        return asc ? rows.Order(Comparer<int>.Create(Compare)).ToList() : rows.OrderBy(r => r, Comparer<int>.Create(Compare)).ToList();
    }
}

/// <summary>The facts of one column: counts, and for numbers the range, mean, median and sum.</summary>
public sealed class ColumnStats
{
    private const int DistinctCap = 100_000;

    public string Name { get; private init; } = "";
    public bool Numeric { get; private init; }
    public int Count { get; private init; }
    public int Empty { get; private init; }
    public int Distinct { get; private init; }
    public bool DistinctCapped { get; private init; }
    public string? Min { get; private init; }
    public string? Max { get; private init; }
    public double? Mean { get; private init; }
    public double? Median { get; private init; }
    public double? Sum { get; private init; }
    /// <summary>The most common values, most common first.</summary>
    public List<(string value, int count)> Top { get; private init; } = [];

    public static ColumnStats Compute(int rowCount, Func<int, string> value, string name)
    {
        var counts = new Dictionary<string, int>();
        var numbers = new List<double>();
        var empty = 0;
        var numeric = true;
        for (var r = 0; r < rowCount; r++)
        {
            var v = value(r);
            if (string.IsNullOrWhiteSpace(v)) { empty++; continue; }
            if (counts.TryGetValue(v, out var n)) counts[v] = n + 1;
            else if (counts.Count < DistinctCap) counts[v] = 1;
            if (numeric && CsvParser.TryNumber(v, out var d)) numbers.Add(d);
            else numeric = false;
        }
        numeric &= numbers.Count > 0;
        numbers.Sort();
        var texts = counts.Keys.Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        return new ColumnStats
        {
            Name = name,
            Numeric = numeric,
            Count = rowCount,
            Empty = empty,
            Distinct = counts.Count,
            DistinctCapped = counts.Count >= DistinctCap,
            Min = numeric ? Num(numbers[0]) : texts.FirstOrDefault(),
            Max = numeric ? Num(numbers[^1]) : texts.LastOrDefault(),
            Mean = numeric ? numbers.Average() : null,
            Median = numeric ? (numbers[(numbers.Count - 1) / 2] + numbers[numbers.Count / 2]) / 2 : null,
            Sum = numeric ? numbers.Sum() : null,
            Top = counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(10).Select(kv => (kv.Key, kv.Value)).ToList(),
        };
    }

    /// <summary>A number for display: thousands separated, at most four decimals.</summary>
    public static string Num(double v) => v.ToString("#,##0.####", CultureInfo.InvariantCulture);
}
