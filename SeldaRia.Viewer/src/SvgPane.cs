/*
 * Shows an SVG file inside a generated HTML page whose only content is an img that points at the
 * file through the web surface's folder mapping. BuildAsync builds the toolbar synchronously and
 * starts the first render without awaiting it. Choosing a background stores its key in _bg and
 * renders again. ShowAsync logs anything ShowCoreAsync throws, which matters because every caller
 * discards the task.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.Viewer;

/// <summary>
/// SVG shown in a browser surface: pan, wheel-zoom and GPU scaling are native to the engine, and
/// masks/filters/animations render exactly as the web shows them.
/// </summary>
public sealed class SvgPane : FilePane
{
  private WebPane? _web;
  private string? _path;
  /// <summary>
  /// Background key: "checker" is applied as a body class, the other keys as an inline background
  /// rule.
  /// </summary>
  private string _bg = "checker";

  public SvgPane(ViewerContext ctx) : base(ctx, "Loading SVG") { }

  protected override Task<UIElement> BuildAsync(string path, CancellationToken ct)
  {
    _path = path;
    _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport });
    var bgMenu = new MenuFlyout();
    foreach (var (name, key) in new[]
             {
               ("Checkerboard", "checker"), ("Dark", "dark"), ("Black", "black"),
               ("Gray", "gray"), ("White", "white"),
             })
      bgMenu.Items.Add(VUi.MenuItem(name, () => { _bg = key; _ = ShowAsync(); }));
    var bgButton = VUi.MenuButton("Background", bgMenu, "\uE790");
    var bar = new ViewerToolbar()
      .Add(VUi.Tool("\uE71F", "Zoom out", () => _web.Zoom(-0.15)),
           VUi.Tool("\uE8A3", "Zoom in", () => _web.Zoom(0.15)),
           VUi.Tool("\uE9A6", "Fit", () => _web.Zoom(null)),
           VUi.ToolbarDivider(), bgButton, VUi.Caption("Ctrl+wheel to zoom"))
      .AddRight(SeldaRia.UI.Ui.GhostButton("Copy SVG Source", onClick: async (_, _) =>
        {
          // The source is read from disk at click time, not from anything cached at load.
          SeldaRia.UI.Shell.CopyText(await File.ReadAllTextAsync(path));
          Ctx.Toast("SVG source copied");
        }));
    var panel = new Grid();
    panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
    panel.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
    panel.Children.Add(bar);
    Grid.SetRow(_web, 1);
    panel.Children.Add(_web);
    _ = ShowAsync();
    // Nothing here awaits, so the finished panel is wrapped in a completed task.
    return Task.FromResult<UIElement>(panel);
  }

  private async Task ShowAsync()
  {
    if (_web == null || _path == null) return;
    try { await ShowCoreAsync(); }
    catch (Exception ex) { Core.Util.Log.Warn("viewer", "svg: " + ex.Message); }
  }

  private async Task ShowCoreAsync()
  {
    // Repeats ShowAsync's guard because this method dereferences both fields directly.
    if (_web == null || _path == null) return;
    // The folder is mapped on every render, before the page refers to the file by name through
    // FileUrl.
    await _web.MapFolderAsync(Path.GetDirectoryName(_path));
    // Unknown keys, "checker" included, give an empty rule, so the body keeps the --bg colour
    // unless the checker class overrides it.
    var back = _bg switch
               {
                 "dark" => "background:#121316", "black" => "background:#000",
                 "gray" => "background:#808080", "white" => "background:#fff", _ => "",
               };
    // The img is capped at 92% of the viewport and at least 120px wide, with object-fit keeping
    // its aspect ratio; the body flexbox centres it.
    var html =
      "<!doctype html><html><head><meta charset=\"utf-8\"><style>" +
      ":root{color-scheme:dark;--bg:#121316;--surface:#1b1b1f;--surface2:#1f1f23;--border:#2c2d31;--text:#e3e2e6;--muted:#aca4a1;--accent:#ff5708}\r\n" +
      "html,body{margin:0;padding:0;background:var(--bg);color:var(--text);font:15px/1.6 \"Segoe UI Variable Text\",\"Segoe UI\",system-ui,sans-serif}\r\n" +
      "a{color:#ff8a50}\r\n" +
      "::selection{background:rgba(255,87,8,.35)}\r\n" +
      "::-webkit-scrollbar{width:12px;height:12px}::-webkit-scrollbar-thumb{background:#3a3b40;border-radius:6px;border:3px solid var(--bg)}::-webkit-scrollbar-track{background:transparent}" +
      ".checker{background-color:#1e1f22;background-image:linear-gradient(45deg,#2a2b2f 25%,transparent 25%),linear-gradient(-45deg,#2a2b2f 25%,transparent 25%),linear-gradient(45deg,transparent 75%,#2a2b2f 75%),linear-gradient(-45deg,transparent 75%,#2a2b2f 75%);background-size:20px 20px;background-position:0 0,0 10px,10px -10px,-10px 0}" +
      "html,body{height:100%}body{display:flex;align-items:center;justify-content:center;" +
      back + "}" +
      "img{max-width:92vw;max-height:92vh;min-width:120px;object-fit:contain;" +
      "filter:drop-shadow(0 6px 24px rgba(0,0,0,.4))}</style></head><body class=\"" +
      (_bg == "checker" ? "checker" : "") + "\"><img src=\"" + WebPane.FileUrl(Path.GetFileName(_path)) +
      "\"></body></html>";
    await _web.ShowHtmlAsync(html, "index.html");
  }

  public override bool Handle(ViewerCommand command) => _web?.Handle(command) ?? false;
  public override void Release() => _web?.Close();
}
