/*
 * Classifies source text into spans of (start, length, kind) for colouring and renders them as
 * HTML. One highlighter is built per language from its spec and cached. Tokenize picks one of four
 * scanners from the spec's lexing style: code-like (also used for CSS), markup, markdown, or
 * line-oriented formats. Each scanner walks the string once, appending tokens into a fresh list,
 * and takes and returns a LexState. That state lets a construct still open at the end of one chunk
 * resume in the next: block comments, multiline strings, markup comments or CDATA, code fences, an
 * email body, or CSS brace depth. Html then escapes the text and wraps each token in a span whose
 * class comes from CssClass, and Css emits matching rules from CssClass and Rgb.
 */
using System.Linq;
using System.Text;

namespace SeldaRia.Viewer;

/// <summary>
/// Byte-sized span categories; CssClass and Rgb give every member except Plain its own class name
/// and colour, and Plain tokens are simply never produced by the scanners.
/// </summary>
public enum TokenKind : byte
{
    Plain, Keyword, Type, String, Number, Comment, Preprocessor, Function,
    Attribute, Tag, AttrName, Constant, Variable, Heading, Emphasis, Strong, Link, Code,
    Inserted, Deleted, Key, Punctuation, Regex, Error, Warning, Info,
}

/// Span classifier.
public sealed class SyntaxHighlighter
{
    private readonly LanguageSpec _spec;

    /// <summary>
    /// Shared by all threads and guarded by locking the dictionary itself; because instances are
    /// reused, every Tokenize call keeps its mutable scan state in locals and never writes to
    /// fields.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<SyntaxLanguage, SyntaxHighlighter> Cache = new();

    public static SyntaxHighlighter For(SyntaxLanguage language)
    {
        lock (Cache)
        {
            // Creation happens inside the lock, so each language gets exactly one instance even
            // under concurrent first calls.
            return Cache.TryGetValue(language, out var h) ? h : Cache[language] = new(language);
        }
    }

    /// <summary>
    /// String rules sorted longest opener first, so a multi-character opener is tried before a
    /// one-character opener that is its prefix; LexState.Index for an open string indexes this
    /// sorted array, which stays stable because the instance is cached.
    /// </summary>
    private readonly (string Open, string Close, bool Escape, bool Multiline)[] _strings;
    /// <summary>
    /// When the spec is case-insensitive this is a lower-cased copy, and identifiers are
    /// lower-cased before lookup; otherwise the spec's own set is used directly.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _keywords;

    public SyntaxHighlighter(SyntaxLanguage language)
    {
        _spec = SyntaxLanguages.Spec(language);
        // OrderByDescending is a stable sort, so rules with openers of equal length keep their
        // order from the spec.
        _strings = [.. _spec.Strings.Select(s => (s.Open, s.Close, s.Escape, s.Multiline))
                                    .OrderByDescending(s => s.Item1.Length)];
        _keywords = _spec.CaseInsensitive
            ? new(System.Linq.Enumerable.Select(_spec.Keywords, k => k.ToLowerInvariant()))
            : _spec.Keywords;
    }

    public bool IsPlain => _spec.Style == LexStyle.Plain;

    /// <summary>
    /// Convenience entry that goes through the cache; the default state means scanning starts
    /// outside any open construct.
    /// </summary>
    public static (System.Collections.Generic.List<SyntaxToken> Tokens, LexState End) Tokenize(
        string text, SyntaxLanguage language, LexState state = default)
        => For(language).Tokenize(text, state);

    /// <summary>
    /// A style with no scanner yields no tokens and hands the incoming state back unchanged, so a
    /// caller chaining chunks loses nothing.
    /// </summary>
    public (System.Collections.Generic.List<SyntaxToken> Tokens, LexState End) Tokenize(
        string u, LexState start) => _spec.Style switch
    {
        LexStyle.Code or LexStyle.Css => Code(u, start),
        LexStyle.Markup => Markup(u, start),
        LexStyle.Markdown => Markdown(u, start),
        LexStyle.Yaml or LexStyle.Ini or LexStyle.Diff or LexStyle.Log or LexStyle.Email => Lines(u, start),
        _ => ([], start),
    };

    /// <summary>
    /// Accepts ASCII letters, underscore and any char at or above 128, so every non-ASCII
    /// character, letter or not, can start an identifier.
    /// </summary>
    private static bool IsIdentStart(char c) => (uint)c is >= 'a' and <= 'z' or >= 'A' and <= 'Z'
        or '_' or >= 128;

    /// <summary>
    /// The unsigned cast makes chars below '0' wrap to huge values, so a single comparison tests
    /// for 0-9.
    /// </summary>
    private static bool IsDigit(char c) => (uint)(c - '0') <= 9;

    /// <summary>
    /// Adds the spec's IdentExtra characters to letters and digits for characters after the first.
    /// </summary>
    private bool IsIdent(char c) => IsIdentStart(c) || IsDigit(c) || _spec.IdentExtra.Contains(c);

    /// <summary>
    /// Ordinal comparison with bounds checks; an empty pattern or an index that would run past the
    /// end gives false rather than throwing.
    /// </summary>
    private static bool Matches(string u, int i, string pattern)
        => pattern.Length > 0 && i >= 0 && i + pattern.Length <= u.Length
            && string.CompareOrdinal(u, i, pattern, 0, pattern.Length) == 0;

    /// <summary>
    /// Returns -1 for an empty pattern or a start at or past the end, so callers treat both like
    /// "terminator not found".
    /// </summary>
    private static int Find(string u, int from, string pattern)
        => pattern.Length == 0 || from >= u.Length ? -1 : u.IndexOf(pattern, from, System.StringComparison.Ordinal);

    /// <summary>
    /// Index of the next '\n' at or after from, or the length when there is none; a trailing '\r'
    /// stays inside the line.
    /// </summary>
    private static int LineEnd(string u, int from)
    {
        var n = u.IndexOf('\n', System.Math.Min(from, u.Length));
        return n < 0 ? u.Length : n;
    }

