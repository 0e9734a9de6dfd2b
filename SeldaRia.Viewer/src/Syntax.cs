namespace SeldaRia.Viewer;

/// <summary>A coloured span of a line: its start column, length and kind.</summary>
public readonly record struct SyntaxToken(int Start, int Length, TokenKind Kind);

/// <summary>Scanner state carried from one line into the next for multi-line constructs.</summary>
public readonly record struct LexState(LexKind Kind, int Index = 0, int Depth = 0)
{
    /// <summary>
    /// The state a scan begins with at the first line.
    /// </summary>
    public static readonly LexState Start = new(LexKind.Normal);
}
