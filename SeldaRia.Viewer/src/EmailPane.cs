/*
 * Shows the messages in a mail file: a compound-file message, a single .emlx or .eml message, or
 * an mbox split into many messages. BuildAsync reads and parses the file on a worker thread,
 * stores the results in _messages and builds the outer layout. When there is more than one
 * message, it adds a picker list that calls Show. Show writes the chosen message's attachments
 * into a numbered scratch folder, rebuilds the toolbar and header card, and replaces the WebPane
 * that serves that folder. ShowBody then renders the sanitized or escaped body into that WebPane,
 * so _web, _remote and _messages are shared state across these steps.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.Viewer;

/// <summary>Email reader — every message body in the file. .eml, .emlx, mbox and the classic Outlook .msg compound file, with attachments saved out and
/// openable.</summary>
public sealed class EmailPane : FilePane
{
    /// <summary>
    /// Parsed messages. BuildAsync replaces the whole list, and Show and the thread picker index
    /// into it.
    /// </summary>
    List<MailMessage> _messages = new();
    /// <summary>
    /// Body view for the message on screen. Show closes it and creates a new one for every message,
    /// and Handle and Release forward to whichever one is current.
    /// </summary>
    WebPane? _web;
    readonly ContentControl _messageHost;
    /// <summary>
    /// Remote-image setting. It is kept across message switches because Show reads it when it
    /// creates each WebPane and toolbar button.
    /// </summary>
    bool _remote;
    int _index;
    /// <summary>
    /// Scratch root for this document, set in BuildAsync. Show adds a subfolder per message index.
    /// </summary>
    string _scratch = "";

    public EmailPane(ViewerContext ctx) : base(ctx, "Loading message")
    {
        // Created in the constructor so that Show can swap its Content each time a message is
        // picked.
        _messageHost = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        _scratch = Ctx.Session.Scratch(Doc.Item.Id, "mail");
        var ext = Doc.Item.Ext;
        // Task.Run gets the token, but a parse that is already running is not interrupted by it.
        _messages = await Task.Run(() =>
        {
            var data = File.ReadAllBytes(path);
            // The compound-file signature is checked before any extension, so such content goes to
            // MsgParser whatever the file is named. After that the order is emlx by extension,
            // then mbox, then a single .eml.
            if (Cfb.IsCfb(data)) return new List<MailMessage> { MsgParser.Parse(new Cfb(data)) };
            if (ext == "emlx") return new List<MailMessage> { MimeParser.Parse(MimeParser.FromEmlx(data)) };
            // mbox — or anything that opens with a "From " separator line.
            if (ext == "mbox" || (data.Length > 5 && System.Text.Encoding.ASCII.GetString(data, 0, 5) == "From "))
                return MimeParser.SplitMbox(data).Take(5000).Select(MimeParser.Parse).ToList();
            // .eml
            return new List<MailMessage> { MimeParser.Parse(data) };
        }, ct);
        // Only the mbox split can yield zero messages, because every other branch returns exactly
        // one.
        if (_messages.Count == 0)
            return VUi.Message("\uE715", "No messages found", null, ("View as Text", () => Ctx.SetMode(ViewerMode.Source)));
        // The attachment count in the log is for the first message only.
        Log.Info("viewer", $"email: {_messages.Count} message(s), {_messages[0].Attachments.Count} attachments");

        // Column 0 is Auto width, so when there is no side panel it takes no space and the message
        // fills the grid.
        var split = new Grid();
        split.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        if (_messages.Count > 1)
        {
            // Each row shows subject, display name and date, and an empty subject is shown as "(no
            // subject)".
            var thread = new SimpleList<MailMessage>(_messages, m =>
                Ui.VStack(1.0,
                    Ui.Text(m.Subject.Length > 0 ? m.Subject : "(no subject)", 12.5, weight: Ui.SemiBold),
                    Ui.Text(Sender(m.From), 11.5, color: Theme.Muted),
                    Ui.Text(m.Date, 11, color: Theme.Muted)).With(s => s.Padding = new Thickness(0, 4, 0, 4)), flyout: true);
            // IndexOf maps the picked message back to the first matching entry in _messages.
            thread.Picked += m => Show(_messages.IndexOf(m));
            var side = new Grid();
            side.RowDefinitions.Add(new() { Height = GridLength.Auto });
            side.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
            side.Children.Add(Ui.SectionLabel($"{_messages.Count:N0} messages").With(t => t.Margin = new Thickness(14, 14, 14, 6)));
            Grid.SetRow(thread, 1);
            side.Children.Add(thread);
            split.Children.Add(VUi.SidePanel(side, 280));
            thread.Select(_messages[0]);
        }

        Grid.SetColumn(_messageHost, 1);
        split.Children.Add(_messageHost);
        // Renders the first message directly, whether or not a side panel was built.
        Show(0);
        return split;
    }

    static string Sender(string from)
    {
        // Takes the display name in front of '<' and drops optional quotes and spaces around it. A
        // quoted name followed by an angle-bracketed address yields just the name. A value with no
        // '<' fails the match and is returned unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(from, "^\\s*\"?([^\"<]+?)\"?\\s*<");
        return m.Success ? m.Groups[1].Value : from;
    }

    /// <summary>Shows one message: header card, attachment chips, body.</summary>
    void Show(int index)
    {
        // Out-of-range indexes are ignored, so the current view stays as it is.
        if (index < 0 || index >= _messages.Count) return;
        _index = index;
        var m = _messages[index];
        // A separate folder per message index keeps attachments from different messages apart, and
        // this folder is what the WebPane serves.
        var dir = Path.Combine(_scratch, index.ToString());
        Directory.CreateDirectory(dir);

        // Attachments, written out so the body can link to them and the reader can open them.
        var files = new List<(MailAttachment A, string Path)>();
        // Names are deduplicated case-insensitively. Three attachments named report.pdf become
        // report.pdf, report (2).pdf and report (3).pdf, and "A.txt" after "a.txt" becomes "A
        // (2).txt".
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in m.Attachments)
        {
            var name = AppPaths.SafeName(a.Name);
            var n = name; var i = 2;
            while (!used.Add(n)) { n = $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}"; i++; }
            var p = Path.Combine(dir, "att", n);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // When a message is revisited, the files written on the earlier visit are reused
            // instead of being rewritten.
            if (!File.Exists(p)) File.WriteAllBytes(p, a.Data);
            files.Add((a, p));
        }

        // ---- toolbar ---------------------------------------------------------------------------------
        Button remote = null!;
        // remote is assigned before this lambda runs, so the lambda can mark its own button. A
        // toggle flips _remote, updates the live WebPane's network option and re-renders the body.
        remote = VUi.Tool("\uE774", "Load remote images", () =>
        {
            _remote = !_remote;
            VUi.SetActive(remote, _remote);
            if (_web != null) _web.Options = _web.Options with { Network = _remote };
            _ = ShowBody(m, files, dir);
        }, _remote);
        // The caption text is fixed from _remote as it stood when Show ran.
        var bar = new ViewerToolbar()
            .Add(Ui.Icon("\uEA18", 12, Theme.Good), VUi.Caption("Scripts blocked" + (_remote ? "" : " · remote images blocked")))
            .AddRight(remote,
                VUi.Tool("\uE71F", "Zoom out", () => _web?.Zoom(-0.1)),
                VUi.Tool("\uE8A3", "Zoom in", () => _web?.Zoom(0.1)));
        if (Ctx.AllowsExport)
        {
            bar.AddRight(VUi.Tool("\uE8C8", "Copy text", () =>
            {
                // The text body is preferred. Otherwise the HTML body is stripped of tags, and
                // with neither body an empty string is copied.
                var text = m.TextBody ?? OfficeXml.StripTags(m.HtmlBody ?? "");
                Shell.CopyText(text);
                Ctx.Toast("Copied the message text", false);
            }));
            bar.AddRight(VUi.Tool("\uE749", "Print (Ctrl+P)", () => _web?.Print()));
        }

        // ---- header card ------------------------------------------------------------------------------
        var card = Ui.VStack(6.0);
        card.Children.Add(new TextBlock
        {
            Text = m.Subject.Length > 0 ? m.Subject : "(no subject)", FontSize = 18, FontWeight = Ui.SemiBold,
            Foreground = Theme.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
        });
        // Headers with empty values get no row, which keeps absent Cc, Bcc and similar fields out
        // of the card.
        void HeaderRow(string label, string value)
        {
            if (value.Length == 0) return;
            card.Children.Add(VUi.InfoRow(label, value, false, 56));
        }
        HeaderRow("From", m.From);
        HeaderRow("To", m.To);
        HeaderRow("Cc", m.Cc);
        HeaderRow("Bcc", m.Bcc);
        HeaderRow("Reply", m.ReplyTo);
        HeaderRow("Date", m.Date);
        var hdrList = Ui.VStack(2);
        // At most 400 header rows are listed, while the expander title shows the full count.
        foreach (var (k, v) in m.Headers.Take(400)) hdrList.Children.Add(VUi.InfoRow(k, v, mono: true, labelWidth: 150));
        card.Children.Add(new Expander { Header = Ui.Text($"All headers ({m.Headers.Count})", 12, color: Theme.Muted),
                                   Content = new ScrollViewer { Content = hdrList, MaxHeight = 260 }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch });

        // Inline parts get no chip, but they were still written to disk so cid references in the
        // body can load them.
        var real = files.Where(f => !f.A.Inline).ToList();
        if (real.Count > 0)
        {
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // One item list is shared by every chip, so OpenNested receives both the clicked
            // attachment and its siblings. Each id combines the document id, the message index and
            // the file name.
            var items = real.Select(f => ViewerItem.Local(f.Path, $"{Doc.Item.Id}#mail{index}/{Path.GetFileName(f.Path)}", mime: f.A.Mime)).ToList();
            for (var i = 0; i < real.Count; i++)
            {
                var (a, p) = real[i]; var item = items[i];
                var chip = new Button { Content = Ui.HStack(8.0,
                        new FileIcon(Category(a.Name), 22),
                        Ui.VStack(0.0, Ui.Text(a.Name, 12, weight: Ui.Medium).With(t => t.MaxWidth = 220),
                            Ui.Text(Format.Size(a.Data.Length), 10.5, color: Theme.Muted))),
                    Background = Theme.Surface2, BorderBrush = Theme.Border, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 6, 10, 6) };
                ToolTipService.SetToolTip(chip, "Open " + a.Name);
                chip.Click += (_, _) => Ctx.OpenNested(item, items);
                if (Ctx.AllowsExport) chip.ContextFlyout = VUi.Menu(("Open", () => Ctx.OpenNested(item, items)),
                                                                         ("Save as…", () => SaveAsync(p, a.Name)));
                chips.Children.Add(chip);
            }
            card.Children.Add(Ui.With(Ui.Caption($"{real.Count} {(real.Count == 1 ? "attachment" : "attachments")}"), t => t.Margin = new Thickness(0, 6, 0, 0)));
            card.Children.Add(new ScrollViewer { Content = chips, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                                 HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Disabled });
        }

        var header = new Border { Background = Theme.Surface, BorderBrush = Theme.Border, BorderThickness = new Thickness(0, 0, 0, 1),
                                  Padding = new Thickness(20, 14, 20, 12), Child = card };

        // The previous message's WebPane is closed before its replacement is created.
        _web?.Close();
        _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport, Network = _remote });
        // Serving the message folder lets the att/ paths written by ShowBody resolve.
        _web.ServeFolder(dir);

        var layout = new Grid();
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(bar);
        Grid.SetRow(header, 1);
        layout.Children.Add(header);
        Grid.SetRow(_web, 2);
        layout.Children.Add(_web);
        _messageHost.Content = layout;

        // Not awaited. ShowBody catches and logs its own rendering errors.
        _ = ShowBody(m, files, dir);
    }

    /// <summary>
    /// Kinds that are not listed map to Document, and the hex kind maps to Other.
    /// </summary>
    static FileCategory Category(string name) => ViewerKinds.For(name) switch
    {
        ViewerKind.Image => FileCategory.Image, ViewerKind.Video => FileCategory.Video, ViewerKind.Audio => FileCategory.Audio,
        ViewerKind.Archive => FileCategory.Archive, ViewerKind.Hex => FileCategory.Other,
        _ => FileCategory.Document,
    };

    async Task ShowBody(MailMessage m, List<(MailAttachment A, string Path)> files, string dir)
    {
        if (_web == null) return;
        string html;
        if (m.HtmlBody != null)
        {
            // The HTML is sanitized first, and then each cid: reference with a matching ContentId
            // is rewritten case-insensitively to the escaped att/ file name in the served folder.
            html = MarkdownRenderer.Sanitize(m.HtmlBody);
            foreach (var (a, p) in files)
                if (a.ContentId != null)
                    html = html.Replace("cid:" + a.ContentId, "att/" + Uri.EscapeDataString(Path.GetFileName(p)), StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // Plain text is HTML-escaped before linking. The regex requires the last character of
            // a URL to be something other than punctuation, so a sentence-ending full stop stays
            // outside the link.
            var esc = SyntaxHighlighter.Escape(m.TextBody ?? "");
            // Linkify bare URLs.
            esc = System.Text.RegularExpressions.Regex.Replace(esc, @"(https?://[^\s<]+[^\s<.,;:)\]])", "<a href=\"$1\">$1</a>");
            html = "<pre class=\"plain\">" + esc + "</pre>";
        }
        // The base href points at WebPane.ViewRoot so relative att/ links resolve. The message
        // itself is drawn as a light card centred on a dark page.
        var doc = "<!doctype html><html><head><meta charset=\"utf-8\"><base href=\"" + WebPane.ViewRoot + "\">" +
                 "<style>" +
                 ":root{color-scheme:dark;--bg:#121316;--surface:#1b1b1f;--surface2:#1f1f23;--border:#2c2d31;--text:#e3e2e6;--muted:#aca4a1;--accent:#ff5708}\r\n" +
                 "html,body{margin:0;padding:0;background:var(--bg);color:var(--text);font:15px/1.6 \"Segoe UI Variable Text\",\"Segoe UI\",system-ui,sans-serif}\r\n" +
                 "a{color:#ff8a50}\r\n" +
                 "::selection{background:rgba(255,87,8,.35)}\r\n" +
                 "::-webkit-scrollbar{width:12px;height:12px}::-webkit-scrollbar-thumb{background:#3a3b40;border-radius:6px;border:3px solid var(--bg)}::-webkit-scrollbar-track{background:transparent}" +
                 "html,body{background:var(--bg)}" +
                 ".mail{max-width:900px;margin:18px auto 60px;background:#fff;color:#1d1d1f;border-radius:10px;padding:22px 26px;box-shadow:0 4px 24px rgba(0,0,0,.35);overflow:auto}" +
                 ".mail a{color:#c2410c}.mail img{max-width:100%;height:auto}" +
                 "pre.plain{white-space:pre-wrap;font:13.5px/1.55 \"Cascadia Mono\",Consolas,monospace;margin:0}" +
                 "</style></head><body><div class=\"mail\">" + html + "</div></body></html>";
        // Rendering failures only produce a log warning, and the pane stays as it is.
        try { await _web.ShowHtmlAsync(doc, "message.html"); }
        catch (Exception ex) { Log.Warn("viewer", "email body: " + ex.Message); }
    }

    async Task SaveAsync(string path, string name)
    {
        // Without export permission or an owning window, nothing is saved.
        if (!Ctx.AllowsExport || Ctx.Window is not { } w) return;
        var dest = await Pickers.SaveAsync(w, name);
        if (dest == null) return;
        // Overwrites any file at the chosen path. Copy errors are shown as an error toast.
        try { File.Copy(path, dest, true); Ctx.Toast("Saved " + Path.GetFileName(dest), false); }
        catch (Exception ex) { Ctx.Toast("Couldn't save: " + ex.Message, true); }
    }

    /// <summary>
    /// Commands go to the current WebPane and report false when there is none.
    /// </summary>
    public override bool Handle(ViewerCommand command) => _web?.Handle(command) ?? false;
    public override void Release() => _web?.Close();
}
