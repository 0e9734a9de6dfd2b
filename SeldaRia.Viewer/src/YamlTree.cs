/*
 * Parses YAML text into a TreeNode tree with a hand-written, line-based recursive descent. The
 * constructor first reduces the text to non-blank, comment-stripped lines with their indentation,
 * and one cursor (_pos) over that list is shared and advanced by ParseNode, ParseSequence and
 * ParseMapping as they consume lines. Block scalars go back to the raw lines, because they need
 * blank lines and # characters kept, and then move the cursor past what they used. Single-line and
 * joined flow text is handled by a separate character-level parser that threads a position by
 * reference.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SeldaRia.Viewer;

/// <summary>
/// YAML to display tree, covering the block and flow subset of YAML 1.1/1.2 that real
/// configuration files use: indentation nesting, scalars with YAML's typed literals, flow
/// sequences and mappings, quoted strings, comments, anchors and literal/folded block
/// scalars. Several documents become an array of *Document n* nodes.
/// </summary>
public sealed class YamlTree {
    /// <summary>
    /// Significant lines only. Indent counts leading spaces, and Number is the line's index in
    /// _raw.
    /// </summary>
    private readonly List<Line> _lines = [];
    /// <summary>
    /// Unmodified source lines, used only by BlockScalar.
    /// </summary>
    private readonly List<string> _raw;
    private int _pos;

    private YamlTree(string text) {
        _raw = TextLines.Split(text);
        for (int i = 0; i < _raw.Count; i++) {
            string content = StripComment(_raw[i]);
            string trimmed = content.Trim();
            if (trimmed.Length == 0) continue;
            int indent = 0;
            while (indent < content.Length && content[indent] == ' ') indent++;
            // Tabs are not counted as indentation. Text keeps everything after the leading spaces,
            // minus trailing whitespace.
            _lines.Add(new Line(indent, content.TrimEnd()[indent..], i));
        }
    }

    /// <summary>
    /// Each pass either skips a document marker or parses one top-level node starting at the
    /// cursor.
    /// </summary>
    public static TreeNode Parse(string text) {
        YamlTree parser = new(text);
        List<TreeNode> documents = [];
        while (parser._pos < parser._lines.Count) {
            Line line = parser._lines[parser._pos];
            // Directive lines (starting with %), "---" and "..." separate documents. "--- value"
            // carries an inline scalar that becomes its own document.
            if (line.Text == "---" || line.Text.StartsWith("--- ") || line.Text == "..." || line.Text.StartsWith("%")) {
                parser._pos++;
                if (line.Text.StartsWith("--- ") && line.Text.Length > 4)
                    documents.Add(Scalar("$", line.Text[4..].Trim()));
                continue;
            }
            documents.Add(parser.ParseNode("$", line.Indent));
        }
        if (documents.Count == 0) return new TreeNode("$", TreeKind.Null, "null");
        // A single document is returned as-is with key "$". Several are wrapped in an Array, and
        // no content at all yields a Null root.
        if (documents.Count == 1) return documents[0];
        TreeNode root = new("$", TreeKind.Array);
        for (int i = 0; i < documents.Count; i++) root.Add(Rekey(documents[i], $"Document {i + 1}"));
        return root;
    }

    /// <summary>
    /// Builds a new node with the new key and the same kind and value, then adds the original's
    /// children to it.
    /// </summary>
    private static TreeNode Rekey(TreeNode n, string key) {
        TreeNode copy = new(key, n.Kind, n.Value);
        foreach (TreeNode child in n.Children) copy.Add(child);
        return copy;
    }

    /// <summary>A # comments out a whole line or, when it has a space before it, the rest.</summary>
    private static string StripComment(string s) {
        // Tracks whether the scan is inside quotes so that a # inside a quoted string is kept.
        char quote = '\0';
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
            // A quote only opens at the start or after a space, colon, bracket, comma or dash, so
            // an apostrophe inside a word such as "it's" does not start a string.
            if ((c == '"' || c == '\'') && (i == 0 || " :[{,-".Contains(s[i - 1]))) { quote = c; continue; }
            // Requiring whitespace before # keeps text such as "a#b" intact. For example, "key: v
            // # note" becomes "key: v ".
            if (c == '#' && (i == 0 || s[i - 1] == ' ' || s[i - 1] == '\t')) return s[..i];
        }
        return s;
    }

    private static bool IsSeqItem(string t) => t == "-" || t.StartsWith("- ");

    /// <summary>A ':' key separator: outside quotes and flow brackets, followed by a space
    /// or tab or at the end of the line.</summary>
    private static int KeyColon(string t) {
        char quote = '\0';
        int depth = 0;
        for (int i = 0; i < t.Length; i++) {
            char c = t[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
            // Only a quote at position 0 is honoured, which covers quoted keys. A line opening
            // with [ or { is a flow value, not a key.
            if ((c == '"' || c == '\'') && i == 0) { quote = c; continue; }
            if (c is '[' or '{') { if (i == 0) return -1; depth++; }
            else if (c is ']' or '}') depth--;
            else if (c == ':' && depth <= 0 && (i + 1 == t.Length || t[i + 1] is ' ' or '\t')) return i;
        }
        return -1;
    }

    /// <summary>
    /// Dispatches on the current line: a sequence item, a mapping key, or otherwise a scalar or
    /// flow value that consumes its line.
    /// </summary>
    private TreeNode ParseNode(string key, int indent) {
        if (_pos >= _lines.Count) return new TreeNode(key, TreeKind.Null, "null");
        Line line = _lines[_pos];
        // A block sequence may sit at its parent's own indentation ("items:" then "- a").
        if (IsSeqItem(line.Text)) return ParseSequence(key, line.Indent);
        if (KeyColon(line.Text) >= 0) return ParseMapping(key, line.Indent);
        _pos++;
        string text = line.Text;
        // Flow text is joined while brackets stay open. A plain scalar absorbs following lines
        // indented at least as far as both indent and its own line, stopping at a key or sequence
        // item.
        if (text.StartsWith('[') || text.StartsWith('{')) text = JoinFlow(text);
        else
            // Plain scalars may continue onto following lines (folded into one string).
            while (_pos < _lines.Count && _lines[_pos].Indent > indent - 1 && _lines[_pos].Indent >= line.Indent
                && !IsSeqItem(_lines[_pos].Text) && KeyColon(_lines[_pos].Text) < 0) {
                text += " " + _lines[_pos].Text;
                _pos++;
            }
        return Value(key, text, line.Indent);
    }

    /// <summary>Joins continuation lines while a flow collection's brackets are unbalanced,
    /// so a value that wraps across lines parses as one collection.</summary>
    private string JoinFlow(string text) {
        // If the lines run out first, the unbalanced text is returned, and Value later falls back
        // to showing it as a string.
        while (Balance(text) > 0 && _pos < _lines.Count) {
            text += " " + _lines[_pos].Text;
            _pos++;
        }
        return text;
    }

    /// <summary>
    /// Net count of open brackets outside quotes. For example, "[a, [b" gives 2.
    /// </summary>
    private static int Balance(string s) {
        int depth = 0;
        char quote = '\0';
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
            if ((c is '"' or '\'') && (i == 0 || " :[{,".Contains(s[i - 1]))) quote = c;
            else if (c is '[' or '{') depth++;
            else if (c is ']' or '}') depth--;
        }
        return depth;
    }

    /// <summary>
    /// Collects "-" items sitting at exactly indent. Items are named by their position: "0", "1"
    /// and so on.
    /// </summary>
    private TreeNode ParseSequence(string key, int indent) {
        TreeNode node = new(key, TreeKind.Array);
        while (_pos < _lines.Count) {
            Line line = _lines[_pos];
            if (line.Indent != indent || !IsSeqItem(line.Text)) break;
            // The text after "- ", with any extra spaces removed.
            string rest = line.Text.Length > 1 ? line.Text[2..].TrimStart() : "";
            string name = node.Children.Count.ToString();
            // A bare "-" takes the more-indented block that follows, or is null if nothing deeper
            // follows.
            if (rest.Length == 0) {
                // The item's value is a nested block on following, more-indented lines.
                _pos++;
                node.Add(_pos < _lines.Count && _lines[_pos].Indent > indent
                    ? ParseNode(name, _lines[_pos].Indent) : new TreeNode(name, TreeKind.Null, "null"));
            } else if (rest.StartsWith('|') || rest.StartsWith('>')) {
                _pos++;
                node.Add(new TreeNode(name, TreeKind.String, BlockScalar(rest, indent, line.Number)));
            } else {
                // The current line is rewritten in place as its content, indented by the dash and
                // spaces. For example, "  - a: 1" followed by "    b: 2" becomes "a: 1" at indent
                // 4, so ParseMapping reads both keys as one mapping.
                int spaces = line.Text.Length - rest.Length;
                _lines[_pos] = new Line(indent + spaces, rest, line.Number);
                node.Add(ParseNode(name, indent + spaces));
            }
        }
        return node;
    }

    /// <summary>
    /// Reads "key: value" lines at exactly indent, and stops at the first line at another indent or
    /// without a key colon.
    /// </summary>
    private TreeNode ParseMapping(string key, int indent) {
        TreeNode node = new(key, TreeKind.Object);
        while (_pos < _lines.Count) {
            Line line = _lines[_pos];
            if (line.Indent != indent) break;
            int colon = KeyColon(line.Text);
            if (colon < 0) break;
            // Quoted keys are unescaped, and an explicit "? " key marker is dropped.
            string name = Unquote(line.Text[..colon].Trim());
            if (name.StartsWith("? ")) name = name[2..];
            string rest = line.Text[(colon + 1)..].Trim();
            _pos++;
            // 'key: &anchor value' and tags are skipped, keeping the value.
            if (rest.StartsWith('&') || rest.StartsWith('!')) {
                int space = rest.IndexOf(' ');
                rest = space < 0 ? "" : rest[(space + 1)..].Trim();
            }
            // An empty value takes a deeper block, or a sequence at the same indentation.
            // Otherwise it is null.
            if (rest.Length == 0) {
                if (_pos < _lines.Count && (_lines[_pos].Indent > indent
                    || (_lines[_pos].Indent == indent && IsSeqItem(_lines[_pos].Text))))
                    node.Add(ParseNode(name, _lines[_pos].Indent));
                else node.Add(new TreeNode(name, TreeKind.Null, "null"));
            } else if (rest.StartsWith('|') || rest.StartsWith('>')) {
                node.Add(new TreeNode(name, TreeKind.String, BlockScalar(rest, indent, line.Number)));
            } else {
                // Plain values continue onto deeper lines that are neither keys nor sequence
                // items, joined with single spaces.
                if (rest.StartsWith('[') || rest.StartsWith('{')) rest = JoinFlow(rest);
                else
                    while (_pos < _lines.Count && _lines[_pos].Indent > indent && KeyColon(_lines[_pos].Text) < 0
                        && !IsSeqItem(_lines[_pos].Text)) {
                        rest += " " + _lines[_pos].Text;
                        _pos++;
                    }
                node.Add(Value(name, rest, indent));
            }
        }
        return node;
    }

    /// <summary>Literal block scalar ('|', newlines kept) or folded one ('&gt;', newlines
    /// become spaces), clipped/stripped/kept per the chomping indicator; raw lines below.</summary>
    private string BlockScalar(string header, int indent, int lineNumber) {
        // Chomping: "+" keeps trailing blank lines, "-" drops the final newline, and neither
        // ("clip") leaves exactly one.
        bool folded = header.StartsWith('>');
        bool keep = header.Contains('+'), strip = header.Contains('-');
        List<string> body = [];
        // Scanning starts on the raw line after the header. The first non-blank line fixes the
        // body indentation, and deeper lines keep their extra spaces.
        int i = lineNumber + 1, bodyIndent = -1;
        while (i < _raw.Count) {
            string raw = _raw[i];
            int spaces = 0;
            while (spaces < raw.Length && raw[spaces] == ' ') spaces++;
            if (raw.Trim().Length == 0) { body.Add(""); i++; continue; }
            // A non-blank line at or left of the parent's indentation ends the scalar.
            if (spaces <= indent) break;
            if (bodyIndent < 0) bodyIndent = spaces;
            if (spaces < bodyIndent) break;
            body.Add(raw[bodyIndent..]);
            i++;
        }
        while (_pos < _lines.Count && _lines[_pos].Number < i) _pos++;
        if (!keep) while (body.Count > 0 && body[^1].Length == 0) body.RemoveAt(body.Count - 1);
        string value;
        // Non-blank lines are joined by spaces, and each blank line becomes a newline. For
        // example, "a", "b", "", "c" folds to "a b\nc".
        if (folded) {
            StringBuilder sb = new();
            for (int v = 0; v < body.Count; v++) {
                if (body[v].Length == 0) sb.Append('\n');
                else {
                    if (sb.Length > 0 && sb[^1] != '\n') sb.Append(' ');
                    sb.Append(body[v]);
                }
            }
            value = sb.ToString();
        } else {
            value = string.Join("\n", body);
        }
        // Clip and keep add one trailing newline when the body is non-empty. Strip adds none.
        return strip ? value : value + (body.Count > 0 ? "\n" : "");
    }

    /// <summary>
    /// Double-quoted text is unescaped with Regex.Unescape after "\/" is turned into "/". In
    /// single-quoted text, '' stands for one quote.
    /// </summary>
    private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[^1] == '"'
        ? Regex.Unescape(s[1..^1].Replace("\\/", "/"))
        : s.Length >= 2 && s[0] == '\'' && s[^1] == '\'' ? s[1..^1].Replace("''", "'") : s;

    /// <summary>
    /// Turns a complete value string into a node, trying a flow collection first and then a typed
    /// scalar.
    /// </summary>
    private TreeNode Value(string key, string text, int indent) {
        text = text.Trim();
        // Anchor and tag prefixes are dropped up to the first space. The "!=" check keeps text
        // such as "!= x" whole.
        if ((text.StartsWith('&') || text.StartsWith('!')) && !text.StartsWith("!="))
            if (text.IndexOf(' ') is var sp && sp > 0) text = text[(sp + 1)..].Trim();
        if (text.StartsWith('[') || text.StartsWith('{')) {
            try {
                int pos = 0;
                // Any flow error, such as a missing closer, makes the whole text a String node.
                return Flow(key, text, ref pos);
            } catch {
                return new TreeNode(key, TreeKind.String, text);
            }
        }
        return Scalar(key, text);
    }

    /// <summary>
    /// Recursive descent over flow syntax, with p shared through every nested call. A closer of the
    /// wrong kind throws. A missing comma between entries is tolerated.
    /// </summary>
    private static TreeNode Flow(string key, string s, ref int p) {
        SkipWs(s, ref p);
        if (p >= s.Length) return new TreeNode(key, TreeKind.Null, "null");
        if (s[p] == '[') {
            p++;
            TreeNode seq = new(key, TreeKind.Array);
            while (true) {
                SkipWs(s, ref p);
                if (p >= s.Length) throw new TreeParseException("Unterminated [");
                if (s[p] == '}') throw new TreeParseException("Unexpected }");
                if (s[p] == ']') { p++; return seq; }
                seq.Add(Flow(seq.Children.Count.ToString(), s, ref p));
                SkipWs(s, ref p);
                if (p < s.Length && s[p] == ',') p++;
            }
        }
        if (s[p] == '{') {
            p++;
            TreeNode map = new(key, TreeKind.Object);
            while (true) {
                SkipWs(s, ref p);
                if (p >= s.Length) throw new TreeParseException("Unterminated {");
                if (s[p] == ']') throw new TreeParseException("Unexpected ]");
                if (s[p] == '}') { p++; return map; }
                string name = FlowScalar(s, ref p, isKey: true);
                SkipWs(s, ref p);
                // An entry with no ":" after its name gets a Null value.
                if (p < s.Length && s[p] == ':') {
                    p++;
                    map.Add(Flow(Unquote(name), s, ref p));
                } else map.Add(new TreeNode(Unquote(name), TreeKind.Null, "null"));
                SkipWs(s, ref p);
                if (p < s.Length && s[p] == ',') p++;
            }
        }
        return Scalar(key, FlowScalar(s, ref p, false));
    }

    private static void SkipWs(string s, ref int p) {
        while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
    }

    /// <summary>
    /// Returns quoted tokens with their quotes, so Scalar can detect and unquote them. Plain tokens
    /// end at a comma, a closing bracket, or, for keys, at a colon followed by a space or the end
    /// of the text.
    /// </summary>
    private static string FlowScalar(string s, ref int p, bool isKey) {
        int start = p;
        if (p < s.Length && (s[p] == '"' || s[p] == '\'')) {
            char q = s[p++];
            while (p < s.Length && s[p] != q) {
                // Inside double quotes a backslash skips the next character, so an escaped quote
                // does not end the token.
                if (s[p] == '\\' && q == '"') p++;
                p++;
            }
            // Steps past the closing quote. An unterminated quote stops at the end of the text.
            p = Math.Min(s.Length, p + 1);
            return s[start..p];
        }
        while (p < s.Length && s[p] != ',' && s[p] != ']' && s[p] != '}'
            && !(isKey && s[p] == ':' && (p + 1 >= s.Length || s[p + 1] == ' '))) p++;
        return s[start..p].Trim();
    }

    /// <summary>Typed YAML literals: null (~/null/empty), true/false/yes/no/on/off, integers,
    /// floats (including .inf/.nan), aliases (*name kept as a string); everything else text.</summary>
    private static TreeNode Scalar(string key, string text) {
        // Quoted text is always a String node, even when it looks like a number or boolean.
        if (text.Length >= 2 && ((text[0] == '"' && text[^1] == '"') || (text[0] == '\'' && text[^1] == '\'')))
            return new TreeNode(key, TreeKind.String, Unquote(text));
        switch (text) {
            case "~": case "null": case "Null": case "NULL": case "": return new TreeNode(key, TreeKind.Null, "null");
            case "true": case "True": case "TRUE": case "yes": case "Yes": case "on": case "On":
                return new TreeNode(key, TreeKind.Bool, "true");
            case "false": case "False": case "FALSE": case "no": case "No": case "off": case "Off":
                return new TreeNode(key, TreeKind.Bool, "false");
        }
        // Numbers keep their source text unchanged. For example, "1_000", "0x1F", "1.5e3" and
        // ".inf" all become Number nodes, while "y" stays a String.
        if (IntRe.IsMatch(text) || FloatRe.IsMatch(text)) return new TreeNode(key, TreeKind.Number, text);
        return new TreeNode(key, TreeKind.String, text);
    }

    /// <summary>
    /// Decimal without leading zeros, hexadecimal "0x" or octal "0o", with underscores allowed
    /// after the first digit.
    /// </summary>
    private static readonly Regex IntRe = new(@"^[-+]?(0|[1-9][0-9_]*|0x[0-9a-fA-F_]+|0o[0-7_]+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Covers ".5", "1.", exponents, signed infinity, and NaN without a sign.
    /// </summary>
    private static readonly Regex FloatRe = new(
        @"^[-+]?(\.[0-9]+|[0-9][0-9_]*(\.[0-9_]*)?)([eE][-+]?[0-9]+)?$|^[-+]?\.(inf|Inf|INF)$|^\.(nan|NaN|NAN)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Indent is the count of leading spaces, Text the trimmed content, and Number the index into
    /// _raw.
    /// </summary>
    private sealed record Line(int Indent, string Text, int Number);
}
