/*
 * Holds the app-wide state shared by every window through one static instance: build and version
 * info, the API client, transfers, the signed-in user and server config. Start must run first,
 * because it creates Api and Transfers, which are null until then, wires their events back into
 * this model, and launches session restore in the background. Session restore shows the cached
 * "lastUser" at once, then confirms it with the server and signs out only when the failure means
 * the session is no longer valid. Sign-in, refresh and SetUser all write the same "lastUser"
 * setting, and sign-out removes it, so the cache always follows User.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldaRia.Core.Api;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.App;

public sealed partial class AppModel : ObservableObject {
    public static AppModel Shared { get; } = new();

    /// <summary>
    /// Reads the "SeldaRiaBuild" assembly metadata. It falls back to 1 when that entry is missing or
    /// is not an integer.
    /// </summary>
    public static int BuildNumber { get; } =
        int.TryParse(typeof(AppModel).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "SeldaRiaBuild")?.Value, out var fnPlatformBuild) ? fnPlatformBuild : 1;

    /// <summary>
    /// Keeps only the text before '+', so an informational version such as "2.3.1+abc" becomes
    /// "2.3.1"; if the attribute is absent, the result is "1.0.0".
    /// </summary>
    public static string Version { get; } = typeof(AppModel).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "1.0.0";

    public Settings Settings => Settings.Shared;
    public ApiClient Api { get; private set; } = null!;
    public Transfers Transfers { get; private set; } = null!;
    /// <summary>
    /// Reading this before Start has run fails, because Transfers is still null.
    /// </summary>
    public OfflineLibrary Offline => Transfers.Offline;

    /// <summary>
    /// The change notice for IsSignedIn is raised together with User, because IsSignedIn is
    /// computed from User and has no setter of its own.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignedIn))] public partial User? User { get; set; }
    [ObservableProperty] public partial bool IsStarting { get; set; } = true;
    [ObservableProperty] public partial ClientConfig? Config { get; set; }
    [ObservableProperty] public partial bool UpdateRequired { get; set; }
    [ObservableProperty] public partial string? PendingTelegramCode { get; set; }
    public bool IsSignedIn => User != null;

    // Cross-window events. The shell raises these; open windows listen.
    public event Action? DriveChanged;
    public void NotifyDriveChanged() => DriveChanged?.Invoke();
    public event Action<Route>? NavigateRequested;
    public void Navigate(Route route) => NavigateRequested?.Invoke(route);

    public void Start() {
        Api = new ApiClient(Settings, new CredentialStore(), BuildNumber, Version);
        if (DebugFlags.Get("apiBase") is { } apiBase) {
            // A bad override is only logged, and the client keeps its default base address.
            try { Api.SetBase(apiBase); } catch (Exception e) { Log.Warn("app", "bad -apiBase: " + e.Message); }
        }
        UiServices.Api = Api;
        Transfers = new Transfers(Api, new OfflineLibrary(null));
        // This is a delegate, so the download folder is read from the current preferences each
        // time it is needed rather than fixed at startup.
        Transfers.DownloadFolder = () => Account.Prefs.DownloadFolder;
        Transfers.Uploaded += _ => NotifyDriveChanged();
        Api.Unauthorized += () => {
            // A 401 from the API is ignored while nobody is signed in, so requests made while
            // signed out don't trigger another sign-out.
            if (User == null) return;  // not signed in
            Log.Info("auth", "401: signing out");
            SignOutLocally();
        };
        Api.UpgradeRequired += () => UpdateRequired = true;
        // This is not awaited, so Start returns at once, and IsStarting stays true until the
        // restore finishes.
        _ = StartSessionAsync();
    }

    private async Task StartSessionAsync() {
        try {
            // Config loads alongside sign-in rather than before it; its failures are only logged
            // inside LoadConfigAsync.
            _ = LoadConfigAsync();

            if (DebugFlags.On("debugSignOut")) { Api.SetToken(null); }
            if (DebugFlags.Get("debugEmail") is { } email && DebugFlags.Get("debugPassword") is { } pw) {
                try { await CompleteSignInAsync(await Api.LoginAsync(email, pw)); }
                catch (Exception e) { Log.Warn("auth", "debug sign-in failed: " + e.Message); }
                return;
            }
            // With no stored token there is no session to restore, and the user stays signed out.
            if (Api.Token == null) return;

            // Paint the user you have, then confirm: a 401 means expired, not "offline."
            User = Settings.Get<User>("lastUser");
            try {
                // A successful reply replaces the cached user and refreshes the stored copy.
                User = await Api.MeAsync();
                Settings.Set("lastUser", User!);
            } catch (ApiException e) when (e.Status == 401) {
                SignOutLocally();
            } catch (ApiException e) {
                Log.Warn("auth", "me failed: " + e.Message);
                // Other API errors keep a cached user on screen; the user is signed out only when
                // there is nothing cached and the error is not an offline one.
                if (User == null && !e.IsOffline) SignOutLocally();
            }
        } finally {
            // This runs on every path, including the early returns and errors that are not
            // ApiException, so the startup state always clears.
            IsStarting = false;
        }
    }

    public async Task LoadConfigAsync() {
        try { Config = await Api.ConfigAsync(); } catch (Exception e) { Log.Warn("app", "config: " + e.Message); }
    }

    /// <summary>
    /// The work is synchronous and the method returns an already completed task. The token is set
    /// before User, so listeners reacting to the User change already see an authenticated client.
    /// </summary>
    public Task CompleteSignInAsync(AuthResponse response) {
        Api.SetToken(response.Token);
        User = response.User;
        Settings.Set("lastUser", response.User);
        Log.Info("auth", $"signed in as {response.User.Id}");
        return Task.CompletedTask;
    }

    public async Task RefreshUserAsync() {
        // Without a token there is no session to refresh; failures are logged and leave the
        // current User as it was.
        if (Api.Token == null) return;
        try {
            User = await Api.MeAsync();
            Settings.Set("lastUser", User!);
        } catch (Exception e) { Log.Warn("auth", "refresh: " + e.Message); }
    }

    public void SetUser(User user) {
        User = user;
        Settings.Set("lastUser", user);
    }

    public void SignOut() {
        // This loops over a copy, so it does not depend on Active staying unchanged while
        // transfers are cancelled.
        foreach (var transfer in Transfers.Active.ToList()) transfer.Cancel();
        SignOutLocally();
    }

    /// <summary>
    /// This clears local state only and makes no server call; setting User to null also raises the
    /// IsSignedIn change.
    /// </summary>
    private void SignOutLocally() {
        Api.SetToken(null);
        Settings.Remove("lastUser");
        User = null;
    }
}
