using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.ApplicationModel.DynamicDependency;

namespace SeldaRia.App;

/// <summary>
/// The start: one instance per user. A second launch hands its activation (a link, a file) to the
/// running one and exits; the first runs the app.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Binds the Windows App SDK 1.8 runtime this build is made against.
        if (!Bootstrap.TryInitialize(0x00010008, out var hr)) return hr;
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var instance = AppInstance.FindOrRegisterForKey("SeldaRia.Main");
        if (!instance.IsCurrent)
        {
            // Waited for off the STA thread, which must not block on a WinRT call.
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }
        instance.Activated += (_, e) => App.Current?.OnRedirected(e);
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App(args);
        });
        return 0;
    }
}