    /// <summary>
    /// Returns the exclusive end of a number starting at i. For "3.14e+2f", the dot is taken
    /// because a digit follows it, the exponent because a digit follows the sign, and the suffix
    /// loop then takes 'f', giving the full eight characters.
    /// </summary>
    private int ScanNumber(string u, int i)
    {
        var p = i; var n = u.Length;
        // The prefixed branch accepts hex letters and underscores whatever the radix letter was,
        // so "0b1f" is scanned as one number.
        if (u[p] == '0' && p + 1 < n && "xXbBoO".IndexOf(u[p + 1]) >= 0)
        {
            p += 2;
            while (p < n && (IsDigit(u[p]) || (u[p] | 32) is >= 'a' and <= 'f' || u[p] == '_')) p++;
        }
        else
        {
            while (p < n && (IsDigit(u[p]) || u[p] == '_' || (u[p] == '.' && p + 1 < n && IsDigit(u[p + 1])))) p++;
            // The exponent is taken only when a digit follows 'e' or the sign; in "2em" p stays on
            // 'e', and the suffix loop below then absorbs "em" as a unit.
            if (p < n && u[p] is 'e' or 'E')
            {
                var q = p + 1;
                if (q < n && u[q] is '+' or '-') q++;
                if (q < n && IsDigit(u[q]))
                {
                    p = q;
                    while (p < n && IsDigit(u[p])) p++;
                }
            }
        }
        // numeric suffix / unit
        while (p < n && (IsIdentStart(u[p]) || IsDigit(u[p])) && u[p] < 128) p++;
        // In CSS a trailing percent sign is part of the value, so "50%" becomes one Number token.
        if (p < n && u[p] == '%' && _spec.Style == LexStyle.Css) p++;
        return p;
    }

    /// <summary>
    /// Scans from just after the opener and returns the exclusive end plus whether the string ended
    /// inside this text. A backslash skips the next char, so an escaped quote does not close. A
    /// non-multiline string cut by a newline counts as closed at the newline, so it never carries
    /// state into the next line.
    /// </summary>
    private static (int End, bool Closed) ScanString(string u, int i, (string Open, string Close, bool Escape, bool Multiline) rule)
    {
        var p = i; var n = u.Length;
        while (p < n)
        {
            var ch = u[p];
            if (rule.Escape && ch == '\\') { p += 2; continue; }
            if (ch == rule.Close[0] && Matches(u, p, rule.Close)) return (p + rule.Close.Length, true);
            if (ch == '\n' && !rule.Multiline) return (p, true);
            p++;
        }
        // Reaching the end of the text, including after an escape that jumps past it, reports the
        // string as still open.
        return (n, false);
    }

    // ---------- code-like

