using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.App.Share;

/// <summary>The pieces the shared-file window and the downloads page build shared items from.</summary>
public static class ShareParts
{
    public static bool IsMedia(PublicNode node) => !node.IsFolder && ViewerSupport.IsMedia(node.Name, node.Mime);
    public static bool IsVideo(PublicNode node) => !node.IsFolder && ViewerSupport.IsVideo(node.Name, node.Mime);

    /// <summary>A shared file's name as the viewer shows it: masked like everywhere else, the extension kept.</summary>
    public static string ViewerName(string name) => Format.Masked(name);

    /// <summary>"MP4 video", "PDF document", "Folder", as the drive names them.</summary>
    public static string TypeLabel(PublicNode node) => Drive.DriveFormat.TypeName(node);

    /// <summary>The size, and the views once there are any.</summary>
    public static string Subtitle(PublicNode node) =>
        Format.Size(node.Size) + (node.Views > 0 ? " · " + Format.Plural(node.Views, "view") : "");

    /// <summary>A sidebar row: the file's icon, its masked name, and its type or item line.</summary>
    public static UIElement Row(PublicNode node)
    {
        var texts = Ui.VStack(1,
            Ui.Text(Format.Masked(node.Name), 13, Ui.Medium, Theme.Text),
            Ui.Caption(node.IsFolder ? "Folder" : TypeLabel(node) + " · " + Format.Size(node.Size)));
        texts.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Row([new FileIcon(node.Category, 32)], texts, [], 10);
    }

    /// <summary>A grid card: the cover (or the category's tile) over the masked name.</summary>
    public static UIElement Card(PublicNode node)
    {
        var cover = new CoverImage(node.Category, AppModel.Shared.Api.Resolve(node.CoverUrl), 10) { Width = 180, Height = 112 };
        var name = Ui.Text(Format.Masked(node.Name), 12.5, Ui.Medium, Theme.Text);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.MaxWidth = 180;
        return Ui.VStack(6, cover, name, Ui.Caption(node.IsFolder ? "Folder" : Subtitle(node)));
    }

    /// <summary>The main window, in front, on the Downloads page.</summary>
    public static void ShowDownloads() => ShowInMainWindow(new Route.Downloads());

    /// <summary>Brings the main window forward (from the tray too) and goes to the route, if one is given.</summary>
    public static void ShowInMainWindow(Route? route)
    {
        if (App.Current?.MainWindow is not { } window) return;
        window.ShowFromTray();
        if (route is not null) AppModel.Shared.Navigate(route);
    }
}

/// <summary>The senders this computer has blocked, by owner key, kept in the settings.</summary>
public static class BlockedOwners
{
    private const string Key = "blockedOwners";

    public static bool Contains(string? ownerKey) =>
        ownerKey is not null && (Settings.Shared.Get<List<string>>(Key) ?? []).Contains(ownerKey);

    public static void Set(string ownerKey, bool blocked)
    {
        var owners = Settings.Shared.Get<List<string>>(Key) ?? [];
        owners.Remove(ownerKey);
        if (blocked) owners.Add(ownerKey);
        Settings.Shared.Set(Key, owners);
    }
}

/// <summary>A cover filling its space, softened and darkened by <c>tint</c> (0 to 1) so text over it stays readable.</summary>
public sealed class BlurredCover : Grid
{
    public BlurredCover(FileCategory category, string? coverUrl, double tint)
    {
        Children.Add(new CoverImage(category, AppModel.Shared.Api.Resolve(coverUrl), 0, Stretch.UniformToFill, 64) { Opacity = 0.6 });
        Children.Add(new Grid { Background = Theme.Brush(0x000000, Math.Clamp(tint, 0, 1)) });
    }
}

/// <summary>The password screen of a locked share: a password box and Unlock, with the server's answer shown under it.</summary>
public sealed class SharePasswordGate : UserControl
{
    public SharePasswordGate(Func<string, Task> unlock)
    {
        var password = Ui.PasswordBox("Password");
        password.Width = 300;
        var error = Ui.ErrorText();
        Button? button = null;
        async Task TryAsync()
        {
            if (password.Password.Length == 0) return;
            button!.IsEnabled = password.IsEnabled = false;
            Ui.ShowError(error, null);
            try { await unlock(password.Password); }
            catch (ApiException e) { Ui.ShowError(error, e.Code == "wrong_password" ? "That password isn't right." : e.Message); }
            finally { button.IsEnabled = password.IsEnabled = true; }
        }
        button = Ui.AccentButton("Unlock", "\uE785", false, async (_, _) => await TryAsync());
        password.KeyDown += async (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) await TryAsync(); };
        var stack = Ui.VStack(12,
            Ui.Icon("\uE72E", 40, Theme.Accent),
            Ui.Text("This link is password protected", 20, Ui.SemiBold, Theme.Text),
            Ui.Caption("Enter the password the sender gave you."),
            password, error, button);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        Content = stack;
    }
}
