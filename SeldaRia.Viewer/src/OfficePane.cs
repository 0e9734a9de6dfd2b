using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>
/// Office and OpenDocument files. Word and Writer documents and PowerPoint decks become a page in
/// the web pane, workbooks a grid per sheet; the legacy binary formats are read through
/// <see cref="Cfb"/>. Types without a reader here go to the Windows shell's preview handler.
/// </summary>
public sealed class OfficePane : FilePane
{
    private WebPane? _web;
    private PreviewHandlerHost? _preview;
    private readonly DataGrid _grid = new();

    public OfficePane(ViewerContext ctx) : base(ctx, "Opening document") { }

    private static bool IsWorkbook(string ext) => ext is "xlsx" or "xlsm" or "xltx" or "ods" or "ots" or "xls" or "xlt";

    /// <summary>The page a document or deck is shown as; null for workbooks and for types without a reader here.</summary>
    public static string? Page(string path, string ext, string folder, string title)
    {
        TextEncodingDetector.Register();
        DocPage? doc = ext switch
        {
            "docx" or "docm" or "dotx" or "dotm" => DocxReader.Read(new OfficeZip(path, folder)),
            "odt" or "ott" => OdtReader.Read(new OfficeZip(path, folder)),
            "doc" or "dot" => DocReader.Read(new Cfb(File.ReadAllBytes(path))),
            "ppt" or "pps" or "pot" => PptReader.Read(new Cfb(File.ReadAllBytes(path))),
            _ => null,
        };
        if (doc is not null)
            return WebStyles.Page(doc.Html + (doc.Note is { } note ? $"<p class=\"note\"><em>{OfficeXml.Esc(note)}</em></p>" : ""), title: title);
        if (ext is "pptx" or "pptm" or "ppsx" or "potx")
            return WebStyles.Page(PptxReader.Read(new OfficeZip(path, folder)).Html(), Deck.Css, title, "deck");
        return null;
    }

    /// <summary>A workbook's sheets.</summary>
    public static List<Sheet> Sheets(string path, string ext)
    {
        TextEncodingDetector.Register();
        return ext switch
        {
            "ods" or "ots" => OdsReader.Read(new OfficeZip(path, null)),
            "xls" or "xlt" => XlsReader.Read(new Cfb(File.ReadAllBytes(path))),
            _ => XlsxReader.Read(new OfficeZip(path, null)),
        };
    }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        var ext = Doc.Item.Ext;
        if (IsWorkbook(ext)) return SheetsView(await Task.Run(() => Sheets(path, ext), ct));
        var folder = Ctx.Session.Scratch(Doc.Item.Id, "office");
        if (await Task.Run(() => Page(path, ext, folder, Doc.Item.Name), ct) is { } html)
        {
            _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport });
            _web.ServeFolder(folder);
            // Not awaited: the page loads once the pane is on screen, which is after this returns.
            _ = ShowAsync(html);
            return _web;
        }
        _preview = PreviewHandlerHost.TryCreate(path, ext);
        if (_preview is null)
            return VUi.Message("\uE8A5", "No preview for this document",
                "SeldaRia can't read this type, and Windows has no preview for it either.",
                ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex)));
        _preview.Loaded += (_, _) =>
        {
            if (AppWindowBase.AllWindows.FirstOrDefault(w => w.Content?.XamlRoot == XamlRoot) is { } window)
            {
                try { _preview.Start(window.Hwnd); }
                catch (ViewerException e) { Content = VUi.Message("\uE7BA", "The preview didn't start", e.Message, ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex))); }
            }
        };
        return _preview;
    }

    private async Task ShowAsync(string html)
    {
        try { await _web!.ShowHtmlAsync(html, "document.html"); }
        catch (Exception ex) { Log.Warn("viewer", "document page: " + ex.Message); }
    }

    private UIElement SheetsView(List<Sheet> sheets)
    {
        if (sheets.Count == 0) return VUi.Message("\uE80A", "This workbook has no sheets", null);
        void Show(Sheet sheet) => _grid.SetData(
            Enumerable.Range(0, sheet.MaxCol).Select(CsvParser.Letters).ToArray(),
            sheet.Rows.Count,
            (r, c) => c < sheet.Rows[r].Length ? sheet.Rows[r][c] : "",
            r => sheet.RowNumbers[r].ToString());
        var tabs = new Segmented(sheets.Select(s => s.Name).ToArray());
        tabs.SelectionChanged += i => { if (i >= 0) Show(sheets[i]); };
        Show(sheets[0]);
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(_grid);
        var bar = new ViewerToolbar().Add(tabs);
        Grid.SetRow(bar, 1);
        root.Children.Add(bar);
        return root;
    }

    public override bool Handle(ViewerCommand command) =>
        _web?.Handle(command) ?? (command == ViewerCommand.Copy && _grid.CopySelection());

    public override void Release()
    {
        _web?.Close();
        _preview?.Stop();
    }
}