    private (System.Collections.Generic.List<SyntaxToken> Tokens, LexState End) Code(string u, LexState start)
    {
        // Capacity is a rough guess of one token per six chars, at least four.
        var tokens = new System.Collections.Generic.List<SyntaxToken>(System.Math.Max(4, u.Length / 6));
        var n = u.Length;
        int i = 0;
        // True while only whitespace has been seen on the current line; the preprocessor rule
        // needs it.
        bool bol = true;
        // CSS brace nesting carried across chunks via LexState.Depth; it decides whether a word is
        // a selector or a property.
        int depth = start.Depth;
        var blocks = _spec.BlockComments;

        // Resuming inside a block comment: if its closer is absent the whole chunk is comment and
        // the incoming state is returned as is.
        if (start.Kind == LexKind.BlockComment && start.Index < blocks.Length)
        {
            var end = Find(u, 0, blocks[start.Index].Close);
            if (end < 0) { tokens.Add(new(0, n, TokenKind.Comment)); return (tokens, start); }
            i = end + blocks[start.Index].Close.Length;
            tokens.Add(new(0, i, TokenKind.Comment));
        }
        else if (start.Kind == LexKind.String && start.Index < _strings.Length)
        {
            // Resuming inside a multiline string: the string rule is found by the index stored in
            // the state.
            var (end, closed) = ScanString(u, 0, _strings[start.Index]);
            tokens.Add(new(0, end, TokenKind.String));
            if (!closed) return (tokens, start);
            i = end;
        }

        // Each pass either emits a token and jumps past it or moves one char. The order of checks
        // is significant: comments come before strings, which come before numbers, attributes,
        // variables, identifiers and CSS punctuation.
        while (i < n)
        {
            var c = u[i];
            if (c == '\n') { bol = true; i++; continue; }
            if (c is ' ' or '\t' or '\r') { i++; continue; }
            // Captured before bol is cleared, so the '#' check below still knows it was the first
            // non-blank char of the line.
            var atBol = bol;
            bol = false;

            // line comments
            bool done = false;
            foreach (var pre in _spec.LineComments)
            {
                // Comparing the first char first avoids a full Matches call for most positions.
                if (c != pre[0] || !Matches(u, i, pre)) continue;
                var e = LineEnd(u, i);
                tokens.Add(new(i, e - i, TokenKind.Comment));
                i = e;
                done = true;
                break;
            }
            if (done) continue;

            // Block comment rules are tried in spec order, and a match's index is what goes into
            // the state when the comment stays open.
            for (int b = 0; b < blocks.Length; b++)
            {
                var (open, close) = blocks[b];
                if (c != open[0] || !Matches(u, i, open)) continue;
                var end = Find(u, i + open.Length, close);
                if (end < 0)
                {
                    tokens.Add(new(i, n - i, TokenKind.Comment));
                    // Returning here resets CSS depth to 0 in the saved state.
                    return (tokens, new LexState(LexKind.BlockComment, b, 0));
                }
                tokens.Add(new(i, end + close.Length - i, TokenKind.Comment));
                i = end + close.Length;
                done = true;
                break;
            }
            if (done) continue;

            // A '#' is a directive only as the first non-blank char of a line.
            if (_spec.PreprocessorHash && c == '#' && atBol)
            {
                var e = LineEnd(u, i);
                while (e > 0 && e < n && u[e - 1] == '\\') e = LineEnd(u, e + 1);
                tokens.Add(new(i, e - i, TokenKind.Preprocessor));
                i = e;
                continue;
            }

            // strings
            for (int k = 0; k < _strings.Length; k++)
            {
                var rule = _strings[k];
                if (c != rule.Open[0] || !Matches(u, i, rule.Open)) continue;
                // Rust lifetimes/labels (`'a`, `'static`, `'_`): three-quote forms are char literals
                if (c == '\'' && rule.Open.Length == 1 && _spec.AttributePrefix == '#'
                    && i + 2 < n && u[i + 2] != '\'' && u[i + 1] != '\\') break;
                // ScanString begins after the opener, but the token starts at i, so the opener is
                // inside the String span.
                var (end, closed) = ScanString(u, i + rule.Open.Length, rule);
                var kind = TokenKind.String;
                // For specs with JSON keys, a string followed by optional spaces or tabs and a
                // colon, as in "name" : 1, is tagged Key instead of String.
                if (_spec.JsonKeys)
                {
                    var p = end;
                    while (p < n && u[p] is ' ' or '\t') p++;
                    if (p < n && u[p] == ':') kind = TokenKind.Key;
                }
                tokens.Add(new(i, end - i, kind));
                // Only a multiline rule left open carries state; an open single-line string simply
                // ends at the end of text.
                if (!closed && rule.Multiline) return (tokens, new LexState(LexKind.String, k, 0));
                i = end;
                done = true;
                break;
            }
            if (done) continue;

            // numbers
            if (IsDigit(c) || (c == '.' && i + 1 < n && IsDigit(u[i + 1]) && (i == 0 || !IsIdent(u[i - 1]))))
            {
                if (i > 0 && IsIdent(u[i - 1])) { i++; continue; } // digit inside identifier
                // Reached for a digit that does not follow an identifier char, or for a dot
                // leading a digit at the start of a word such as ".5".
                var end = ScanNumber(u, i);
                tokens.Add(new(i, end - i, TokenKind.Number));
                i = end;
                continue;
            }

            // attributes
            if (_spec.AttributePrefix is { } ap && c == ap && i + 1 < n)
            {
                // A '#[' attribute runs to the first ']' on the same line, bracket included, or to
                // the line end when there is none.
                if (ap == '#' && u[i + 1] == '[')
                {
                    var e = i; while (e < n && u[e] != ']' && u[e] != '\n') e++;
                    var stop = System.Math.Min(n, e + 1);
                    tokens.Add(new(i, stop - i, TokenKind.Attribute));
                    i = stop;
                    continue;
                }
                // The prefix and a dotted name form one token; if that whole text, prefix
                // included, is in the keyword set it is tagged Keyword instead.
                if (IsIdentStart(u[i + 1]))
                {
                    var e = i + 1; while (e < n && (IsIdent(u[e]) || u[e] == '.')) e++;
                    var name = u.Substring(i, e - i);
                    tokens.Add(new(i, e - i, _keywords.Contains(name) ? TokenKind.Keyword : TokenKind.Attribute));
                    i = e;
                    continue;
                }
            }

            // variables
            if (_spec.VariablePrefixes.Contains(c) && i + 1 < n)
            {
                // Three shapes after a variable prefix: a braced name up to '}' or line end, a
                // parenthesis (left untouched outside CSS), or a run of identifier chars or
                // digits.
                var d = u[i + 1];
                var e = i + 1;
                if (d == '{') { while (e < n && u[e] != '}' && u[e] != '\n') e++; e = System.Math.Min(n, e + 1); }
                else if (d == '(' && _spec.Style != LexStyle.Css)
                {
                    // Leaving e at i + 1 means no Variable token is made, so a prefix before '('
                    // is not coloured as a variable outside CSS.
                    e = i + 1;
                }
                else
                {
                    e = i + 1; while (e < n && (IsIdent(u[e]) || IsDigit(u[e]))) e++;
                    // A prefix followed by none of those chars may still take exactly one char
                    // from this fixed set as its name.
                    if (e == i + 1 && e < n && "@#?$!*-0".IndexOf(u[e]) >= 0) e++;
                }
                if (e > i + 1)
                {
                    tokens.Add(new(i, e - i, TokenKind.Variable));
                    i = e;
                    continue;
                }
            }

            // identifiers
            if (IsIdentStart(c) || (_spec.IdentExtra.Contains(c) && _spec.Style != LexStyle.Css
                && c != '-' && c != '\''))
            {
                // Besides normal starts, IdentExtra chars may begin a word except in CSS, and
                // except '-' and the single quote.
                var e = i + 1; while (e < n && IsIdent(u[e])) e++;
                var len = e - i;
                var kind = TokenKind.Plain;
                // Words longer than 32 chars skip the keyword, constant and type lookups.
                if (len <= 32)
                {
                    var word = u.Substring(i, len);
                    // Keyword and type lookups use the lower-cased form in case-insensitive specs,
                    // while constants are always matched on the exact text.
                    var key = _spec.CaseInsensitive ? word.ToLowerInvariant() : word;
                    if (_keywords.Contains(key)) kind = TokenKind.Keyword;
                    else if (_spec.Constants.Contains(word)) kind = TokenKind.Constant;
                    else if (_spec.Types.Contains(key)) kind = TokenKind.Type;
                }
                // Fallback rules for words in no list. In CSS, a word inside braces followed by a
                // colon is a property name and any word at depth 0 is a selector tag. Elsewhere a
                // word followed by '(' is a function, and with CapitalizedTypes an
                // uppercase-initial word not after '.' is a type.
                if (kind == TokenKind.Plain)
                {
                    var p = e; while (p < n && u[p] is ' ' or '\t') p++;
                    if (_spec.Style == LexStyle.Css)
                    {
                        if (depth > 0 && p < n && u[p] == ':') kind = TokenKind.AttrName;
                        else if (depth == 0) kind = TokenKind.Tag;
                    }
                    else if (p < n && u[p] == '(') kind = TokenKind.Function;
                    else if (_spec.CapitalizedTypes && c is >= 'A' and <= 'Z' && (i <= 0 || u[i - 1] != '.'))
                        kind = TokenKind.Type;
                }
                // Plain words get no token at all; Html writes them as escaped text between spans.
                if (kind != TokenKind.Plain) tokens.Add(new(i, len, kind));
                i = e;
                continue;
            }

            // css structural
            if (_spec.Style == LexStyle.Css)
            {
                // Braces are only counted, never emitted; depth never drops below zero, so a stray
                // '}' cannot make it negative.
                if (c == '{') depth++;
                else if (c == '}') depth = System.Math.Max(0, depth - 1);
                // At the top level ".name" is tagged Type and "#name" Attribute, each consuming
                // identifier chars and hyphens.
                if (c == '.' || c == '#')
                {
                    if (depth == 0 && i + 1 < n && (IsIdentStart(u[i + 1]) || u[i + 1] == '-'))
                    {
                        var e = i + 1; while (e < n && (IsIdent(u[e]) || u[e] == '-')) e++;
                        tokens.Add(new(i, e - i, c == '.' ? TokenKind.Type : TokenKind.Attribute));
                        i = e;
                        continue;
                    }
                }
                // Inside braces a '#' starts a value such as a hex colour and is tagged Number.
                if (c == '#' && depth > 0)
                {
                    var e = i + 1; while (e < n && IsIdent(u[e])) e++;
                    tokens.Add(new(i, e - i, TokenKind.Number));
                    i = e;
                    continue;
                }
                // At-rules take the '@' plus the following name and hyphens as a Keyword.
                if (c == '@')
                {
                    var e = i + 1; while (e < n && (IsIdent(u[e]) || u[e] == '-')) e++;
                    tokens.Add(new(i, e - i, TokenKind.Keyword));
                    i = e;
                    continue;
                }
                if (c == '!' && Matches(u, i, "!important"))
                {
                    // The length 10 is exactly "!important".
                    tokens.Add(new(i, 10, TokenKind.Keyword));
                    i += 10;
                    continue;
                }
            }

            // Any character no rule claimed is skipped without a token.
            i++;
        }
        // Depth survives into the next chunk only for CSS; other code-like languages always end in
        // a plain state.
        return (tokens, new LexState(LexKind.Plain, 0, _spec.Style == LexStyle.Css ? depth : 0));
    }

