/*
 * Decodes a Markdown file and renders it off the UI thread into an HTML body plus a heading list.
 * It then lays out a toolbar, a heading sidebar, the web surface and a status bar. The body lives
 * only in closures: the first Show and each remote-image toggle wrap it into a full page again.
 * Picking a heading runs a script in the page that scrolls to the element with that heading's id.
 */
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.Core.Util;

namespace SeldaRia.Viewer;

/// <summary>
/// Markdown rendered to HTML and shown in a browser surface, with a table of contents sidebar,
/// reading statistics and an opt-in for remote images.
/// </summary>
public sealed class MarkdownPane : FilePane
{
  private WebPane? _web;
  private string _text = "";
  private bool _remote;
  private Microsoft.UI.Xaml.Controls.Border? _tocPanel;
  private Microsoft.UI.Xaml.Controls.Button? _tocButton;

  public MarkdownPane(ViewerContext ctx) : base(ctx, "Loading") { }

  protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
  {
    var bytes = await File.ReadAllBytesAsync(path, ct);
    _text = await Task.Run(() => TextEncodingDetector.DecodeAll(bytes), ct);
    var (body, headings) = await Task.Run(() => MarkdownRenderer.Render(_text), ct);
    // Counts whitespace-separated tokens, e.g. "a  b\nc" gives 3, for the status bar.
    var words = _text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport });
    if (Doc.Source.IsLocal) _web.ServeFolder(Path.GetDirectoryName(path));

    // Table of contents; top level is relative so a document that starts at H2 isn't pre-indented.
    var minLevel = headings.Count > 0 ? headings.Min(h => h.Level) : 1;
    // Indent is 12 per level below the shallowest heading, e.g. H2 and H3 headings get 0 and 12.
    var toc = new SimpleList<MarkdownRenderer.Heading>(headings,
      h => SideRow.Build(h.Text, indent: (h.Level - minLevel) * 12),
      keepSelection: true);
    // The id is JSON-serialized so it arrives as a quoted, escaped JavaScript string literal; the
    // null check skips ids the page lacks.
    toc.Picked += h => _web.RunAsync($"(function(){{var e=document.getElementById({System.Text.Json.JsonSerializer.Serialize(h.Id)});if(e)e.scrollIntoView({{behavior:'smooth',block:'start'}})}})()");

    var side = new Grid();
    side.RowDefinitions.Add(new() { Height = GridLength.Auto });
    side.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
    side.Children.Add(SeldaRia.UI.Ui.With(SeldaRia.UI.Ui.SectionLabel("Contents"), t => t.Margin = new Thickness(14, 14, 14, 6)));
    Grid.SetRow(toc, 1);
    side.Children.Add(toc);
    _tocPanel = VUi.SidePanel(side, 240, start: true);
    // The panel starts shown only with two or more headings; with exactly one it starts hidden,
    // but the button stays enabled and can open it.
    _tocPanel.Visibility = headings.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

    _tocButton = VUi.Tool("\uE8FD", "Table of contents",
      () =>
      {
        var show = _tocPanel.Visibility != Visibility.Visible;
        _tocPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        VUi.SetActive(_tocButton!, show);
      }, headings.Count > 1);
    // Enabled for any heading count above zero, while the initial active state passed above
    // follows the same more-than-one rule as the panel's visibility, so they agree at start.
    _tocButton.IsEnabled = headings.Count > 0;

    Microsoft.UI.Xaml.Controls.Button? remote = null;
    remote = VUi.Tool("\uE774", "Load remote images", () =>
    {
      // _remote mirrors the button; each toggle re-renders the page so images load or stay blocked
      // under the new Network option.
      _remote = !_remote;
      VUi.SetActive(remote!, _remote);
      _web.Options = _web.Options with { Network = _remote };
      _ = Show(body);
    });
    var bar = new ViewerToolbar()
      .Add(_tocButton, VUi.ToolbarDivider(),
           VUi.Tool("\uE8E7", "Smaller (Ctrl+−)", () => _web.Zoom(-0.1)),
           VUi.Tool("\uE8E8", "Larger (Ctrl++)", () => _web.Zoom(0.1)))
      .AddRight(SeldaRia.UI.Ui.Icon("\uEA18", 12, SeldaRia.UI.Theme.Good), VUi.Caption("Scripts blocked"), remote);
    if (Ctx.AllowsExport)
      bar.AddRight(VUi.ToolbarDivider(),
                   VUi.Tool("\uE8C8", "Copy Markdown",
                     () => { SeldaRia.UI.Shell.CopyText(_text); Ctx.Toast("Markdown copied"); }),
                   VUi.Tool("\uE749", "Print (Ctrl+P)", () => _web.Print()));
    var status = new StatusBar();
    // Reading time uses 230 words a minute with a one-minute floor, e.g. 1000 words gives 4 and
    // 100 words gives 0, raised to 1 by Math.Max.
    status.Set(new[] { $"{words:N0} words", $"{Math.Max(1, words / 230)} min read", $"{headings.Count} headings" },
               ["Markdown"]);

    var middle = new Grid();
    middle.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    middle.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
    middle.Children.Add(_tocPanel);
    Grid.SetColumn(_web, 1);
    middle.Children.Add(_web);

    var root = new Grid();
    root.RowDefinitions.Add(new() { Height = GridLength.Auto });
    root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
    root.RowDefinitions.Add(new() { Height = GridLength.Auto });
    root.Children.Add(bar);
    Grid.SetRow(middle, 1);
    root.Children.Add(middle);
    Grid.SetRow(status, 2);
    root.Children.Add(status);
    _ = Show(body);
    return root;
  }

  private async Task Show(string body)
  {
    // Wraps the body in a full page titled from the document name and serves it as index.html;
    // failures are only logged because every caller discards the task.
    try { await _web!.ShowHtmlAsync(MarkdownRenderer.Page(body, Doc.Item.Name), "index.html"); }
    catch (Exception ex) { Log.Warn("viewer", "markdown: " + ex.Message); }
  }

  public override bool Handle(ViewerCommand command) => _web?.Handle(command) ?? false;
  public override void Release() => _web?.Close();
}
