namespace SeldaRia.Viewer;

/// <summary>A document the Office viewer can't render.</summary>
public sealed class OfficeException(string message) : Exception(message);