    // ---------- markup

    private (System.Collections.Generic.List<SyntaxToken> Tokens, LexState End) Markup(string u, LexState start)
    {
        var tokens = new System.Collections.Generic.List<SyntaxToken>();
        var n = u.Length;
        int i = 0;

        // Resuming inside a markup comment or CDATA section: the text up to its terminator
        // continues that token, or the whole chunk does if none appears.
        if (start.Kind is LexKind.MarkupComment or LexKind.Cdata)
        {
            var terminator = start.Kind == LexKind.Cdata ? "]]>" : "-->";
            var kind = start.Kind == LexKind.Cdata ? TokenKind.String : TokenKind.Comment;
            var end = Find(u, 0, terminator);
            if (end < 0) { tokens.Add(new(0, n, kind)); return (tokens, start); }
            i = end + terminator.Length;
            tokens.Add(new(0, i, kind));
        }

        while (i < n)
        {
            var c = u[i];
            if (c == '<')
            {
                // A comment "<!--" is checked before the generic "<!" case below, which would
                // otherwise swallow it only up to the first '>'.
                if (Matches(u, i, "<!--"))
                {
                    var end = Find(u, i + 4, "-->");
                    // An unclosed comment saves the MarkupComment state so the next chunk keeps
                    // looking for "-->".
                    if (end < 0) { tokens.Add(new(i, n - i, TokenKind.Comment)); return (tokens, new LexState(LexKind.MarkupComment, 0, 0)); }
                    tokens.Add(new(i, end + 3 - i, TokenKind.Comment));
                    i = end + 3;
                    continue;
                }
                if (Matches(u, i, "<![CDATA["))
                {
                    var end = Find(u, i, "]]>");
                    if (end < 0) { tokens.Add(new(i, n - i, TokenKind.String)); return (tokens, new LexState(LexKind.Cdata, 0, 0)); }
                    tokens.Add(new(i, end + 3 - i, TokenKind.String));
                    i = end + 3;
                    continue;
                }
                // Doctype-like declarations and processing instructions run to the first '>' and
                // become one Preprocessor token.
                if (i + 1 < n && (u[i + 1] == '?' || u[i + 1] == '!'))
                {
                    var e = i; while (e < n && u[e] != '>') e++;
                    var stop = System.Math.Min(n, e + 1);
                    tokens.Add(new(i, stop - i, TokenKind.Preprocessor));
                    i = stop;
                    continue;
                }
                // The tag token covers '<', an optional '/', and a name of identifier chars plus
                // ':' '-' '.'.
                var p = i + 1;
                if (p < n && u[p] == '/') p++;
                var nameStart = p;
                while (p < n && (IsIdent(u[p]) || u[p] is ':' or '-' or '.')) p++;
                // A '<' without a name after it is left as plain text.
                if (p == nameStart) { i++; continue; }
                tokens.Add(new(i, p - i, TokenKind.Tag));
                // attributes
                var t = p;
                // Attribute scan stops at the first '>' outside quotes; quoted values can contain
                // '>' and run until the matching quote, or to the end of the text.
                while (t < n && u[t] != '>')
                {
                    var ch = u[t];
                    if (ch is '"' or '\'')
                    {
                        var e = t + 1; while (e < n && u[e] != ch) e++;
                        var stop = System.Math.Min(n, e + 1);
                        tokens.Add(new(t, stop - t, TokenKind.String));
                        t = stop;
                    }
                    else if (IsIdentStart(ch))
                    {
                        var e = t; while (e < n && (IsIdent(u[e]) || u[e] is ':' or '-' or '.')) e++;
                        tokens.Add(new(t, e - t, TokenKind.AttrName));
                        t = e;
                    }
                    else if (ch == '<') break; // unclosed tag
                    else t++;
                }
                // The closing '>' or '/>' becomes its own Tag token, so attributes between the
                // name and the end stay separately coloured.
                if (t < n && u[t] == '>')
                {
                    var selfClose = t > 0 && u[t - 1] == '/' ? t - 1 : t;
                    tokens.Add(new(selfClose, t + 1 - selfClose, TokenKind.Tag));
                    t++;
                }
                // When the scan stopped at a nested '<', i points at it and the next pass treats
                // it as a new tag.
                i = t;
                continue;
            }
            if (c == '&')
            {
                // Entities are capped at 12 chars and must end with ';', e.g. "&amp;" or "&#160;";
                // otherwise '&' is plain.
                var e = i + 1; while (e < n && e - i < 12 && (IsIdent(u[e]) || u[e] == '#')) e++;
                // The run before ';' is limited to identifier chars and '#', so "&a b;" stays
                // plain.
                if (e < n && u[e] == ';')
                {
                    tokens.Add(new(i, e + 1 - i, TokenKind.Constant));
                    i = e + 1;
                    continue;
                }
            }
            i++;
        }
        // Markup carries state only through the early returns above; finishing the loop always
        // means a clean start.
        return (tokens, LexState.Start);
    }

