/*
 * Extracts an EPUB into a scratch folder for this item off the UI thread, opens it as an EpubBook,
 * and shows its chapters in a WebPane served from that folder, next to a contents side panel and a
 * toolbar. Every page the WebPane loads passes through HtmlFilter, which injects CSS built from
 * the current theme and font size, so changing either just re-shows the current chapter. _chapter
 * is the shared position: Show and Go set it when this pane navigates, the Navigated handler sets
 * it when the web view moves by itself, and UpdatePosition turns it into the caption and the
 * selected contents row. BuildAsync must run first; the other methods return early while _book or
 * _web is still null.
 */
using System.IO;
using System.Xml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SeldaRia.UI;
using SeldaRia.Core.Util;

namespace SeldaRia.Viewer;

/// <summary>EPUB books — chapters laid out by the WebView with the reader's own stylesheet
/// injected, a contents list, and text size / colour theme controls that apply live.
/// Chapter navigation, links between chapters, anchors and images are all resolved by the
/// WebView's normal loader against the book's folder.</summary>
public sealed class EpubPane : FilePane
{
    EpubBook? _book;
    WebPane? _web;
    /// <summary>
    /// Index into _book.Chapters; every navigation path keeps it in range, since Show rejects
    /// out-of-range indexes and the other setters use FindIndex results of zero or more.
    /// </summary>
    int _chapter;
    SimpleList<EpubBook.TocEntry>? _toc;
    Border? _tocPanel;
    /// <summary>
    /// Default size, also the value ZoomActual and ZoomFit restore; SetSize keeps it within 12 to
    /// 36.
    /// </summary>
    int _fontSize = 19;
    string _theme = "dark";
    readonly TextBlock _position = VUi.Caption("");

    public EpubPane(ViewerContext ctx) : base(ctx, "Opening book") { }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        // The book is unpacked under the scratch folder for this item, and that folder is later
        // served to the web view, so relative links, images and the cover all resolve against it.
        var dir = Path.Combine(Ctx.Session.Scratch(Doc.Item.Id, "epub"), "book");
        try
        {
            _book = await Task.Run(() =>
            {
                _ = new OfficeZip(path, dir);
                return EpubBook.Open(dir, Path.GetFileNameWithoutExtension(Doc.Item.Name));
            }, ct);
        }
        catch (Exception e) when (e is ViewerException or OfficeException or XmlException)
        {
            // Only these three exception types become an in-pane message with a fallback to the
            // archive view; any other exception, including cancellation, leaves BuildAsync.
            return VUi.Message("\uE82D", "Couldn't open this book", e.Message, ("View as Archive", () => Ctx.OpenAs(ViewerKind.Archive)));
        }

        var book = _book;
        Log.Info("viewer", $"epub: '{book.Title}' {book.Chapters.Count} chapters, {book.Toc.Count} toc entries");

