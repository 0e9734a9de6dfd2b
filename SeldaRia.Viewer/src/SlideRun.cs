namespace SeldaRia.Viewer;

/// <summary>A run's text and just enough formatting for a viewer: size (pt), bold / italic / underline, and an explicit color.</summary>
public sealed record SlideRun(string Text, float? SizePt, bool Bold, bool Italic, bool Underline, string? Color);