    // ---------- markdown

    private (System.Collections.Generic.List<SyntaxToken> Tokens, LexState End) Markdown(string u, LexState start)
    {
        var tokens = new System.Collections.Generic.List<SyntaxToken>();
        var n = u.Length;
        // Inside a code fence every line is code until a fence line appears; the state records
        // only that a fence is open.
        var fenced = start.Kind == LexKind.Fence;
        var i = 0;
        // Using <= lets an empty text, or the empty line after a trailing newline, pass once; the
        // break near the end of the loop prevents an endless loop.
        while (i <= n)
        {
            var eol = LineEnd(u, i);
            var line = u.AsSpan(i, eol - i);
            var trimmed = 0;
            while (trimmed < line.Length && line[trimmed] is ' ' or '\t') trimmed++;
            // A fence needs three backticks or three tildes after indentation; the closing fence
            // need not use the same char as the opening one.
            var fence = trimmed + 2 < line.Length
                && ((line[trimmed] == '`' && line[trimmed + 1] == '`' && line[trimmed + 2] == '`')
                    || (line[trimmed] == '~' && line[trimmed + 1] == '~' && line[trimmed + 2] == '~'));
            if (fenced)
            {
                // Blank lines inside a fence get no token; the closing fence line itself is
                // Punctuation.
                if (eol > i) tokens.Add(new(i, eol - i, fence ? TokenKind.Punctuation : TokenKind.Code));
                if (fence) fenced = false;
            }
            else if (fence)
            {
                tokens.Add(new(i, eol - i, TokenKind.Punctuation));
                fenced = true;
            }
            else if (trimmed < line.Length && u[i + trimmed] == '#')
                tokens.Add(new(i, eol - i, TokenKind.Heading));
            else if (trimmed < line.Length && u[i + trimmed] == '>')
                tokens.Add(new(i, eol - i, TokenKind.Comment));
            else
            {
                // A "-", "*" or "+" followed by a space marks a list item, and only the marker
                // char is tagged.
                if (trimmed < line.Length && (u[i + trimmed] == '-' || u[i + trimmed] == '*' || u[i + trimmed] == '+')
                    && trimmed + 1 < line.Length && u[i + trimmed + 1] == ' ')
                    tokens.Add(new(i + trimmed, 1, TokenKind.Keyword));
                else if (trimmed < line.Length && IsDigit(u[i + trimmed]))
                {
                    var p = i + trimmed;
                    while (p < eol && IsDigit(u[p])) p++;
                    // An ordered marker such as "12." or "3)" is tagged including its dot or
                    // parenthesis; digits without one get no marker token.
                    if (p < eol && (u[p] == '.' || u[p] == ')')) tokens.Add(new(i + trimmed, p + 1 - (i + trimmed), TokenKind.Keyword));
                }
                // Inline scanning starts at the first non-blank char, so a list marker can also be
                // read as the start of an emphasis run; Html keeps only the first of overlapping
                // tokens.
                Inline(u, i + trimmed, eol, tokens);
            }
            if (eol >= n) break;
            i = eol + 1;
        }
        // Only an open fence is carried into the next chunk.
        return (tokens, fenced ? new LexState(LexKind.Fence, 0, 0) : LexState.Start);
    }

