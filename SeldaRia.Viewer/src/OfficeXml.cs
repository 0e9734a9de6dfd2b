using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace SeldaRia.Viewer;

/// <summary>The small XML and HTML helpers the document readers share.</summary>
public static partial class OfficeXml
{
    /// <summary>
    /// Walks the document in order: each element, each text (whitespace included, as Word keeps
    /// spaces in w:t), and each end of element, also for empty elements.
    /// </summary>
    public static void Pull(byte[] xml, Action<XmlReader, XmlNodeType> visit)
    {
        using var reader = XmlReader.Create(new MemoryStream(xml), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        });
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    var empty = reader.IsEmptyElement;
                    visit(reader, XmlNodeType.Element);
                    if (empty) visit(reader, XmlNodeType.EndElement);
                    break;
                case XmlNodeType.EndElement:
                    visit(reader, XmlNodeType.EndElement);
                    break;
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                    visit(reader, XmlNodeType.Text);
                    break;
            }
        }
    }

    /// <summary>An attribute by its name as written ("w:val"), or null.</summary>
    public static string? Attr(XmlReader reader, string qualifiedName) => reader.GetAttribute(qualifiedName);

    public static string Esc(string text) => WebUtility.HtmlEncode(text);

    /// <summary>The text of some HTML: tags dropped, entities decoded, blank runs folded.</summary>
    public static string StripTags(string html) =>
        Spaces().Replace(WebUtility.HtmlDecode(Tags().Replace(html, " ")), " ").Trim();

    /// <summary>Whether a colour given as six hex digits is dark enough to vanish on a dark background.</summary>
    public static bool IsDark(string rrggbb)
    {
        if (rrggbb.Length != 6 || !int.TryParse(rrggbb, System.Globalization.NumberStyles.HexNumber, null, out var rgb)) return false;
        var luma = 0.299 * (rgb >> 16 & 0xFF) + 0.587 * (rgb >> 8 & 0xFF) + 0.114 * (rgb & 0xFF);
        return luma < 80;
    }

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"[ \t\r\n\u00A0]+")]
    private static partial Regex Spaces();
}
