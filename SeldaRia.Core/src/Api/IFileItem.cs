namespace SeldaRia.Core.Api;

/// <summary>One entry of a file list — a file or a folder.</summary>
public interface IFileItem
{
    string Id { get; }
    string Name { get; }
    string Kind { get; }
    long Size { get; }
    string Mime { get; }
    /// <summary>
    /// Read this rather than comparing Kind text to tell folders from files.
    /// </summary>
    bool IsFolder { get; }
    string CoverUrl { get; }
}