    /// <summary>
    /// Scans one line, [from, end), for code spans, emphasis and links. Unmatched delimiters fall
    /// through to the next check and finally advance by one char.
    /// </summary>
    private static void Inline(string u, int from, int end, System.Collections.Generic.List<SyntaxToken> tokens)
    {
        int i = from;
        while (i < end)
        {
            var c = u[i];
            if (c == '`')
            {
                var e = i + 1; while (e < end && u[e] != '`') e++;
                if (e < end) { tokens.Add(new(i, e + 1 - i, TokenKind.Code)); i = e + 1; continue; }
            }
            if (c == '*' || c == '_')
            {
                // A doubled delimiter makes Strong and needs a doubled closer; a single one makes
                // Emphasis. For "**a**" runLen is 2, the closer is found at offset 3, and the
                // token spans all five chars.
                var double_ = i + 1 < end && u[i + 1] == c;
                var runLen = double_ ? 2 : 1;
                var e = i + runLen;
                while (e < end && !(u[e] == c && (!double_ || (e + 1 < end && u[e + 1] == c)))) e++;
                // The run must close on the same line and enclose at least one char, so "**" alone
                // or "****" stays plain.
                if (e < end && e > i + runLen)
                {
                    tokens.Add(new(i, e + runLen - i, double_ ? TokenKind.Strong : TokenKind.Emphasis));
                    i = e + runLen;
                    continue;
                }
            }
            if (c == '[' || (c == '!' && i + 1 < end && u[i + 1] == '['))
            {
                var e = i; while (e < end && u[e] != ']') e++;
                // A link needs "(" right after "]"; the span then runs to ")" or to the line end
                // when the parenthesis is never closed.
                if (e + 1 < end && u[e + 1] == '(')
                {
                    var p = e + 1; while (p < end && u[p] != ')') p++;
                    var stop = System.Math.Min(end, p + 1);
                    tokens.Add(new(i, stop - i, TokenKind.Link));
                    i = stop;
                    continue;
                }
            }
            i++;
        }
    }

    // ---------- line oriented formats

    private (System.Collections.Generic.List<SyntaxToken> Tokens, LexState End) Lines(string u, LexState start)
    {
        var tokens = new System.Collections.Generic.List<SyntaxToken>();
        var n = u.Length;
        int i = 0;
        // Only a resumed EmailBody state skips the header section; any other state starts in the
        // headers.
        var inHeaders = start.Kind != LexKind.EmailBody;
        while (i <= n)
        {
            var eol = LineEnd(u, i);
            var indent = i;
            while (indent < eol && u[indent] is ' ' or '\t') indent++;
            // All four line formats share the line loop; only Email keeps state between lines.
            switch (_spec.Style)
            {
                case LexStyle.Diff:
                    if (indent < eol)
                    {
                        // File header lines starting with "+++" or "---" are tested before the
                        // single '+' and '-' cases, which would otherwise claim them. The first
                        // char is read at the line start, not after indentation.
                        var kind = Matches(u, i, "+++") || Matches(u, i, "---") ? TokenKind.Strong
                            : u[i] switch
                            {
                                '@' => TokenKind.Preprocessor,
                                '-' => TokenKind.Deleted,
                                '+' => TokenKind.Inserted,
                                _ => Matches(u, i, "diff ") || Matches(u, i, "index ") ? TokenKind.Keyword : TokenKind.Plain,
                            };
                        if (kind != TokenKind.Plain) tokens.Add(new(i, eol - i, kind));
                    }
                    break;
                case LexStyle.Log:
                    LogLine(u, i, eol, tokens);
                    break;
                case LexStyle.Email:
                    if (inHeaders)
                    {
                        // A line that is empty or only "\r" ends the header block; every later
                        // line is body.
                        if (eol == i || (eol == i + 1 && u[i] == '\r')) inHeaders = false; // blank line ends headers
                        else if (u[i] is not (' ' or '\t'))
                        {
                            // Header lines starting with whitespace are continuations and get no
                            // key; otherwise the name through its colon is tagged.
                            var colon = u.IndexOf(':', i, eol - i);
                            if (colon >= 0) tokens.Add(new(i, colon - i + 1, TokenKind.Key));
                        }
                    }
                    else if (indent < eol && u[indent] == '>') tokens.Add(new(i, eol - i, TokenKind.Comment));
                    break;
                default:
                    if (indent < eol)
                    {
                        var c = u[indent];
                        // '#' starts a comment in every default format, ';' only in INI.
                        if (c == '#' || (c == ';' && _spec.Style == LexStyle.Ini))
                            tokens.Add(new(indent, eol - indent, TokenKind.Comment));
                        else if (_spec.Style == LexStyle.Ini && c == '[')
                            tokens.Add(new(indent, eol - indent, TokenKind.Type));
                        else if (_spec.Style == LexStyle.Yaml && Matches(u, indent, "---"))
                            tokens.Add(new(indent, eol - indent, TokenKind.Preprocessor));
                        else KeyValueLine(u, indent, eol, tokens);
                    }
                    break;
            }
            if (eol >= n) break;
            i = eol + 1;
        }
        // Only an email whose headers ended carries state; that EmailBody state makes the next
        // chunk skip header rules.
        return (tokens, _spec.Style == LexStyle.Email && !inHeaders ? new LexState(LexKind.EmailBody, 0, 0) : LexState.Start);
    }

