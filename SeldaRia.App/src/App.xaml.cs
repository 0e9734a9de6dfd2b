/*
 * Starts the main process. The constructor routes unhandled errors to the log. OnLaunched merges
 * control styles, binds UiThread to this thread's dispatcher, and starts the model, updater and
 * sync. It registers activation, shows the main window and only then handles the launch's own
 * activation. Later launches arrive through OnRedirected, which raises the window first.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.AppLifecycle;
using SeldaRia.Core.Util;
using SeldaRia.App.Account;
using SeldaRia.App.Sync;
using SeldaRia.App.Update;
using SeldaRia.UI;
using SeldaRia.Player;
using SeldaRia.Viewer;

namespace SeldaRia.App;

/// 主进程启动流程：单例唯一入口、运行时、壳体。
public sealed class App : Application, IXamlMetadataProvider
{
    public static new App Current { get; private set; } = null!;
    public MainWindow? MainWindow { get; private set; }

    private readonly string[] _args;
    private readonly XamlControlsXamlMetaDataProvider _metadata = new();

    public App(string[] args)
    {
        Current = this;
        _args = args;
        RequestedTheme = ApplicationTheme.Dark;
        // WinUI 问题不该把已登录的客户端带崩。
        UnhandledException += (_, e) => { Log.Error("app", "unhandled", e.Exception); e.Handled = true; };
        // This handler can only log, since the process still ends. Unobserved task faults are
        // logged and marked observed.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("app", "fatal", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Error("app", "unobserved task", e.Exception); e.SetObserved(); };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        // 控件样式必须先并入，壳体里的控件才有样子。
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Theme.Apply(Resources);
        // CoreRuntime 在后台报错时的回交点。
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        // UiThread is bound before the services start, so anything they post from the background
        // already has a dispatcher.
        UiThread.Post = action => dispatcher.TryEnqueue(() => action());
        UiThread.HasAccess = () => dispatcher.HasThreadAccess;
        DebugFlags.Load(_args);
        AppModel.Shared.Start();
        Updater.Start();
        StartupLaunch.Refresh();
        Activation.Register();
        // The viewer plays media through a single-entry playlist starting at index 0. Its URL is
        // resolved only when playback starts, and recording follows the viewer's export
        // permission.
        ViewerHooks.PlayMedia = (item, options) => PlayerWindow.Open(
            [new SeldaRia.Core.Media.MediaItem(item.Id, item.Name, item.Mime, null,
                async ct => new SeldaRia.Core.Media.PlaybackStart(await item.ResolveUrl(ct)))],
            0,
            new SeldaRia.Core.Media.PlayerOptions { AllowsRecording = options.AllowsExport, RememberPosition = Prefs.RememberPosition });
        MainWindow = new MainWindow();
        MainWindow.Activate();
        SyncService.Start();
        Activation.Handle(AppInstance.GetCurrent().GetActivatedEventArgs(), _args);
        // The player harness answers to the -debug flags its own comment names, and reads them itself.
        if (_args.Any(a => a.Equals("-debugMediaURL", StringComparison.OrdinalIgnoreCase) || a.Equals("-debugShareToken", StringComparison.OrdinalIgnoreCase)))
            Harness.Open("player");
        // -debugHarness NAME and -debugSnapshots FOLDER take the argument after them.
        string? After(string flag) => _args.SkipWhile(a => !a.Equals(flag, StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
        // After returns the token following the first matching flag. -debugHarness player yields
        // "player", while an absent or final flag yields null and opens nothing.
        if (After("-debugHarness") is { } harness) Harness.Open(harness);
        if (After("-debugSnapshots") is { } folder) Snapshots.Start(MainWindow, folder);
    }

    /// 重复启动转来的激活：把主窗口提到前台再处理。
    public void OnRedirected(AppActivationArguments args) => UiThread.Run(() =>
    {
        MainWindow?.BringToFront();
        Activation.Handle(args, null);
    });

    /// IXamlMetadataProvider
    public IXamlType GetXamlType(Type type) => _metadata.GetXamlType(type);
    /// <summary>
    /// Every lookup is answered by the WinUI controls provider, so XAML can resolve the standard
    /// control types.
    /// </summary>
    public IXamlType GetXamlType(string fullName) => _metadata.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _metadata.GetXmlnsDefinitions();
}
