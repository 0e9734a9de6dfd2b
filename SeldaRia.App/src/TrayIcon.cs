using System.Runtime.InteropServices;
using H.NotifyIcon.Core;

namespace SeldaRia.App;

/// <summary>One line of the tray menu: a command, a disabled label (no action or not enabled), or a separator.</summary>
public sealed record TrayMenuItem(string Text, Action? Action, bool Enabled = true)
{
    public static readonly TrayMenuItem Separator = new("", null, false);
}

/// <summary>
/// The notification-area icon, through H.NotifyIcon: a click raises Activated, a right click
/// shows the menu that <see cref="Menu"/> builds at that moment.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly H.NotifyIcon.Core.TrayIcon _icon;
    private readonly nint _image;

    public event Action? Activated;

    /// <summary>Asked for the items each time the menu opens.</summary>
    public Func<IReadOnlyList<TrayMenuItem>>? Menu { get; set; }

    public TrayIcon(string icoPath, string tooltip)
    {
        _image = LoadImageW(0, icoPath, 1 /* IMAGE_ICON */, 0, 0, 0x10 | 0x40 /* LR_LOADFROMFILE | LR_DEFAULTSIZE */);
        _icon = new H.NotifyIcon.Core.TrayIcon("SeldaRia") { Icon = _image, ToolTip = tooltip };
        _icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconLeftDoubleClick) Activated?.Invoke();
            else if (e.MouseEvent == MouseEvent.IconRightMouseUp) ShowMenu(e.Point.X, e.Point.Y);
        };
        _icon.Create();
    }

    public string Tooltip { set => _icon.UpdateToolTip(value); }

    private void ShowMenu(int x, int y)
    {
        if (Menu?.Invoke() is not { Count: > 0 } items) return;
        var menu = new PopupMenu();
        foreach (var item in items)
        {
            if (ReferenceEquals(item, TrayMenuItem.Separator)) { menu.Items.Add(new PopupMenuSeparator()); continue; }
            var action = item.Action;
            menu.Items.Add(new PopupMenuItem(item.Text, (_, _) => action?.Invoke()) { Enabled = item.Enabled && action is not null });
        }
        _icon.SetFocus();
        menu.Show(_icon.MessageWindow.Handle, x, y);
    }

    public void Dispose()
    {
        _icon.Dispose();
        if (_image != 0) DestroyIcon(_image);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint instance, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
