/*
 * Embeds a Windows shell preview handler inside a WinUI control. HandlerFor finds a handler CLSID
 * for a file extension in HKEY_CLASSES_ROOT, and TryCreate builds the control only when one is
 * found. Start creates the COM object and gives it the file by path, shell item or stream. It then
 * hands the handler a native child window to draw in. Place keeps that window matched to the
 * control's on-screen position and size in physical pixels, and the _shown flag keeps a hidden
 * host hidden. Start must run once with the parent window before anything appears, and Stop
 * releases the handler and the window.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;

namespace SeldaRia.Viewer;

/// <summary>
/// Hosts a Windows shell preview handler — the real Office/PDF renderer the shell uses for Explorer's preview
/// pane. The handler's preview window is a child of this control's content window, kept in step with our
/// layout.
/// </summary>
public sealed class PreviewHandlerHost : UserControl {
    /// <summary>
    /// This is the ShellEx subkey name under which extensions register a preview handler, and it
    /// has the same value as the IPreviewHandler interface id declared below.
    /// </summary>
    static readonly Guid PreviewHandlerShellEx = new("8895b1c6-b41f-4c1c-a562-0d564250836f");

    IPreviewHandler? _handler;
    nint _hwnd, _parent;
    /// <summary>
    /// This records the requested visibility even before the window exists, and Place does nothing
    /// while it is false, so layout events can't re-show a hidden preview.
    /// </summary>
    bool _shown;
    readonly string _path;
    readonly Guid _clsid;

    /// <summary>
    /// The constructor is private, so instances only come from TryCreate, which guarantees a
    /// resolved CLSID. Loaded restores the window only once Start has created it. Unloaded hides it
    /// because the native window isn't part of the XAML tree and would otherwise stay drawn.
    /// </summary>
    PreviewHandlerHost(string path, Guid clsid) {
        _path = path;
        _clsid = clsid;
        Background = Theme.Bg;
        Content = new Grid { Background = Theme.Bg };
        SizeChanged += (_, _) => Place();
        LayoutUpdated += (_, _) => Place();
        Loaded += (_, _) => { if (_hwnd != 0) Show(true); };
        Unloaded += (_, _) => Show(false);
    }

    /// <summary>The preview-handler CLSID registered for an extension, or <c>null</c> when there isn't one.</summary>
    public static Guid? HandlerFor(string ext) {
        if (!OperatingSystem.IsWindows()) return null;
        try {
            // This accepts the extension with or without its dot, so "pdf" and ".pdf" both give
            // ".pdf". The triple braces on the next line emit literal braces, giving
            // ShellEx\{guid}.
            var key = "." + ext.TrimStart('.');
            var shell = $"ShellEx\\{{{PreviewHandlerShellEx}}}";
            // The lookup order is the extension's own key, then SystemFileAssociations, then the
            // ProgID named by the extension's default value, and the first default value found
            // wins.
            var sub = Us(key + "\\" + shell) ?? Us("SystemFileAssociations\\" + key + "\\" + shell);
            if (sub is null) {
                var prog = Us(key);
                if (prog is { Length: > 0 }) sub = Us(prog + "\\" + shell);
            }
            // A missing or unparsable value yields null rather than throwing, and registry errors
            // are logged and also yield null.
            return Guid.TryParse(sub, out var clsid) ? clsid : null;
        } catch (Exception ex) {
            Log.Warn("viewer", "preview handler lookup: " + ex.Message);
            return null;
        }
    }

    /// <summary>A preview host for a file, or <c>null</c> when nobody handles its extension.</summary>
    public static PreviewHandlerHost? TryCreate(string path, string ext)
        => HandlerFor(ext) is { } clsid ? new PreviewHandlerHost(path, clsid) : null;

    /// <summary>Bind the handler: create it, give it the file or stream it needs, and preview, all parented into this control's window.</summary>
    public void Start(nint parentWindow) {
        _parent = parentWindow;
        var handler = Create(_clsid)
            ?? throw new ViewerException("The preview handler couldn't start.");
        _handler = handler;
        // From here any failure calls Stop before rethrowing, so a half-initialized handler or a
        // created window isn't left behind.
        try {
            // Initialization is tried in order of preference: file path, then shell item, then a
            // read-only stream. A handler offering none of the three is rejected.
            if (handler is IInitializeWithFile fileInit) {
                fileInit.Initialize(_path, 0);
            } else if (handler is IInitializeWithItem itemInit) {
                SHCreateItemFromParsingName(_path, 0, typeof(IShellItem).GUID, out var item);
                itemInit.Initialize(item, 0);
            } else if (handler is IInitializeWithStream streamInit) {
                SHCreateStreamOnFileEx(_path, /*STGM_READ | STGM_SHARE_DENY_NONE*/0x40, 0, false, 0, out var stream);
                streamInit.Initialize(stream, 0);
            } else {
                throw new ViewerException("The preview handler can't open files.");
            }

            // A plain Static child window is the surface handed to the handler. It starts at 10×10
            // and hidden, since WS_VISIBLE isn't set, until Place sizes and shows it.
            _hwnd = CreateWindowEx(0, "Static", "", WS_CHILD | WS_CLIPCHILDREN | WS_CLIPSIBLINGS,
                0, 0, 10, 10, parentWindow, 0, 0, 0);
            if (_hwnd == 0) throw new ViewerException("Couldn't create the preview window.");

            var rect = Rect();
            handler.SetWindow(_hwnd, ref rect);

            // Colours are optional for a handler, so failures here are ignored rather than
            // aborting the preview.
            if (handler is IPreviewHandlerVisuals visuals) {
                try { visuals.SetBackgroundColor(0x161312); visuals.SetTextColor(0xE6E2E3); } catch { }
            }

            handler.DoPreview();
            // Show sets _shown before calling Place, and without it Place would return early and
            // leave the window hidden at 10×10.
            Show(true);
            Place();
        } catch {
            Stop();
            throw;
        }
    }

    static IPreviewHandler? Create(Guid clsid) {
        var iid = typeof(IPreviewHandler).GUID;
        // Prefer the sandboxed local-server surrogate; fall back to running the handler in-process.
        foreach (var ctx in new[] { CLSCTX_LOCAL_SERVER, CLSCTX_INPROC_SERVER }) {
            // CoCreateInstance returns 0 on success. A non-zero result, or an object lacking
            // IPreviewHandler, moves on to the next context, and the method returns null after
            // both fail.
            if (CoCreateInstance(ref clsid, 0, ctx, ref iid, out var o) == 0 && o is IPreviewHandler h) return h;
        }
        return null;
    }

    RECT Rect() {
        // Windows is in physical pixels; elsewhere in the UI we're in logical ones.
        var scale = XamlRoot?.RasterizationScale ?? 1.0;
        // For example, a 400×300 control at scale 1.5 gives a 600×450 rect. Math.Max keeps each
        // side at least 1 while the control hasn't been measured.
        return new RECT { left = 0, top = 0,
            right = (int)Math.Max(1, ActualWidth * scale), bottom = (int)Math.Max(1, ActualHeight * scale) };
    }

    void Place() {
        // Place does nothing until Start has created the window, the control is in a live tree and
        // it is meant to be visible.
        if (_hwnd == 0 || XamlRoot is null || !_shown) return;
        // Layout events can fire while the tree is changing, so errors from the transform or the
        // window calls are swallowed.
        try {
            var scale = XamlRoot.RasterizationScale;
            // TransformToVisual(null) gives the control's offset from the XAML root in logical
            // units, which the scale then converts to physical pixels.
            var pt = TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
            var x = (int)Math.Round(pt.X * scale);
            // The content window starts at our top-left on screen — no title bar to allow for.
            var y = (int)Math.Round(pt.Y * scale);
            int w = (int)Math.Max(1, ActualWidth * scale), h = (int)Math.Max(1, ActualHeight * scale);
            SetWindowPos(_hwnd, HWND_TOP, x, y, w, h, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            var rect = new RECT { left = 0, top = 0, right = w, bottom = h };
            // The handler's rect is relative to its own window, so the origin stays at 0,0 and
            // only the size follows the control.
            _handler?.SetRect(ref rect);
        } catch { }
    }

    /// <summary>The preview window is a native window sitting over our XAML, so hiding it is what lets a modal
    /// flyout clear the handler — WinUI flyouts only get the area of the root's own tree.</summary>
    public void Show(bool visible) {
        _shown = visible;
        // Without a window only the flag changes.
        if (_hwnd == 0) return;
        // SW_SHOWNA shows the window without taking activation away from the app.
        ShowWindow(_hwnd, visible ? SW_SHOWNA : SW_HIDE);
        if (visible) Place();
    }

    /// <summary>Unload the handler and destroy the window. Call before abandoning the control.</summary>
    public void Stop() {
        // Each step clears its field, so a repeated call, or a call after a partial Start, finds
        // nothing left to release. Unload errors are ignored so the COM release and window
        // destruction still run.
        try { _handler?.Unload(); } catch { }
        if (_handler is not null) {
            try { Marshal.FinalReleaseComObject(_handler); } catch { }
            _handler = null;
        }
        if (_hwnd != 0) { DestroyWindow(_hwnd); _hwnd = 0; }
    }

    static readonly nint HWND_TOP = 0;

    const uint CLSCTX_INPROC_SERVER = 1, CLSCTX_LOCAL_SERVER = 4;
    const int WS_CHILD = 0x40000000, WS_CLIPCHILDREN = 0x02000000, WS_CLIPSIBLINGS = 0x04000000;
    const int SW_HIDE = 0, SW_SHOWNA = 8;
    const uint SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// Reads the default value of an HKEY_CLASSES_ROOT subkey, returning null when the key is
    /// absent or its default value isn't a string.
    /// </summary>
    internal static string? Us(string sub) {
        using var k = Registry.ClassesRoot.OpenSubKey(sub);
        return k?.GetValue(null) as string;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    /// <summary>
    /// In these ComImport interfaces the order of the method declarations fixes their vtable slots,
    /// so members can't be reordered or removed.
    /// </summary>
    [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithFile {
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
    }

    [ComImport, Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithItem {
        void Initialize(IShellItem psi, uint grfMode);
    }

    [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithStream {
        void Initialize(IStream pstream, uint grfMode);
    }

    /// <summary>The shell's preview-handler contract.</summary>
    [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPreviewHandler {
        void SetWindow(nint hwnd, ref RECT rect);
        void SetRect(ref RECT rect);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out nint phwnd);
        /// <summary>
        /// PreserveSig returns the raw HRESULT here instead of throwing, unlike the other methods,
        /// whose failures become exceptions.
        /// </summary>
        [PreserveSig] uint TranslateAccelerator(ref MSG pmsg);
    }

    [ComImport, Guid("196bf9a5-b346-4ef0-aa1e-5dcdb76768b1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPreviewHandlerVisuals {
        void SetBackgroundColor(uint color);
        void SetFont(nint plf);
        void SetTextColor(uint color);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem {
        void BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdnName, out nint ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }

    /// <summary>
    /// This returns the HRESULT directly, and Create treats zero as success.
    /// </summary>
    [DllImport("ole32.dll")]
    static extern int CoCreateInstance(ref Guid rclsid, nint pUnkOuter, uint dwClsContext, ref Guid riid,
                                       [MarshalAs(UnmanagedType.Interface)] out object ppv);

    /// <summary>
    /// With PreserveSig = false a failing HRESULT throws, which Start's catch turns into a Stop and
    /// a rethrow.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string pszPath, nint pbc,
                                                   [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                                                   out IShellItem ppv);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateStreamOnFileEx(string pszFile, uint grfMode, uint dwAttributes, bool fCreate,
                                              nint pstmTemplate, out IStream ppstm);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
                                      int x, int y, int width, int height,
                                      nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
}
