/*
 * Holds the values read from a font file's tables in public fields and collections for a reader to
 * fill, and derives family, style and full names from the name records.
 */
namespace SeldaRia.Viewer;

/// <summary>A TrueType / OpenType face as read from its tables: names, metrics, variation
/// axes, features and the Unicode coverage.</summary>
public sealed class FontFace
{
    public Dictionary<int, string> Names { get; } = new();
    public string Format = "";
    public int UnitsPerEm, Glyphs, Ascender, Descender, LineGap, CapHeight, XHeight;
    public int WeightClass, WidthClass;
    public double ItalicAngle;
    public bool Monospace, Italic, Bold;
    public DateTime? Created, Modified;
    public List<string> Tables { get; } = new();
    public List<int> CodePoints { get; } = new();
    public List<(string Tag, double Min, double Default, double Max)> Axes { get; } = new();
    public SortedSet<string> Features { get; } = new();

    /// <summary>
    /// Prefers name 16 and falls back to 1, then to an empty string; Style does the same with 17
    /// and 2.
    /// </summary>
    public string Family => Names.GetValueOrDefault(16) ?? Names.GetValueOrDefault(1) ?? "";
    public string Style => Names.GetValueOrDefault(17) ?? Names.GetValueOrDefault(2) ?? "";
    /// <summary>
    /// Without name 4 the full name is built and trimmed, so family "Inter" with an empty style
    /// gives "Inter".
    /// </summary>
    public string FullName => Names.GetValueOrDefault(4) ?? $"{Family} {Style}".Trim();
    public bool IsVariable => Axes.Count > 0;
}
