/*
 * Shows an HTML file's bytes in a web surface by registering them under a name with an HTML
 * extension and navigating to that name. Two toolbar toggles each flip one WebPane option,
 * recompute the caption from both flags and call Show again. Show re-registers the same bytes and
 * navigates anew.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>
/// HTML document preview. The file is shown in place (relative images/CSS/fonts resolve against
/// the folder). Script and network access ship off (<see cref="WebPaneOptions"/>) and can each be
/// toggled on from the toolbar.
/// </summary>
public sealed class HtmlPane : FilePane
{
  private WebPane? _web;
  /// <summary>
  /// Read once in BuildAsync and handed to Put on every Show, so a toggle reloads the bytes as
  /// first read rather than rereading the file.
  /// </summary>
  private byte[] _bytes = [];
  private string _name = "page.html";

  public HtmlPane(ViewerContext ctx) : base(ctx, "Loading page") { }

  protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
  {
    _bytes = await File.ReadAllBytesAsync(path, ct);
    _name = Path.GetFileName(path);
    // Forces an HTML-family extension for the served name, e.g. "index.php" becomes
    // "index.php.html", while "a.XHTML" is kept because the checks ignore case.
    if (!_name.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) &&
        !_name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) &&
        !_name.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase))
      _name += ".html";

    _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport });
    if (Doc.Source.IsLocal) _web.ServeFolder(Path.GetDirectoryName(path)); // relative paths resolve

    var caption = VUi.Caption("Safe preview: scripts and remote content are blocked.");
    Button? scripts = null, network = null;
    scripts = VUi.Tool("\uE943", "Allow scripts", () =>
    {
      // The button's active state drives the toggle: it is flipped, copied into the options
      // record, and the caption is rebuilt from both flags.
      var on = !VUi.IsActive(scripts!);
      VUi.SetActive(scripts!, on);
      _web.Options = _web.Options with { Scripts = on };
      Update(caption);
      _ = Show();
    });
    network = VUi.Tool("\uE774", "Load remote content", () =>
    {
      var on = !VUi.IsActive(network!);
      VUi.SetActive(network!, on);
      _web.Options = _web.Options with { Network = on };
      Update(caption);
      _ = Show();
    });
    var bar = new ViewerToolbar()
      .Add(SeldaRia.UI.Ui.Icon("\uEA18", 13, Theme.Good), caption)
      .AddRight(scripts, network, VUi.ToolbarDivider(),
                VUi.Tool("\uE71F", "Zoom out", () => _web.Zoom(-0.1)),
                VUi.Tool("\uE8A3", "Zoom in", () => _web.Zoom(0.1)));
    if (Ctx.AllowsExport) bar.AddRight(VUi.Tool("\uE749", "Print (Ctrl+P)", () => _web.Print()));
    var root = new Grid();
    root.RowDefinitions.Add(new() { Height = GridLength.Auto });
    root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
    root.Children.Add(bar);
    Grid.SetRow(_web, 1);
    root.Children.Add(_web);
    _ = Show();
    return root;
  }

  /// <summary>
  /// The default arm covers only (true, true).
  /// </summary>
  private void Update(Microsoft.UI.Xaml.Controls.TextBlock caption) =>
    caption.Text = (_web!.Options.Scripts, _web.Options.Network) switch
    {
      (false, false) => "Safe preview: scripts and remote content are blocked.",
      (true, false) => "Scripts are on; remote content is blocked.",
      (false, true) => "Remote content is on; scripts are blocked.",
      _ => "Scripts and remote content are on.",
    };

  private async Task Show()
  {
    try
    {
      // XHTML gets its own MIME type so the engine parses it as XML; every other name is served as
      // text/html.
      _web!.Put(_name, _bytes, _name.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase)
                                   ? "application/xhtml+xml" : "text/html");
      // The tick-count query makes each URL differ from the previous one, so a toggle navigates to
      // a new address even though the escaped name is unchanged.
      await _web.NavigateAsync(WebPane.ViewRoot + Uri.EscapeDataString(_name) + "?v=" + Environment.TickCount64);
    }
    catch (Exception ex) { Core.Util.Log.Warn("viewer", "html: " + ex.Message); }
  }

  public override bool Handle(ViewerCommand command) => _web?.Handle(command) ?? false;
  public override void Release() => _web?.Close();
}
