using System.Globalization;
using System.Text;

namespace SeldaRia.Viewer;

/// Thrown when the bytes cannot be read as a JSON (or JSON-with-comments) or
/// XML tree.
public sealed class TreeParseException : Exception
{
    public TreeParseException(string message) : base(message) { }
}

/// A recursive-descent JSON parser that builds a <see cref="TreeNode"/> tree.
/// It runs over the raw UTF-8 bytes and never builds a rendered line per
/// element. Nesting deeper than 2000 levels is rejected. Lenient about the
/// usual extensions: // and /* */ comments, trailing commas, single-quoted
/// strings, unquoted keys, NaN/Infinity.
public ref struct JsonTreeParser
{
    /// <summary>
    /// The parser holds a span over the input, which is why it is a ref struct that lives only
    /// within Parse.
    /// </summary>
    private readonly ReadOnlySpan<byte> _b;
    private int _i;

    private JsonTreeParser(ReadOnlySpan<byte> data)
    {
        _b = data;
        _i = 0;
    }

    /// <param name="lines">Treat a document that is not a single JSON value as
    /// newline-delimited JSON (one record per non-empty line).</param>
    /// <param name="isLines">Set when the lines reading was used, either asked
    /// for or because the document is not a single JSON value.</param>
    public static TreeNode Parse(byte[] data, bool lines, out bool isLines)
    {
        isLines = lines;
        // Skips a UTF-8 byte order mark. Byte offsets in error messages count from after it.
        var offset = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;

        if (!lines)
        {
            var p = new JsonTreeParser(data.AsSpan(offset));
            try
            {
                p.Skip();
                var root = p.Value("$", 0);
                p.Skip();
                // Only a single value followed by nothing but whitespace and comments counts as
                // plain JSON.
                if (p._i >= p._b.Length) return root;
            }
            catch (TreeParseException)
            {
                // A file with several JSON values on separate lines parses its
                // first value and then trips over the second. When that looks
                // like the case, read it as newline-delimited JSON instead --
                // and say so through isLines.
                if (data.AsSpan().IndexOf((byte)'\n') < 0) throw;
            }
            // Reached when the first value parsed but text follows it. With no newline anywhere,
            // there is no line reading to fall back to.
            if (data.AsSpan().IndexOf((byte)'\n') < 0)
                throw new TreeParseException("Unexpected text after the JSON value");
            // The fallback re-reads the whole input from its start and discards the value already
            // parsed.
            isLines = true;
        }

        // newline-delimited JSON: every non-empty line is its own document
        var rows = new TreeNode("$", TreeKind.Array);
        // Skip treats newlines as whitespace, so this reads consecutive values rather than lines:
        // a value may span lines, and two values on one line become two rows. Empty input gives an
        // array with no rows, and an error here is thrown with no further fallback.
        var lp = new JsonTreeParser(data.AsSpan(offset));
        while (true)
        {
            lp.Skip();
            if (lp._i >= lp._b.Length) break;
            // Rows are keyed by their position, and each one starts again at depth 0.
            rows.Add(lp.Value(rows.Children.Count.ToString(), 0));
        }
        return rows;
    }

    // ------------------------------------------------------------------ core

    private void Skip()
    {
        while (_i < _b.Length)
        {
            var c = _b[_i];
            if (c is (byte)' ' or (byte)'\t' or (byte)'\n' or (byte)'\r') { _i++; continue; }
            // A lone '/' not followed by '/' or '*' ends the skip and is then rejected by Value.
            if (c == '/' && _i + 1 < _b.Length)
            {
                if (_b[_i + 1] == '/')
                {
                    while (_i < _b.Length && _b[_i] != '\n') _i++;
                    // The newline that ends a line comment is consumed as whitespace on the next
                    // pass.
                    continue;
                }
                if (_b[_i + 1] == '*')
                {
                    _i += 2;
                    while (_i + 1 < _b.Length && !(_b[_i] == '*' && _b[_i + 1] == '/')) _i++;
                    // An unterminated block comment consumes the rest of the input and can leave
                    // _i one past the end. Every check uses >=, so that reads as end of input.
                    _i += 2;
                    continue;
                }
            }
            break;
        }
    }

    /// <summary>
    /// Returns rather than throws, so call sites write throw Fail(...) and the compiler sees that
    /// the branch ends.
    /// </summary>
    private TreeParseException Fail(string message) => new($"{message} at byte {_i}");

    private TreeNode Value(string key, int depth)
    {
        // This parser recurses once per nesting level, and the limit bounds stack use. The root is
        // depth 0, so a value at depth 2001 is rejected.
        if (depth > 2000) throw Fail("Nested too deeply");
        if (_i >= _b.Length) throw Fail("Unexpected end of file");

        switch (_b[_i])
        {
            case (byte)'{':
            {
                _i++;
                var node = new TreeNode(key, TreeKind.Object);
                Skip();
                if (_i < _b.Length && _b[_i] == '}') { _i++; return node; }
                while (true)
                {
                    Skip();
                    if (_i < _b.Length && _b[_i] == '}') { _i++; return node; }          // trailing comma
                    // Keys may use either quote character. Anything else is read as an unquoted
                    // key.
                    var name = _i < _b.Length && (_b[_i] == '"' || _b[_i] == '\'') ? String() : Identifier();
                    Skip();
                    if (_i >= _b.Length || _b[_i] != ':') throw Fail("Expected ':' after key \"" + name + "\"");
                    _i++;
                    Skip();
                    node.Add(Value(name, depth + 1));
                    Skip();
                    if (_i >= _b.Length) throw Fail("Unterminated object");
                    if (_b[_i] == ',') { _i++; continue; }
                    if (_b[_i] == '}') { _i++; return node; }
                    throw Fail("Expected ',' or '}'");
                }
            }
            case (byte)'[':
            {
                _i++;
                var node = new TreeNode(key, TreeKind.Array);
                Skip();
                if (_i < _b.Length && _b[_i] == ']') { _i++; return node; }
                while (true)
                {
                    Skip();
                    if (_i < _b.Length && _b[_i] == ']') { _i++; return node; }          // trailing comma
                    // Items are keyed by their index, matching the Index that Add gives them.
                    node.Add(Value(node.Children.Count.ToString(), depth + 1));
                    Skip();
                    if (_i >= _b.Length) throw Fail("Unterminated array");
                    if (_b[_i] == ',') { _i++; continue; }
                    if (_b[_i] == ']') { _i++; return node; }
                    throw Fail("Expected ',' or ']'");
                }
            }
            case (byte)'"':
            case (byte)'\'':
                return new TreeNode(key, TreeKind.String, String());
            // Matches checks only the prefix. Trailing letters, as in truex, are rejected by the
            // caller's separator check.
            case (byte)'t' when Matches("true"):
                _i += 4; return new TreeNode(key, TreeKind.Bool, "true");
            case (byte)'f' when Matches("false"):
                _i += 5; return new TreeNode(key, TreeKind.Bool, "false");
            case (byte)'n' when Matches("null"):
                _i += 4; return new TreeNode(key, TreeKind.Null, "null");
        }

        // numbers, NaN, Infinity, and the usual leniency: 0x.., +1, 1.
        var start = _i;
        while (_i < _b.Length)
        {
            var c = _b[_i];
            // The run is not validated: Value keeps the bytes as written (e.g. Infinity, -0x1F or
            // 1.), which WriteJson then copies verbatim.
            var isNumber = c is (byte)'+' or (byte)'-' or (byte)'.' or (byte)'x' or (byte)'X'
                or (>= (byte)'0' and <= (byte)'9')
                or (>= (byte)'a' and <= (byte)'f')
                or (>= (byte)'A' and <= (byte)'F')
                or (byte)'e' or (byte)'E' or (byte)'i' or (byte)'I' or (byte)'n' or (byte)'N'
                or (byte)'t' or (byte)'y';
            if (!isNumber) break;
            _i++;
        }
        if (_i == start) throw Fail($"Unexpected character '{(char)_b[_i]}'");
        // ASCII decoding is enough because every accepted byte is ASCII.
        return new TreeNode(key, TreeKind.Number, Encoding.ASCII.GetString(_b[start.._i]));
    }

    private bool Matches(string word)
    {
        if (_i + word.Length > _b.Length) return false;
        for (var k = 0; k < word.Length; k++)
            if (_b[_i + k] != word[k]) return false;
        return true;
    }

    /// Unquoted key: everything up to ':', a space, a tab or a newline.
    private string Identifier()
    {
        var start = _i;
        while (_i < _b.Length && _b[_i] != ':' && _b[_i] != ' ' && _b[_i] != '\t' && _b[_i] != '\n') _i++;
        // A key running to the end of input takes all of it, and the caller then fails on the
        // missing ':'.
        return Encoding.UTF8.GetString(_b[start.._i]);
    }

    private string String()
    {
        var quote = _b[_i];
        _i++;
        var start = _i;
        var escaped = false;
        while (_i < _b.Length && _b[_i] != quote)
        {
            // Skipping two bytes keeps an escaped quote from ending the string. The flag sends the
            // string through the decoding pass below.
            if (_b[_i] == '\\') { escaped = true; _i += 2; continue; }
            _i++;
        }
        // The message points at the first byte after the opening quote.
        if (_i >= _b.Length) throw new TreeParseException($"Unterminated string at byte {start}");
        var raw = _b[start.._i];
        _i++;                       // closing quote

        // Without escapes, the bytes decode straight to the value.
        if (!escaped) return Encoding.UTF8.GetString(raw);

        var sb = new StringBuilder(raw.Length);
        // Decodes UTF-8 first and unescapes over chars, so multi-byte characters are never split.
        var s = Encoding.UTF8.GetString(raw);
        for (var k = 0; k < s.Length; k++)
        {
            if (s[k] != '\\' || k + 1 >= s.Length) { sb.Append(s[k]); continue; }
            var esc = s[++k];
            switch (esc)
            {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'r': sb.Append('\r'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u' when k + 4 < s.Length && int.TryParse(s.AsSpan(k + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code):
                    sb.Append((char)code);
                    k += 4;
                    break;
                default: sb.Append(esc); break;   // \" \' \\ \/
            }
        }
        return sb.ToString();
    }
}
