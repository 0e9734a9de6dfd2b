using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using SeldaRia.App.Account;
using SeldaRia.App.Sync;
using SeldaRia.App.Update;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.App;

/// <summary>
/// The main window. It shows what the account's state calls for: a loading screen while the
/// session is restored, the update gate when this build is too old, the sign-in page when signed
/// out, and the shell when signed in. While sync keeps running, closing it only hides it to the
/// tray.
/// </summary>
public sealed class MainWindow : AppWindowBase
{
    private enum Screen { None, Loading, UpdateGate, SignIn, Shell }

    private Screen _screen;
    private MainShell? _shell;
    private bool _quitting;

    public MainWindow() : base("SeldaRia", 1280, 820)
    {
        SetMinSize(760, 520);
        AppModel.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppModel.IsStarting) or nameof(AppModel.IsSignedIn) or nameof(AppModel.UpdateRequired))
                UiThread.Run(Refresh);
        };
        Updater.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Updater.Required)) UiThread.Run(Refresh);
        };
        AppWindow.Closing += OnClosing;
        Closed += (_, _) => DisposeShell();
        Refresh();
    }

    private void Refresh()
    {
        var model = AppModel.Shared;
        var screen = model.IsStarting ? Screen.Loading
            : model.UpdateRequired || Updater.Shared.Required ? Screen.UpdateGate
            : !model.IsSignedIn ? Screen.SignIn
            : Screen.Shell;
        if (screen == _screen) return;
        _screen = screen;
        if (screen != Screen.Shell) DisposeShell();
        Body = screen switch
        {
            Screen.Loading => Ui.Loading("Starting SeldaRia…"),
            Screen.UpdateGate => new UpdateGatePage(),
            Screen.SignIn => new SignInPage(),
            _ => _shell = new MainShell(this),
        };
    }

    private void DisposeShell()
    {
        _shell?.Dispose();
        _shell = null;
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_quitting || !SyncService.KeepsRunning) return;
        // Sync goes on in the background; the tray icon brings the window back.
        args.Cancel = true;
        AppWindow.Hide();
    }

    /// <summary>Back from the tray: shown and in front.</summary>
    public void ShowFromTray()
    {
        AppWindow.Show();
        BringToFront();
    }

    /// <summary>Closes for real, sync or not, and ends the program.</summary>
    public void Quit()
    {
        _quitting = true;
        Close();
        Application.Current.Exit();
    }
}
