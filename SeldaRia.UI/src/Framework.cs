/*
 * Builds the shared chrome for top-level windows: a dark two-row grid whose first row is a custom
 * title bar (icon, title text and right-aligned extra items) and whose second row hosts swappable
 * body content, with a toast layer over both rows. The constructor assembles the content and hands
 * the title bar to the system as the caption area. It then styles the caption buttons, sizes and
 * centers the window, and adds it to a static list that it leaves on close. The sizing helpers
 * convert logical units to physical pixels using the window's DPI. Static helpers also provide the
 * app icon, clipboard and shell launches, and a holder for the shared API client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using WUX = Microsoft.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using SeldaRia.Core.Api;

namespace SeldaRia.UI;

public class AppWindowBase : WUX.Window
{
    private readonly Grid _root;
    private readonly Grid _titleBar;
    private readonly TextBlock _title;
    private readonly ContentControl _body;

    public const double TitleBarHeight = 36;

    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);

    public AppWindowBase(string title, double width, double height, bool showTitle = true)
    {
        this.Title = title;
        this.ExtendsContentIntoTitleBar = true;
        // If the backdrop cannot be created, the window keeps its plain background instead of
        // failing construction.
        try { SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base }; }
        catch { /* ignore */ }

        _root = new Grid { RequestedTheme = ElementTheme.Dark, Background = Theme.Bg };
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TitleBarHeight) });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _title = Ui.With(Ui.Text(title, 12, Ui.Regular, Theme.Muted), t => t.VerticalAlignment = VerticalAlignment.Center);
        // The right padding of 140 leaves room for the caption buttons, which are drawn over the
        // extended title bar.
        _titleBar = new Grid { Padding = new Thickness(14, 0, 140, 0), Background = Theme.Transparent };
        var mark = new Microsoft.UI.Xaml.Controls.Image
        {
            Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Source = AppIcon.Small,
        };
        var left = Ui.HStack(10, mark, _title);
        // A false showTitle collapses only the icon and title; the bar row and TitleBarItems
        // remain.
        left.Visibility = showTitle ? Visibility.Visible : Visibility.Collapsed;
        left.VerticalAlignment = VerticalAlignment.Center;
        _titleBar.Children.Add(left);
        TitleBarItems = Ui.HStack(4);
        TitleBarItems.HorizontalAlignment = HorizontalAlignment.Right;
        TitleBarItems.VerticalAlignment = VerticalAlignment.Center;
        _titleBar.Children.Add(TitleBarItems);
        _root.Children.Add(_titleBar);

        _body = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        Grid.SetRow(_body, 1);
        _root.Children.Add(_body);

        // Toasts span both rows and are added last, so they render above the title bar and the
        // body.
        Grid.SetRowSpan(Toasts, 2);
        _root.Children.Add(Toasts);

        Content = _root;
        // Makes _titleBar the draggable caption area; the caption buttons themselves are colored
        // through AppWindow.TitleBar.
        SetTitleBar(_titleBar);
        var tb = AppWindow.TitleBar;
        tb.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        tb.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        tb.ButtonForegroundColor = Theme.TextColor;
        tb.ButtonHoverBackgroundColor = Theme.HoverColor;
        tb.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
        tb.ButtonPressedBackgroundColor = Theme.BorderColor;
        tb.ButtonInactiveForegroundColor = Theme.MutedColor;
        try { AppWindow.SetIcon(AppIcon.IcoPath); } catch { /* non-fatal */ }

        // Resize must run before Center, because Center reads AppWindow.Size to compute the
        // offset.
        Resize(width, height);
        Center();
        AllWindows.Add(this);
        // Removing the window on Closed keeps AllWindows limited to open windows.
        Closed += (_, _) => AllWindows.Remove(this);
    }

    /// <summary>Open top-level windows, most recently created last.</summary>
    public static readonly List<AppWindowBase> AllWindows = new();

    public UIElement Body { get => _body.Content as UIElement; set => _body.Content = value; }

    /// <summary>Right-aligned chrome buttons in the title bar.</summary>
    public StackPanel TitleBarItems { get; }
    public string WindowTitle { get => Title; set { Title = value; _title.Text = value; } }
    public Grid Root => _root;
    public ToastHost Toasts { get; } = new();

    public void SetTitleBarVisible(bool visible)
    {
        // Zeroing the row height as well as hiding the bar lets the body take the whole window.
        _root.RowDefinitions[0].Height = new GridLength(visible ? TitleBarHeight : 0);
        _titleBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Uses the XAML root's rasterization scale once content is attached, and otherwise falls back
    /// to the Win32 DPI; for example, 144 DPI gives 1.5.
    /// </summary>
    public double Scale => Content?.XamlRoot?.RasterizationScale ?? DpiScale();
    private double DpiScale()
    {
        // 96 DPI is 100% scale; any failure yields a scale of 1.
        try { return GetDpiForWindow(Hwnd) / 96.0; } catch { return 1.0; }
    }

    public IntPtr Hwnd => WindowNative.GetWindowHandle(this);

    public void Resize(double width, double height)
    {
        // Logical sizes are multiplied by the DPI scale and truncated: 800x600 at scale 1.5
        // becomes 1200x900 physical pixels.
        var s = DpiScale();
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(width * s), (int)(height * s)));
    }

    public void SetMinSize(double width, double height)
    {
        // Minimums apply only to the overlapped presenter; under any other presenter the call does
        // nothing.
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            var s = DpiScale();
            p.PreferredMinimumWidth = (int)(width * s);
            p.PreferredMinimumHeight = (int)(height * s);
        }
    }

    public void Center()
    {
        // Centers within the work area of the nearest display. Math.Max pins a window larger than
        // the area to the area's origin; for example, a 2000-wide window in a 1920-wide area stays
        // at area.X.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        var size = AppWindow.Size;
        AppWindow.Move(new Windows.Graphics.PointInt32(
            area.X + Math.Max(0, (area.Width - size.Width) / 2),
            area.Y + Math.Max(0, (area.Height - size.Height) / 2)));
    }

    public bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;
    public void SetFullScreen(bool on)
    {
        // Leaving full screen restores the overlapped presenter and the custom title bar row.
        AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
        SetTitleBarVisible(!on);
    }

    public void BringToFront()
    {
        // A minimized window is restored first, so that activation and SetForegroundWindow act on
        // a visible window.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
        Activate();
        SetForegroundWindow(Hwnd);
    }
}

