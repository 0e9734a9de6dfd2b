using Ganss.Xss;
using Markdig;
using Markdig.Renderers.Html;
using Markdig.Syntax;

namespace SeldaRia.Viewer;

/// <summary>
/// Markdown to HTML through Markdig (tables, task lists, footnotes, heading anchors), with the
/// result cleaned by HtmlSanitizer, so raw HTML in a document or a mail can't run script.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>A heading for the contents list; Id is its anchor in the HTML.</summary>
    public sealed record Heading(string Text, int Level, string Id);

    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    private static readonly HtmlSanitizer Sanitizer = NewSanitizer();

    public static (string body, List<Heading> headings) Render(string md)
    {
        var document = Markdown.Parse(md, Pipeline);
        var headings = document.Descendants<HeadingBlock>()
            .Select(h => new Heading(InlineText(h), h.Level, h.GetAttributes().Id ?? ""))
            .Where(h => h.Text.Length > 0)
            .ToList();
        return (Sanitize(document.ToHtml(Pipeline)), headings);
    }

    /// <summary>The whole page for the reader, in the viewer's document style.</summary>
    public static string Page(string body, string title) => WebStyles.Page(body, title: title);

    /// <summary>The HTML with scripts, event handlers, frames and other active content removed.</summary>
    public static string Sanitize(string html) => Sanitizer.Sanitize(html);

    private static string InlineText(HeadingBlock heading) =>
        heading.Inline is null ? "" : string.Concat(heading.Inline.Descendants<Markdig.Syntax.Inlines.LiteralInline>().Select(l => l.Content.ToString())).Trim();

    private static HtmlSanitizer NewSanitizer()
    {
        var sanitizer = new HtmlSanitizer();
        sanitizer.AllowedTags.Add("input");
        foreach (var attribute in new[] { "id", "class", "type", "checked", "disabled" }) sanitizer.AllowedAttributes.Add(attribute);
        foreach (var scheme in new[] { "mailto", "cid" }) sanitizer.AllowedSchemes.Add(scheme);
        return sanitizer;
    }
}