    /// <summary>
    /// Splits a YAML or INI line into key and value. A YAML list dash comes first. The separator is
    /// found outside quotes. The value is then scanned for strings, comments, anchors, numbers,
    /// constants and block scalar markers.
    /// </summary>
    private void KeyValueLine(string u, int start, int end, System.Collections.Generic.List<SyntaxToken> tokens)
    {
        var p = start;
        var isYaml = _spec.Style == LexStyle.Yaml;
        if (isYaml && u[p] == '-' && p + 1 < end && u[p + 1] == ' ')
        {
            tokens.Add(new(p, 1, TokenKind.Keyword));
            p += 2;
            while (p < end && u[p] == ' ') p++;
        }
        var sep = isYaml ? ':' : '=';
        var q = p; char quote = '\0';
        while (q < end)
        {
            var ch = u[q];
            // Separators and comment marks inside quotes are ignored until the same quote char
            // appears again.
            if (quote != 0) { if (ch == quote) quote = '\0'; }
            else if (ch is '"' or '\'') quote = ch;
            else if (ch == sep && (!isYaml || q + 1 >= end || u[q + 1] == ' ')) break;
            else if (_spec.Style == LexStyle.Ini && ch == ':' && u.IndexOf('=', p, q - p) < 0 && q + 1 < end && u[q + 1] == ' ') break;
            else if (ch == '#' && q > p && u[q - 1] == ' ') { q = end; break; }
            q++;
        }
        var valueStart = p;
        // Without a separator the whole remaining line is treated as a value.
        if (q < end) { tokens.Add(new(p, q - p, TokenKind.Key)); valueStart = q + 1; }
        var v = valueStart;
        while (v < end && u[v] == ' ') v++;
        if (v >= end) return;
        valueStart = v;
        while (v < end)
        {
            var ch = u[v];
            if (ch is '"' or '\'')
            {
                // A backslash inside a quoted value skips the next char, so an escaped quote does
                // not end the string.
                var e = v + 1; while (e < end && u[e] != ch) { if (u[e] == '\\') e++; e++; }
                var stop = System.Math.Min(end, e + 1);
                tokens.Add(new(v, stop - v, TokenKind.String));
                v = stop;
            }
            else if (ch == '#' && (v == valueStart || u[v - 1] == ' '))
            {
                tokens.Add(new(v, end - v, TokenKind.Comment));
                return;
            }
            else if ((ch == '&' || ch == '*') && isYaml && v + 1 < end && IsIdentStart(u[v + 1]))
            {
                // YAML anchors and aliases, '&' or '*' followed by a name, become Variable tokens.
                var e = v + 1; while (e < end && IsIdent(u[e])) e++;
                tokens.Add(new(v, e - v, TokenKind.Variable));
                v = e;
            }
            else if (IsDigit(ch) || (ch == '-' && v + 1 < end && IsDigit(u[v + 1])))
            {
                // A digit right after an identifier char, as in "v2", is skipped one char at a
                // time.
                if (v > valueStart && IsIdent(u[v - 1])) { v++; continue; }
                // A leading minus belongs to the token, since the token starts at v while scanning
                // starts after the sign.
                var e = ScanNumber(u, ch == '-' ? v + 1 : v);
                // The number counts only when followed by line end, space, comma, bracket, brace
                // or '\r': for "8080/tcp" the scan stops at '/' and no token is made.
                if (e >= end || " ,]}\r".IndexOf(u[e]) >= 0)
                    tokens.Add(new(v, e - v, TokenKind.Number));
                // Max guarantees progress even if ScanNumber returned its start.
                v = System.Math.Max(e, v + 1);
            }
            else if (IsIdentStart(ch))
            {
                var e = v; while (e < end && IsIdent(u[e])) e++;
                if (_spec.Constants.Contains(u.Substring(v, e - v))) tokens.Add(new(v, e - v, TokenKind.Constant));
                v = e;
            }
            else
            {
                // In YAML, '|' or '>' as the first value char marks a block scalar and is tagged
                // Keyword.
                if (ch is '|' or '>' && isYaml && v == valueStart) tokens.Add(new(v, 1, TokenKind.Keyword));
                v++;
            }
        }
    }

    /// <summary>
    /// Exact words mapped to severity kinds; the scan tries them in this order and only words of 3
    /// to 7 uppercase letters are looked up.
    /// </summary>
    private static readonly (string Word, TokenKind Kind)[] LogLevels =
    [
        ("FATAL", TokenKind.Error), ("ERROR", TokenKind.Error), ("ERR", TokenKind.Error),
        ("CRIT", TokenKind.Error), ("PANIC", TokenKind.Error), ("SEVERE", TokenKind.Error), ("FAIL", TokenKind.Error),
        ("WARNING", TokenKind.Warning), ("WARN", TokenKind.Warning),
        ("INFO", TokenKind.Info), ("NOTICE", TokenKind.Info),
        ("DEBUG", TokenKind.Comment), ("TRACE", TokenKind.Comment), ("VERBOSE", TokenKind.Comment),
    ];

    private void LogLine(string u, int start, int end, System.Collections.Generic.List<SyntaxToken> tokens)
    {
        var p = start;
        // leading timestamp, e.g. 2024-01-02 03:04:05,123
        var t = p;
        // A leading run of up to 40 chars of digits, date and time punctuation, and spaces
        // followed by a digit is taken as a timestamp; it must be at least 8 chars long, so
        // "12:30:45" qualifies and "12:30" does not.
        while (t < end && t - p < 40 && (IsDigit(u[t]) || "-:.TZ/,[]+".IndexOf(u[t]) >= 0
            || (u[t] == ' ' && t + 1 < end && IsDigit(u[t + 1])))) t++;
        if (t - p >= 8)
        {
            tokens.Add(new(p, t - p, TokenKind.Number));
            p = t;
        }
        bool levelDone = false;
        while (p < end)
        {
            var c = u[p];
            // Until one level word is found, each uppercase run is read whole and looked up; after
            // that, uppercase chars fall through to the checks below.
            if (!levelDone && c is >= 'A' and <= 'Z')
            {
                var e = p; while (e < end && u[e] is >= 'A' and <= 'Z') e++;
                if (e - p is >= 3 and <= 7)
                {
                    var word = u.Substring(p, e - p);
                    // Matches are exact, so "ERRORS" or "INFORMATION" are not levels.
                    foreach (var (w, k) in LogLevels) if (w == word)
                    {
                        tokens.Add(new(p, e - p, k));
                        // whole rest of an error line
                        if (k == TokenKind.Error && end > e) tokens.Add(new(e, end - e, TokenKind.Deleted));
                        levelDone = true;
                        break;
                    }
                }
                // An uppercase run is skipped whole whether or not it was a level, so digits glued
                // to it are not scanned as numbers.
                p = e;
                continue;
            }
            if (c == '"')
            {
                // An unclosed quote runs to the end of the line.
                var e = p + 1; while (e < end && u[e] != '"') e++;
                var stop = System.Math.Min(end, e + 1);
                tokens.Add(new(p, stop - p, TokenKind.String));
                p = stop;
                continue;
            }
            // Numbers are tagged only when not glued to a preceding identifier char.
            if (IsDigit(c) && (p == start || !IsIdent(u[p - 1])))
            {
                var e = ScanNumber(u, p);
                tokens.Add(new(p, e - p, TokenKind.Number));
                p = System.Math.Max(e, p + 1);
                continue;
            }
            p++;
        }
    }

