namespace SeldaRia.Viewer;

/// <summary>
/// The text viewer's in-memory model: one string per line, the syntax lexer state at the end
/// of each line, and a bounded per-line token cache.
/// </summary>
public sealed class TextLines
{
    private readonly List<string> _lines;
    // _states[i] is the lexer state at the start of line i (the end of line i - 1); _states[0] is the state on entry.
    private readonly List<LexState> _states;
    private SyntaxHighlighter? _highlighter;
    private SyntaxLanguage? _language;

    // Token cache: line → tokens, evicted oldest-first past 600 entries.
    private readonly Dictionary<int, List<SyntaxToken>> _tokenCache = new();
    private readonly LinkedList<int> _tokenOrder = new();

    public TextLines(SyntaxLanguage? language = null)
    {
        _lines = new List<string>();
        // The list always holds one more state than there are lines: the entry state plus one end
        // state per line.
        _states = new List<LexState> { LexState.Start };
        Language = language;
    }

    public int Count => _lines.Count;
    public string this[int i] => _lines[i];
    /// <summary>Longest logical line in UTF-16 units.</summary>
    public int MaxLength { get; private set; }
    /// <summary>Total characters incl. newlines, approximate for CRLF.</summary>
    public long CharCount { get; private set; }
    public SyntaxLanguage? Language
    {
        get => _language;
        set
        {
            _language = value;
            // Plain is treated like no language: no highlighter and no states computed.
            _highlighter = value is null or SyntaxLanguage.Plain ? null : SyntaxHighlighter.For(value.Value);
            _tokenCache.Clear();
            _tokenOrder.Clear();
            RecomputeStates();
        }
    }

    /// <summary>Split into lines without the trailing newline:
    /// always at least one (possibly empty) line; CRLF, LF and lone CR all end a line.</summary>
    public static List<string> Split(string text)
    {
        var lines = new List<string>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '\n' or '\r')
            {
                lines.Add(text.Substring(start, i - start));
                // CRLF is one break; a CR not followed by LF ends a line on its own.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                start = i + 1;
            }
        }
        // The text after the last break is always added, so "a\n" gives two lines, "a" and "".
        lines.Add(text.Substring(start));
        return lines;
    }

    /// <summary>Build a ready model from an in-memory text.</summary>
    public static TextLines FromString(string text, SyntaxLanguage? language)
    {
        var m = new TextLines(language);
        m.Append(Split(text), null);
        return m;
    }

    /// <summary>Lexer state at the end of each line, computed from <paramref name="state"/>, the
    /// state at the start. Null when no language is set: the highlighter never runs.</summary>
    public static List<LexState>? States(
        IReadOnlyList<string> lines, SyntaxLanguage? language, LexState state)
    {
        if (language is null or SyntaxLanguage.Plain) return null;
        var highlighter = SyntaxHighlighter.For(language.Value);
        var states = new List<LexState>(lines.Count);
        foreach (var line in lines)
        {
            // Very long lines are not tokenized; the state carries through them unchanged.
            state = line.Length > 100000 ? state : highlighter.Tokenize(line, state).End;
            states.Add(state);
        }
        return states;
    }

    public LexState LastState => _states[^1];
    /// <summary>The lexer state at the start of <paramref name="line"/>, clamped to the
    /// known range.</summary>
    public LexState StateAt(int line) => _states[Math.Clamp(line, 0, _states.Count - 1)];

    /// <summary>Append loaded lines. <paramref name="endStates"/> may be computed by the caller
    /// beforehand; when omitted they are computed here.</summary>
    public void Append(IReadOnlyList<string> lines, List<LexState>? endStates)
    {
        if (_highlighter is not null && endStates is null)
            endStates = States(lines, _language, _states[^1]);
        for (int i = 0; i < lines.Count; i++)
        {
            _lines.Add(lines[i]);
            // Missing end states, e.g. with no highlighter, default to Start to keep the list one
            // longer than the lines.
            _states.Add(endStates is not null && i < endStates.Count ? endStates[i] : LexState.Start);
            if (lines[i].Length > MaxLength) MaxLength = lines[i].Length;
            // Counts one newline per line, so CRLF text is undercounted by one per line and the
            // final line overcounted by one.
            CharCount += lines[i].Length + 1;
        }
    }

    /// <summary>Replace the last line, e.g. when more data arrived for it.</summary>
    public void ReplaceLast(string line, LexState endState)
    {
        if (_lines.Count == 0) return;
        CharCount += line.Length - _lines[^1].Length;
        _lines[^1] = line;
        // The end state of the new last line is taken as given; no later line depends on it yet.
        _states[^1] = endState;
        if (line.Length > MaxLength) MaxLength = line.Length;
        // Only this line's cached tokens are dropped; its order entry stays and is harmless when
        // evicted later.
        _tokenCache.Remove(_lines.Count - 1);
    }

    /// <summary>Drop all lines, keeping the language and highlighter.</summary>
    public void Clear()
    {
        _lines.Clear();
        _states.Clear();
        _states.Add(LexState.Start);
        _tokenCache.Clear();
        _tokenOrder.Clear();
        MaxLength = 0;
        CharCount = 0;
    }

    /// <summary>Recompute the whole state list after a language change, in one sequential
    /// pass over all lines.</summary>
    private void RecomputeStates()
    {
        if (_lines.Count == 0) return;
        var states = States(_lines, _language, LexState.Start);
        _states.Clear();
        _states.Add(LexState.Start);
        for (int i = 0; i < _lines.Count; i++)
            _states.Add(states?[i] ?? LexState.Start);
    }

    /// <summary>Tokens for one logical line, cached.</summary>
    public List<SyntaxToken> Tokens(int line)
    {
        if (_highlighter is null || line < 0 || line >= _lines.Count) return new List<SyntaxToken>();
        if (_tokenCache.TryGetValue(line, out var cached)) return cached;
        var text = _lines[line];
        // Lines over 200,000 characters get no tokens but their entry is still cached.
        List<SyntaxToken> tokens = text.Length > 200000
            ? new List<SyntaxToken>()
            : _highlighter.Tokenize(text, _states[line]).Tokens;
        _tokenCache[line] = tokens;
        _tokenOrder.AddLast(line);
        // Evicts the oldest-inserted line first; a cache hit does not refresh its position.
        while (_tokenOrder.Count > 600)
        {
            _tokenCache.Remove(_tokenOrder.First!.Value);
            _tokenOrder.RemoveFirst();
        }
        return tokens;
    }

    /// <summary>Immutable snapshot of all lines (search can run on this while the file loads).</summary>
    public string[] Snapshot() => _lines.ToArray();
    /// <summary>
    /// Both ends are inclusive; lines are rejoined with the platform newline, not the file's own.
    /// </summary>
    public string Join(int from, int to) => string.Join(Environment.NewLine, _lines.Skip(from).Take(to - from + 1));
}
