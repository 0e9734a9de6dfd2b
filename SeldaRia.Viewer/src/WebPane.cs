using System.Globalization;
using System.IO;
using System.Text;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace SeldaRia.Viewer;

/// <summary>
/// Hosts a WebView2 that shows documents served from its own virtual hosts.
/// </summary>
/// <remarks>
/// <para><b>Isolation:</b>
/// scripts follow the pane's options; the page is served from a virtual host with a Content-Security-Policy;
/// every request goes through <c>WebResourceRequested</c>, which refuses anything beyond SeldaRia's
/// own hosts unless the options allow the network; host objects are off; and top-level navigation stays
/// on SeldaRia's own hosts.</para>
/// <para>WebView2 needs the Evergreen Runtime. Without it,
/// <see cref="WebViews.EnsureAsync"/> reports the failure and the pane shows it.</para>
/// </remarks>
public sealed class WebPane : UserControl
{
    public const string ViewHost = "view.seldaria.example";
    public const string FileHost = "file.seldaria.example";
    public const string LibHost = "lib.seldaria.example";
    public static string ViewRoot => $"https://{ViewHost}/";
    public static string FileRoot => $"https://{FileHost}/";
    public static string LibRoot => $"https://{LibHost}/";
    /// <summary>Shipped viewer libraries, mapped as a host.</summary>
    public static string LibFolder => Path.Combine(AppContext.BaseDirectory, "ViewerWeb");

    private readonly WebView2 _view = new();
    private readonly Grid _root = new();
    private readonly Dictionary<string, WebResource> _memory = new(StringComparer.OrdinalIgnoreCase);
    private readonly Border _findHost;
    private readonly FindBar _find;
    private readonly TaskCompletionSource _ready = new();
    private readonly TaskCompletionSource _inTree = new();
    private WebPaneOptions _options;
    private string? _servedFolder;
    private string? _mappedFolder;
    private bool _initStarted, _closed;
    private double _zoom = 1;

    public event Action<Uri>? Navigated;
    public event Action? PageLoaded;
    public event Action<string>? Message;
    public Func<string, WebResource?>? Resolver { get; set; }
    public Func<string, string, string>? HtmlFilter { get; set; }
    /// <summary>The underlying WebView2.</summary>
    public WebView2 View => _view;
    public bool IsReady => _view.CoreWebView2 is not null;

