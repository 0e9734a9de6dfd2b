/*
 * Holds the dark theme CSS shared by the web-based viewers and wraps body markup into a complete
 * HTML page. Base sets colour variables and page-wide styles, Document styles rich content under
 * the doc class using those variables, and Page joins both with the syntax-highlighter CSS and any
 * caller CSS.
 */
namespace SeldaRia.Viewer;

/// <summary>
/// Shared CSS/HTML themes for the WebView2-backed viewers.
/// </summary>
public static class WebStyles
{
    /// <summary>
    /// Declares the custom properties, such as the background and accent colours, that Document and
    /// any extra CSS read with var(); removing one leaves those rules without a value.
    /// </summary>
    public const string Base = """
        :root{color-scheme:dark;--bg:#121316;--surface:#1b1b1f;--surface2:#1f1f23;--border:#2c2d31;--text:#e3e2e6;--muted:#aca4a1;--accent:#ff5708}
        html,body{margin:0;padding:0;background:var(--bg);color:var(--text);font:15px/1.6 "Segoe UI Variable Text","Segoe UI",system-ui,sans-serif}
        a{color:#ff8a50}
        ::selection{background:rgba(255,87,8,.35)}
        ::-webkit-scrollbar{width:12px;height:12px}::-webkit-scrollbar-thumb{background:#3a3b40;border-radius:6px;border:3px solid var(--bg)}::-webkit-scrollbar-track{background:transparent}
        """;

    /// <summary>
    /// Every selector is scoped under the doc class, so these rules apply only when Page keeps its
    /// default body class or is given a class list that includes doc.
    /// </summary>
    public const string Document = """
        .doc{max-width:860px;margin:0 auto;padding:36px 44px 80px}
        .doc h1,.doc h2,.doc h3,.doc h4{line-height:1.25;margin:1.4em 0 .6em;font-family:"Segoe UI Variable Display","Segoe UI",sans-serif}
        .doc h1{font-size:2em;border-bottom:1px solid var(--border);padding-bottom:.3em}.doc h2{font-size:1.5em;border-bottom:1px solid var(--border);padding-bottom:.25em}
        .doc p,.doc ul,.doc ol,.doc table,.doc blockquote,.doc pre{margin:0 0 1em}
        .doc img{max-width:100%;height:auto;border-radius:6px}
        .doc code{font-family:"Cascadia Mono",Consolas,monospace;font-size:.88em;background:var(--surface2);border:1px solid var(--border);border-radius:5px;padding:.1em .35em}
        .doc pre{background:var(--surface);border:1px solid var(--border);border-radius:10px;padding:14px 16px;overflow:auto}
        .doc pre code{background:none;border:0;padding:0;font-size:.86em;line-height:1.5}
        .doc blockquote{border-left:3px solid var(--accent);margin-left:0;padding:.2em 1em;color:var(--muted);background:rgba(255,87,8,.05);border-radius:0 8px 8px 0}
        .doc table{border-collapse:collapse;display:block;overflow:auto;max-width:100%}
        .doc th,.doc td{border:1px solid var(--border);padding:6px 12px;vertical-align:top}
        .doc th{background:var(--surface2);font-weight:600}
        .doc tr:nth-child(2n) td{background:rgba(255,255,255,.015)}
        .doc hr{border:0;border-top:1px solid var(--border);margin:2em 0}
        .doc .task{margin-right:.5em}
        """;

    /// <summary>
    /// Styles are concatenated as Base, Document, highlighter CSS, then extraCss, so caller rules
    /// come last and win ties in specificity. Only the title is escaped; body, extraCss and
    /// bodyClass are inserted as given. The wrapper div always carries the hl class alongside
    /// bodyClass.
    /// </summary>
    public static string Page(string body, string extraCss = "", string title = "", string bodyClass = "doc") =>
        $"<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        $"<title>{SyntaxHighlighter.Escape(title)}</title><style>{Base}{Document}{SyntaxHighlighter.Css}{extraCss}</style></head>" +
        $"<body><div class=\"{bodyClass} hl\">{body}</div></body></html>";
}