    // ---------- rendering

    public static string Html(string code, SyntaxLanguage? language)
    {
        // With no language the text is only escaped.
        if (language is not {} lang) return Escape(code);
        var (tokens, _) = For(lang).Tokenize(code, LexState.Start);
        var sb = new StringBuilder(code.Length * 2);
        int at = 0;
        foreach (var token in tokens)
        {
            // Tokens starting inside text already written, or with no length, are dropped, so
            // among overlapping tokens the first one wins.
            if (token.Start < at || token.Length <= 0) continue;
            // Text between tokens is escaped and written without a span.
            if (token.Start > at) sb.Append(Escape(code[at..System.Math.Min(code.Length, token.Start)]));
            // Clamping keeps a token that runs past the string end from slicing out of range.
            var stop = System.Math.Min(code.Length, token.Start + token.Length);
            if (token.Start >= stop) continue;
            sb.Append("<span class=\"").Append(CssClass(token.Kind)).Append("\">")
              .Append(Escape(code[token.Start..stop])).Append("</span>");
            at = stop;
        }
        if (at < code.Length) sb.Append(Escape(code[at..]));
        return sb.ToString();
    }

    /// <summary>
    /// Returns the same string when nothing needs escaping; otherwise it replaces &amp;, &lt;, &gt;
    /// and the double quote, which makes the output safe inside text and double-quoted attributes
    /// but leaves single quotes as they are.
    /// </summary>
    public static string Escape(string s) => s.AsSpan().IndexOfAny("&<>\"") < 0 ? s
        : new StringBuilder(s.Length + 16).Also(b =>
        {
            foreach (var c in s)
            {
                if (c == '&') b.Append("&amp;");
                else if (c == '<') b.Append("&lt;");
                else if (c == '>') b.Append("&gt;");
                else if (c == '"') b.Append("&quot;");
                else b.Append(c);
            }
        }).ToString();

    /// <summary>
    /// Short class names used in both the spans from Html and the rules from Css; Plain maps to the
    /// empty string.
    /// </summary>
    public static string CssClass(TokenKind k) => k switch
    {
        TokenKind.Keyword => "k", TokenKind.Type => "t", TokenKind.String => "s", TokenKind.Number => "n",
        TokenKind.Comment => "c", TokenKind.Preprocessor => "p", TokenKind.Function => "f", TokenKind.Attribute => "a",
        TokenKind.Tag => "tg", TokenKind.AttrName => "an", TokenKind.Constant => "cn", TokenKind.Variable => "v",
        TokenKind.Heading => "h", TokenKind.Emphasis => "em", TokenKind.Strong => "st", TokenKind.Link => "l",
        TokenKind.Code => "cd", TokenKind.Inserted => "ins", TokenKind.Deleted => "del", TokenKind.Key => "ky",
        TokenKind.Punctuation => "pu", TokenKind.Regex => "re", TokenKind.Error => "er", TokenKind.Warning => "wa",
        TokenKind.Info => "in",
        _ => "",
    };

    /// <summary>
    /// Colours as 0xRRGGBB; anything unlisted, meaning Plain, gets the default.
    /// </summary>
    public static uint Rgb(TokenKind k) => k switch
    {
        TokenKind.Keyword => 0xFF8A50, TokenKind.Type => 0x7DD3FC, TokenKind.String => 0xA5E07A,
        TokenKind.Number => 0xF9C74F, TokenKind.Comment => 0x6E727C, TokenKind.Preprocessor => 0xC084FC,
        TokenKind.Function => 0x82AAFF, TokenKind.Attribute => 0xF0ABFC, TokenKind.Tag => 0xFF8A50,
        TokenKind.AttrName => 0xFBBF24, TokenKind.Constant => 0xF472B6, TokenKind.Variable => 0x93C5FD,
        TokenKind.Heading => 0xFF5708, TokenKind.Emphasis => 0xE9D5FF, TokenKind.Strong => 0xFFFFFF,
        TokenKind.Link => 0x7DD3FC, TokenKind.Code => 0xA5E07A, TokenKind.Inserted => 0x6EE7B7,
        TokenKind.Deleted => 0xFF8A8A, TokenKind.Key => 0x7DD3FC, TokenKind.Punctuation => 0x9CA3AF,
        TokenKind.Regex => 0xF0ABFC, TokenKind.Error => 0xFF6B6B, TokenKind.Warning => 0xFBBF24,
        TokenKind.Info => 0x6EE7B7,
        _ => 0xE3E2E6,
    };

    /// <summary>
    /// Builds one rule per non-Plain kind, scoped under an element with class "hl". Each rule has a
    /// six-digit lowercase hex colour. Comments are italic and headings and strong text use weight
    /// 600.
    /// </summary>
    public static string Css
    {
        get
        {
            var sb = new StringBuilder();
            // Every enum member gets a rule, so a new TokenKind also needs entries in CssClass and
            // Rgb, or it gets an empty class and the default colour.
            foreach (TokenKind k in System.Enum.GetValues<TokenKind>())
            {
                if (k == TokenKind.Plain) continue;
                sb.Append(".hl .").Append(CssClass(k)).Append("{color:#").Append(Rgb(k).ToString("x6")).Append(';')
                  .Append(k == TokenKind.Comment ? "font-style:italic;" : k is TokenKind.Heading or TokenKind.Strong ? "font-weight:600;" : "")
                  .Append("}\n");
            }
            return sb.ToString();
        }
    }
}

file static class StringBuilderExt
{
    /// <summary>
    /// Runs the action on the builder and returns that same builder, which lets Escape fill and
    /// finish it in a single expression.
    /// </summary>
    public static StringBuilder Also(this StringBuilder b, System.Action<StringBuilder> act) { act(b); return b; }
}