    public WebPane(WebPaneOptions? options = null)
    {
        _options = options ?? new WebPaneOptions();
        _root.Background = Theme.Bg;
        _view.DefaultBackgroundColor = Theme.BgColor;
        _root.Children.Add(_view);

        _find = new FindBar("Find in page");
        _findHost = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new(1),
            CornerRadius = new(12),
            Padding = new(8, 5, 6, 5),
            Margin = new(12),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Child = _find,
            Visibility = Visibility.Collapsed
        };
        _root.Children.Add(_findHost);
        _find.QueryChanged += q => _ = StartFindAsync(q);
        // FlushPending sends a query still being typed; that starts a new search, so stepping to
        // the next match is skipped.
        _find.Next += () => { if (!_find.FlushPending()) FindStep(true); };
        _find.Previous += () => FindStep(false);
        _find.Closed += CloseFind;
        Content = _root;
        Loaded += (_, _) =>
        {
            _inTree.TrySetResult();
            _ = EnsureQuietAsync();
        };
    }

    // Started from Loaded with nobody waiting; EnsureAsync already logs and shows a failure.
    private async Task EnsureQuietAsync()
    {
        try { await EnsureAsync(); } catch { }
    }

    public WebPaneOptions Options
    {
        get => _options;
        set
        {
            _options = value;
            // Settings applied to a live engine take effect immediately; before initialisation
            // EnsureAsync applies them.
            if (_view.CoreWebView2 is { } c) ApplySettings(c);
        }
    }

    // ---- Initialisation ------------------------------------------------------

    /// <summary>Brings the engine up and wires security once it's in a tree. Idempotent.</summary>
    public async Task EnsureAsync()
    {
        // WebView2 only initialises once the element is in a visual tree.
        await _inTree.Task;
        // A second caller waits on the first attempt's result, so a failed start rethrows the same
        // ViewerException rather than retrying.
        if (_initStarted) { await _ready.Task; return; }
        _initStarted = true;
        try
        {
            await WebViews.EnsureAsync(_view);
            var c = _view.CoreWebView2;
            ApplySettings(c);

            // Every request from every source passes through OnResourceRequested; older runtimes
            // without request source kinds fall back to the plain filter.
            try { c.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All); }
            catch { c.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All); }
            c.WebResourceRequested += OnResourceRequested;
            c.NavigationStarting += OnNavigationStarting;
            c.NavigationCompleted += (_, _) => { PageLoaded?.Invoke(); };
            c.NewWindowRequested += (_, e) =>
            {
                // Pop-ups never open inside the app; a user-initiated web or mail link goes to the
                // system browser instead.
                e.Handled = true;
                if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)
                    && u.Scheme is "http" or "https" or "mailto" && !IsOwnHost(u))
                    Shell.OpenUrl(u.AbsoluteUri);
            };
            // Setting Handled hides the engine's download UI as well as cancelling the download.
            c.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
            c.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
            c.ContextMenuRequested += OnContextMenu;
            c.WebMessageReceived += (_, e) =>
            {
                // TryGetWebMessageAsString throws if the page posts a non-string; swallow it here
                // rather than at every caller.
                string? m = null;
                // A page that posts a non-string gets its JSON text delivered instead; if both
                // reads fail the message is dropped.
                try { m = e.TryGetWebMessageAsString(); }
                catch { try { m = e.WebMessageAsJson; } catch { } }
                if (m is not null) Message?.Invoke(m);
            };
            try
            {
                // Shipped viewer libraries.
                c.SetVirtualHostNameToFolderMapping(LibHost, LibFolder,
                    CoreWebView2HostResourceAccessKind.Allow);
            }
            catch (Exception ex) { Log.Warn("viewer", $"web lib mapping: {ex.Message}"); }
            try
            {
                c.Find.MatchCountChanged += (_, _) => UpdateFindStatus();
                c.Find.ActiveMatchIndexChanged += (_, _) => UpdateFindStatus();
            }
            catch { }
            // Find and library mapping failures are tolerated above, so the pane counts as ready
            // without them.
            _ready.TrySetResult();
        }
        catch (Exception ex)
        {
            Log.Error("viewer", "WebView2 failed", ex);
            var msg = "The page viewer needs the Microsoft Edge WebView2 Runtime, which isn't available. " + ex.Message;
            // Faulting _ready makes every later EnsureAsync caller see this failure without
            // running the setup again.
            _ready.TrySetException(new ViewerException(msg, ex));
            ShowRuntimeMissing();
            // The rethrow reaches the first caller; EnsureQuietAsync exists so the Loaded path
            // does not leave it unobserved.
            throw;
        }
    }

    private void ShowRuntimeMissing()
    {
        // The WebView itself is removed, so the pane cannot show content again without a new
        // instance.
        _root.Children.Clear();
        _root.Children.Add(VUi.Message("\uE774",
            "This preview needs Microsoft Edge WebView2",
            "Install the WebView2 Runtime from Microsoft, then open the file again.",
            ("Get WebView2", () => Shell.OpenUrl(
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703"))));
    }

    private void ApplySettings(CoreWebView2 core)
    {
        var s = core.Settings;
        s.IsScriptEnabled = _options.Scripts;
        s.AreDefaultScriptDialogsEnabled = false;
        s.IsWebMessageEnabled = true;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = true;
        s.IsSwipeNavigationEnabled = false;
        s.AreHostObjectsAllowed = false;
        // Browser shortcuts include print and save, so they follow the export permission along
        // with the PDF toolbar.
        s.AreBrowserAcceleratorKeysEnabled = _options.AllowsExport;
        try
        {
            s.HiddenPdfToolbarItems = _options.AllowsExport
                ? CoreWebView2PdfToolbarItems.None
                : CoreWebView2PdfToolbarItems.Save | CoreWebView2PdfToolbarItems.Print
                  | CoreWebView2PdfToolbarItems.SaveAs | CoreWebView2PdfToolbarItems.MoreSettings;
        }
        catch { }
    }

    // ---- Requests ------------------------------------------------------------

    private static bool IsOwnHost(Uri u)
        => u.Host is ViewHost or FileHost or LibHost;

    /// <summary>Top-level navigation stays on SeldaRia's own hosts; user-initiated web links open in the system browser.</summary>
    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A URI that can't be parsed is cancelled rather than allowed through.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) { e.Cancel = true; return; }
        if (IsOwnHost(u)) { Navigated?.Invoke(u); return; }
        // about:, data: and blob: are the page's own internal navigation
        if (u.Scheme is "about" or "data" or "blob") return;
        e.Cancel = true;
        // Only user-initiated links leave the app, and only with the system browser in charge of them.
        if (e.IsUserInitiated && u.Scheme is "http" or "https" or "mailto")
            Shell.OpenUrl(u.AbsoluteUri);
    }

    /// <summary>Removes the items that can move, copy, fetch or print what's on screen.</summary>
    private void OnContextMenu(CoreWebView2 sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // Menu items are matched by their engine name; any name not listed, including an unnamed
        // item, is removed.
        HashSet<string> keep = _options.AllowsExport
            ? new() { "copy", "copyLinkLocation", "selectAll", "print", "saveImageAs", "copyImage", "copyImageLocation",
                      "saveAs", "other" }
            : new() { "copy", "copyLinkLocation", "selectAll" };
        var items = e.MenuItems;
        // Walking backwards keeps the indices of unvisited items valid while items are removed.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var it = items[i];
            var kind = it.Kind;
            if (kind == CoreWebView2ContextMenuItemKind.Separator) continue;
            if (!keep.Contains(it.Name ?? "")) items.RemoveAt(i);
        }
        // Removing leaves dangling separators; drop them so no blank rules show.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Kind != CoreWebView2ContextMenuItemKind.Separator) continue;
            // A separator goes if it would be first, last or next to another separator; checking
            // against the already-trimmed tail keeps each run down to one.
            if (i == 0 || i == items.Count - 1 || items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator)
                items.RemoveAt(i);
        }
        // When nothing is left, marking the event handled suppresses the menu instead of showing
        // an empty one.
        if (items.Count == 0) e.Handled = true;
    }

    /// <summary>Serves SeldaRia's host from memory, blocks everything else by default.</summary>
    private void OnResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // An unparsable request URI is left to the engine untouched, neither served nor blocked
        // here.
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var u)) return;
        // Only the view host is answered from code; a path nothing resolves gets a 404 rather than
        // reaching the network.
        if (u.Host == ViewHost)
        {
            var res = Serve(u);
            e.Response = res is null
                ? sender.Environment.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain")
                : Respond(sender.Environment, res);
            return;
        }
        // The file's own folder and the shipped libraries are mapped hosts; the mapping serves them.
        if (u.Host is FileHost or LibHost) return;

        // Embedded data, blob and about resources never leave the page.
        var scheme = u.Scheme;
        if (scheme is "data" or "blob" or "about") return;

        // Everything else is refused unless the options allow the network.
        if (_options.Network) return;
        e.Response = sender.Environment.CreateWebResourceResponse(null, 403, "Blocked",
            "Content-Type: text/plain");
    }

    private CoreWebView2WebResourceResponse Respond(CoreWebView2Environment env, WebResource res)
    {
        var headers = new StringBuilder();
        headers.Append("Content-Type: ").Append(res.ContentType).Append("\r\n");
        // The wildcard lets pages on the file and lib hosts fetch memory-served resources across
        // origins.
        headers.Append("Access-Control-Allow-Origin: *\r\n");
        headers.Append("Cache-Control: no-store\r\n");
        // The policy goes only on HTML responses and only while the network is off; with the
        // network allowed, served pages carry no Content-Security-Policy at all.
        if (!_options.Network && res.ContentType.Contains("html"))
        {
            // With scripts on, they may come from the page itself and SeldaRia's libs host; otherwise none run.
            var scripts = _options.Scripts
                ? "'self' 'unsafe-inline' 'wasm-unsafe-eval' blob: https://" + LibHost
                : "'none'";
            headers.Append("Content-Security-Policy: default-src 'self' https://").Append(FileHost)
                   .Append(" https://").Append(LibHost).Append(" data: blob:; script-src ").Append(scripts)
                   .Append("; style-src 'self' 'unsafe-inline' data: https://").Append(FileHost)
                   .Append("; img-src 'self' data: blob: https://").Append(FileHost)
                   .Append("; font-src 'self' data: blob: https://").Append(FileHost)
                   .Append("\r\n");
        }
        // The stream wraps the resource's own array without copying it, so the bytes must not be
        // changed while the response is alive.
        var mem = new MemoryStream(res.Data, writable: false);
        return env.CreateWebResourceResponse(mem.AsRandomAccessStream(), 200, "OK", headers.ToString());
    }

    /// <summary>Resolves a path on SeldaRia's own host.</summary>
    private WebResource? Serve(Uri uri)
    {
        // The path is unescaped before lookup, so "a%20b.html" finds the key "a b.html"; memory
        // entries win over the served folder, which wins over Resolver.
        var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        lock (_memory) if (_memory.TryGetValue(path, out var m)) return Filter(path, m);

        if (_servedFolder is not null)
        {
            var root = Path.GetFullPath(_servedFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            // Combining then normalising collapses ".." segments, so the StartsWith check below
            // sees the real target and refuses paths that climb out of the served folder.
            var file = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
            // The comparison ignores case to match Windows paths; a file that is missing or
            // outside the root falls through to Resolver rather than failing.
            if (file.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(file))
            {
                try { return Filter(path, new(File.ReadAllBytes(file), MimeFor(file))); }
                catch (Exception ex) { Log.Warn("viewer", $"web serve {path}: {ex.Message}"); }
            }
        }
        return Resolver?.Invoke(path) is { } r ? Filter(path, r) : null;
    }

    /// <summary>Lets the consumer edit a served HTML document before it is served.</summary>
    private WebResource? Filter(string path, WebResource res)
    {
        // A throwing filter or bad text falls back to the unfiltered resource, so the page is
        // still shown.
        if (HtmlFilter is null || (!res.ContentType.Contains("html")
            && !res.ContentType.Contains("xhtml"))) return res;
        try
        {
            // Bytes are decoded as UTF-8 whatever charset the content type names.
            var text = Encoding.UTF8.GetString(res.Data);
            var filtered = HtmlFilter(path, text);
            return res with { Data = Encoding.UTF8.GetBytes(filtered) };
        }
        catch { return res; }
    }

    public static string MimeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".xht" or ".xhtml" => "application/xhtml+xml; charset=utf-8",
        ".xml" or ".opf" or ".ncx" => "application/xml",
        ".css" => "text/css; charset=utf-8",
        ".mjs" or ".js" => "text/javascript; charset=utf-8",
        ".json" => "application/json",
        ".png" => "image/png", ".jpeg" or ".jpg" => "image/jpeg", ".gif" => "image/gif",
        ".webp" => "image/webp", ".svg" => "image/svg+xml", ".bmp" => "image/bmp",
        ".avif" => "image/avif", ".ico" => "image/x-icon",
        ".ttf" => "font/ttf", ".otf" => "font/otf", ".woff" => "font/woff", ".woff2" => "font/woff2",
        ".mp3" => "audio/mpeg", ".mp4" => "video/mp4",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream"
    };

    // ---- Loading -------------------------------------------------------------

    /// <summary>Serves every file in a folder, by name, at <c>view.seldaria.example</c>.</summary>
    public void ServeFolder(string folder) => _servedFolder = folder;

    public void Put(string path, byte[] data, string contentType)
    {
        // A leading slash is stripped so "/a.html" and "a.html" share one key, matching how Serve
        // builds paths.
        lock (_memory) _memory[path.TrimStart('/')] = new(data, contentType);
    }

    public void Put(string path, string text, string contentType = "text/html; charset=utf-8")
        => Put(path, Encoding.UTF8.GetBytes(text), contentType);

    /// <summary>Shows HTML authored by SeldaRia itself, served from memory.</summary>
    public async Task ShowHtmlAsync(string html, string pageName = "index.html")
    {
        Put(pageName, html);
        // The tick-count query makes each call a distinct URL; memory lookup ignores the query, so
        // the same entry is served.
        await NavigateAsync(ViewRoot + pageName + "?v=" + Environment.TickCount64);
    }

    /// <summary>
    /// Maps one Windows folder to the page's <c>file.seldaria.example</c> host, replacing any folder
    /// mapped there before.
    /// </summary>
    public async Task MapFolderAsync(string folder)
    {
        await EnsureAsync();
        // The comparison is exact, so the same folder written with different case or a trailing
        // separator is remapped.
        if (_mappedFolder == folder) return;
        // Clearing fails when nothing was mapped yet, which is expected on the first call.
        try { _view.CoreWebView2.ClearVirtualHostNameToFolderMapping(FileHost); } catch { }
        _view.CoreWebView2.SetVirtualHostNameToFolderMapping(
            FileHost, folder, CoreWebView2HostResourceAccessKind.Allow);
        _mappedFolder = folder;
    }

    /// <summary>The URL of a file mapped by <see cref="MapFolderAsync"/>.</summary>
    public static string FileUrl(string fileName)
        => FileRoot + Uri.EscapeDataString(fileName);

    /// <summary>Maps <paramref name="path"/>'s folder and shows the file itself by name.</summary>
    public async Task ShowFileAsync(string path)
    {
        await MapFolderAsync(Path.GetDirectoryName(path)!);
        await NavigateAsync(FileUrl(Path.GetFileName(path)));
    }

    public async Task NavigateAsync(string url)
    {
        await EnsureAsync();
        // Close may run during the await in EnsureAsync; navigating a closed control would fault.
        if (_closed) return; // the pane closed while we were showing it
        _view.CoreWebView2.Navigate(url);
    }

    /// <summary>Runs a script and returns the JSON result, or null on failure.</summary>
    public async Task<string?> RunAsync(string script)
    {
        try
        {
            await EnsureAsync();
            // Script calls can arrive after the pane has closed,
            // and WebView2 calls on a destroyed control fault.
            if (_closed) return null;
            return await _view.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            Log.Warn("viewer", $"web script: {ex.Message}");
            return null;
        }
    }

    // ---- Chrome --------------------------------------------------------------

    public void OpenFind()
    {
        if (!_options.FindBar) return;
        _findHost.Visibility = Visibility.Visible;
        _find.FocusBox();
    }

    private void CloseFind()
    {
        _findHost.Visibility = Visibility.Collapsed;
        try { _view.CoreWebView2?.Find.Stop(); } catch { }
        _find.SetStatus(null);
    }

    // An empty query stops the search, which also clears the highlights.
    private async Task StartFindAsync(string query)
    {
        try
        {
            await EnsureAsync();
            var core = _view.CoreWebView2;
            if (string.IsNullOrEmpty(query))
            {
                core.Find.Stop();
                _find.SetStatus(null);
                return;
            }
            var options = core.Environment.CreateFindOptions();
            options.FindTerm = query;
            options.IsCaseSensitive = false;
            options.ShouldHighlightAllMatches = true;
            options.SuppressDefaultFindDialog = true;
            await core.Find.StartAsync(options);
            UpdateFindStatus();
        }
        catch (Exception ex)
        {
            Log.Warn("viewer", $"web find: {ex.Message}");
            _find.SetStatus("Search isn't available here");
        }
    }

    private void FindStep(bool forward)
    {
        try
        {
            var core = _view.CoreWebView2;
            if (core is null) return;
            if (forward) core.Find.FindNext();
            else core.Find.FindPrevious();
        }
        catch { }
    }

    // Reads the engine's counts every time rather than tracking them here.
    private void UpdateFindStatus()
    {
        try
        {
            var f = _view.CoreWebView2.Find;
            // The engine can raise count events after the query was cleared; an empty query shows
            // no status.
            if (string.IsNullOrEmpty(_find.Query)) { _find.SetStatus(null); return; }
            // ActiveMatchIndex is zero-based, so the first of 3 matches reads "1 of 3".
            _find.SetStatus(f.MatchCount <= 0 ? "No matches" : $"{f.ActiveMatchIndex + 1} of {f.MatchCount}");
        }
        catch { }
    }

    public void Zoom(double? delta)
    {
        // A null delta resets to 100%; steps of 0.1 are clamped, so from 3.95 ZoomIn gives 4, not
        // 4.05.
        _zoom = delta is null ? 1 : Math.Clamp(_zoom + delta.Value, 0.3, 4);
        // The invariant culture keeps the decimal point a dot, which CSS needs.
        _ = RunAsync("document.documentElement.style.zoom='" + _zoom.ToString(CultureInfo.InvariantCulture) + "'");
    }

    public void Print()
    {
        if (!_options.AllowsExport) return;
        try { _view.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); }
        catch (Exception ex) { Log.Warn("viewer", $"print: {ex.Message}"); }
    }

    public bool Handle(ViewerCommand c)
    {
        switch (c)
        {
            case ViewerCommand.Find: OpenFind(); return true;
            case ViewerCommand.FindNext: FindStep(true); return true;
            case ViewerCommand.FindPrevious: FindStep(false); return true;
            case ViewerCommand.ZoomIn: Zoom(0.1); return true;
            case ViewerCommand.ZoomOut: Zoom(-0.1); return true;
            case ViewerCommand.ZoomActual or ViewerCommand.ZoomFit: Zoom(null); return true;
            case ViewerCommand.Print: Print(); return true;
            default: return false;
        }
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        try { _view.Close(); } catch { }
    }
}
