namespace SeldaRia.Core.Transfers;

/// <summary>The MIME type sent with an upload, taken from the file name's extension.</summary>
public static class MimeTypes
{
    /// <summary>Unknown extensions give <c>application/octet-stream</c>.</summary>
    public static string For(string fileName) => HeyRed.Mime.MimeTypesMap.GetMimeType(fileName);
}