        _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport });
        _web.ServeFolder(dir);
        // The reader's typography goes into every chapter; the controls above re-apply it by reloading.
        _web.HtmlFilter = (_, html) => EpubBook.Inject(html, EpubBook.ReaderCss(_theme, _fontSize));
        _web.Navigated += uri =>
        {
            // Turns the served URL back into a book-relative path, e.g. "/Text/ch%201.xhtml"
            // becomes "Text/ch 1.xhtml", so it can be matched case-insensitively against the
            // chapter list; pages that are not chapters leave _chapter unchanged.
            var rel = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            var i = book.Chapters.FindIndex(c => c.Equals(rel, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) { _chapter = i; UpdatePosition(); }
        };

        _toc = new SimpleList<EpubBook.TocEntry>(book.Toc, t => SideRow.Build(t.Title, indent: t.Depth * 14), sorted: true);
        _toc.Picked += t => Go(t.Href);

        var side = new Grid();
        side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = Ui.VStack(4, Array.Empty<UIElement>());
        header.Margin = new Thickness(14, 14, 14, 8);
        // The cover is only shown when the file it names really exists in the unpacked folder.
        if (book.Cover is { } cover && File.Exists(Path.Combine(dir, cover)))
            header.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri(Path.Combine(dir, cover))), MaxHeight = 180,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8),
            });
        header.Children.Add(Ui.Text(book.Title, 14, Ui.SemiBold, null, wrap: true));
        if (book.Author.Length > 0) header.Children.Add(Ui.Text(book.Author, 12, null, Theme.Muted, wrap: true));
        if (book.Publisher.Length > 0) header.Children.Add(Ui.Text(book.Publisher, 11, null, Theme.Muted, wrap: true));
        header.Children.Add(Ui.SectionLabel("Contents").With(t => { t.Margin = new Thickness(0, 10, 0, 0); }));
        side.Children.Add(header);
        Grid.SetRow(_toc, 1);
        side.Children.Add(_toc);
        _tocPanel = VUi.SidePanel(side, 270, start: true);

        // Despite its name, this menu holds the three colour themes; each choice reloads the
        // chapter with the new CSS.
        var chapters = VUi.Menu(("Dark", () => SetTheme("dark")), ("Sepia", () => SetTheme("sepia")), ("Light", () => SetTheme("light")));
        // Declared before assignment so the click handler can refer to its own button when
        // toggling its active state.
        Button? tocButton = null;
        tocButton = VUi.Tool("\uE8FD", "Contents", () =>
        {
            var show = _tocPanel.Visibility != Visibility.Visible;
            _tocPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            VUi.SetActive(tocButton!, show);
        }, active: true);
        var bar = new ViewerToolbar()
            .Add(tocButton, VUi.ToolbarDivider(),
                VUi.Tool("\uE76B", "Previous chapter", () => Show(_chapter - 1)), _position,
                VUi.Tool("\uE76C", "Next chapter", () => Show(_chapter + 1)), VUi.ToolbarDivider(),
                VUi.Tool("\uE8E7", "Smaller text (Ctrl+−)", () => SetSize(-1)),
                VUi.Tool("\uE8E8", "Larger text (Ctrl++)", () => SetSize(1)),
                VUi.MenuButton("Page", chapters, "\uE790", null))
            .AddRight(VUi.Tool("\uE721", "Find in chapter (Ctrl+F)", () => _web.OpenFind()));

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(_tocPanel);
        Grid.SetColumn(_web, 1);
        content.Children.Add(_web);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        Grid.SetRow(content, 1);
        root.Children.Add(content);
        // Loads the first chapter, which also fills the position caption and selects the matching
        // contents row.
        Show(0);
        return root;
    }

    /// <summary>
    /// Navigates to an in-book href, updating _chapter when its file part matches a chapter. Each
    /// path segment is escaped, and the fragment after the first '#' is kept whole: "Text/ch
    /// 1.xhtml#a#b" loads ViewRoot + "Text/ch%201.xhtml" + "#a#b".
    /// </summary>
    void Go(string href)
    {
        if (_web is null) return;
        var path = href.Split('#')[0];
        var i = _book!.Chapters.FindIndex(c => c.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) _chapter = i;
        _web.NavigateAsync(WebPane.ViewRoot + string.Join("/", href.Split('#')[0].Split('/').Select(Uri.EscapeDataString))
            + (href.Contains('#') ? "#" + href.Split('#', 2)[1] : ""));
        UpdatePosition();
    }

    void Show(int index)
    {
        if (_book is null || index < 0 || index >= _book.Chapters.Count) return;
        _chapter = index;
        Go(_book.Chapters[index]);
    }

    void UpdatePosition()
    {
        if (_book is null) return;
        // Shown one-based, e.g. _chapter 2 of 12 reads "3 / 12".
        _position.Text = $"{_chapter + 1} / {_book.Chapters.Count}";
        var chapter = _book.Chapters[_chapter];
        // LastOrDefault picks the last contents entry pointing into this chapter file, so with
        // "ch1.xhtml" and "ch1.xhtml#s2" the latter is selected.
        var entry = _book.Toc.LastOrDefault(t => t.Href.Split('#')[0].Equals(chapter, StringComparison.OrdinalIgnoreCase));
        if (entry is not null && _toc is not null) _toc.SelectedItem = entry;
    }

    void SetSize(int delta)
    {
        // A step from 36 stays 36 and from 12 stays 12; re-showing the chapter reloads it so the
        // filter injects the new size.
        _fontSize = Math.Clamp(_fontSize + delta, 12, 36);
        Show(_chapter);
    }

    void SetTheme(string theme)
    {
        _theme = theme;
        Show(_chapter);
    }

    public override bool Handle(ViewerCommand command)
    {
        switch (command)
        {
            case ViewerCommand.ZoomIn:
                SetSize(1);
                return true;
            case ViewerCommand.ZoomOut:
                SetSize(-1);
                return true;
            case ViewerCommand.ZoomActual:
            case ViewerCommand.ZoomFit:
                _fontSize = 19;
                Show(_chapter);
                return true;
            default:
                // Commands not handled here, such as find or copy, are passed to the web view;
                // without one, nothing handles them.
                return _web?.Handle(command) ?? false;
        }
    }

    public override void Release() => _web?.Close();
}
