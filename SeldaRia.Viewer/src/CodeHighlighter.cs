/*
 * Holds per-language lexing settings: string delimiters, comment markers, word sets and flags,
 * with defaults that each language can override.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>
/// Escape defaults to true and Multiline to false, so a two-argument rule is a single-line string
/// with escapes.
/// </summary>
public sealed record StringRule(string Open, string Close, bool Escape = true, bool Multiline = false);
public sealed class LanguageSpec
{
    public LexStyle Style;

    public bool CapitalizedTypes;
    public bool PreprocessorHash;

    public char? AttributePrefix;
    public bool CaseInsensitive;
    public bool JsonKeys;

    /// <summary>
    /// Both comment lists start as empty arrays rather than null.
    /// </summary>
    public string[] LineComments = System.Array.Empty<string>();
    public (string Open, string Close)[] BlockComments = System.Array.Empty<(string Open, string Close)>();

    /// <summary>
    /// By default, double and single quotes both delimit escaped single-line strings.
    /// </summary>
    public StringRule[] Strings = new[]
    {
        new StringRule("\"", "\"", true),
        new StringRule("'", "'", true)
    };

    public HashSet<string> Keywords = new();
    public HashSet<string> Types = new();
    /// <summary>
    /// These sets use the default case-sensitive string comparer.
    /// </summary>
    public HashSet<string> Constants = new() { "true", "false", "null", "nil" };
    public HashSet<char> VariablePrefixes = new();
    public HashSet<char> IdentExtra = new();
}