public static class AppIcon
{
    private static BitmapImage? _small;
    public static string IcoPath => System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "SeldaRia.ico");
    public static string MarkPath => System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Mark.png");
    /// <summary>
    /// The bitmap is created on first access and then reused.
    /// </summary>
    public static ImageSource Small => _small ??= new BitmapImage(new Uri(MarkPath));
}

public static class Shell
{
    public static void CopyText(string text)
    {
        var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        // Flush keeps the text on the clipboard after the app exits.
        Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
    }

    /// <summary>ShellExecute-style launch (catches Process.Start's CreateProcess refusals).</summary>
    public static void OpenUrl(string url)
    {
        // Shell execution lets the system pick the handler for the URL; any failure is logged
        // rather than thrown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { SeldaRia.Core.Util.Log.Warn("shell", "open " + url + ": " + ex.Message); }
    }

    public static void ShowInExplorer(string path)
    {
        // The /select switch opens the containing folder with the item highlighted; the path is
        // quoted so that spaces survive.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (Exception ex2) { SeldaRia.Core.Util.Log.Warn("shell", "explorer " + path + ": " + ex2.Message); }
    }

    public static void OpenFile(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { SeldaRia.Core.Util.Log.Warn("shell", "open " + path + ": " + ex.Message); }
    }
}

/// <summary>Services handed to every window by App.</summary>
public static class UiServices
{
    /// <summary>
    /// Stays null until assigned, so readers must handle a missing client.
    /// </summary>
    public static ApiClient? Api { get; set; }
}
