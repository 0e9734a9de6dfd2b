/*
 * Keeps the running Windows app current. A background loop fetches a release manifest and its
 * detached signature, verifies them, compares the manifest's build with the running build, and
 * then either offers an optional update in a toast or marks the update as required. Install moves
 * Phase from Idle to Downloading and then to Installing, or to Failed. It downloads the installer
 * to a partial file, checks its SHA-256 and Authenticode signer, and writes a batch helper that
 * waits for this process to exit, runs the installer silently and relaunches. All state lives in
 * observable properties on the single Shared instance. Required and AppModel's UpdateRequired flag
 * are kept in step in both directions.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldaRia.Core.Util;

namespace SeldaRia.App.Update;

// Checks for a new Windows build and keeps the app current.
//
// Every manifest comes with a signature; it is verified against a public key compiled
// into this process before it is believed. The downloaded installer's hash and
// Authenticode signature are checked before it is run.
//
// Start() does one background check at launch and then once every half hour while
// the app stays open.
public sealed partial class Updater : ObservableObject
{
    /// <summary>
    /// The constructor is private, so this is the only instance and it holds all update state.
    /// </summary>
    public static Updater Shared { get; } = new();

    /// <summary>
    /// Idle is the enum's default, so Phase starts there; Failed stays until the next Install sets
    /// Downloading again.
    /// </summary>
    public enum UpdatePhase { Idle, Downloading, Installing, Failed }

    /// <summary>
    /// Set only by CheckAsync, and only to a verified manifest whose build is newer than the
    /// running one; it is null when up to date.
    /// </summary>
    [ObservableProperty] public partial UpdateManifest? Available { get; private set; }
    /// <summary>
    /// Only ever set to true in this class; a later check never clears it.
    /// </summary>
    [ObservableProperty] public partial bool Required { get; private set; }
    [ObservableProperty] public partial UpdatePhase Phase { get; private set; }
    [ObservableProperty] public partial double Progress { get; private set; }
    [ObservableProperty] public partial string? Error { get; private set; }
    [ObservableProperty] public partial bool Checking { get; private set; }
    /// <summary>
    /// Cleared on each successful fetch and set when a check throws.
    /// </summary>
    [ObservableProperty] public partial string? CheckError { get; private set; }
    [ObservableProperty] public partial DateTimeOffset? LastChecked { get; private set; }

    /// <summary>
    /// Makes StartChecking run once; later calls return immediately.
    /// </summary>
    private bool _started;

    // The build a foreground update toast has already been shown for. The check runs every
    // half hour while the app stays open; without this each one raised the same toast
    // again. Deliberately in memory, so relaunching brings the offer back.
    private int _notifiedBuild;

    private Updater()
    {
        // Read back from settings so the last successful check time survives a relaunch.
        LastChecked = Settings.Shared.Get<DateTimeOffset?>(LastCheckedKey);
    }

    public static void Start() => Shared.StartChecking();

    private const string LastCheckedKey = "updateLastChecked";
    /// <summary>
    /// Default verification key; the debugUpdateKey debug flag replaces it in
    /// FetchVerifiedManifestAsync.
    /// </summary>
    private const string PublicKey = "G1LyPsLnKN0g6wi9nSJ8VQvQYFbvt8NBV/R9JeuJnto=";
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    private void StartChecking()
    {
        if (_started) return;
        _started = true;

        // Subscribing first and then copying the current flag means a flag set before Start is
        // caught here and later changes arrive through OnModelChanged.
        AppModel.Shared.PropertyChanged += OnModelChanged;
        if (AppModel.Shared.UpdateRequired) Required = true;

        // Not awaited; CheckAsync catches fetch and verification failures itself, so a failed
        // check does not end the loop.
        _ = LoopAsync();
    }

    private async Task LoopAsync()
    {
        try { await Task.Delay(TimeSpan.FromSeconds(2)); } catch { }

        while (true)
        {
            // The next check starts 30 minutes after the previous one finishes, so the interval is
            // measured from the end of each check.
            await CheckAsync();
            try { await Task.Delay(Interval); } catch { }
        }
    }

    // The app was told an update is required. Treat that as authoritative even before the next check.
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to the flag turning true while Required is still false.
        if (e.PropertyName == nameof(AppModel.UpdateRequired) && AppModel.Shared.UpdateRequired && !Required)
        {
            Required = true;
            // Starts a check so there is a manifest to install; CheckAsync returns at once if one
            // is already running.
            if (Available is null) _ = CheckAsync();
        }
    }

    private void MarkRequired()
    {
        Required = true;
        // The guard skips a redundant set; OnModelChanged then finds Required already true and
        // does nothing.
        if (!AppModel.Shared.UpdateRequired) AppModel.Shared.UpdateRequired = true;
    }

    public static string CurrentVersion => AppModel.Version;
    public static int CurrentBuild => AppModel.BuildNumber;

    public static Uri? ManifestUrl
    {
        get
        {
            // An absolute URL in the debug flag overrides the default; a relative or malformed
            // value falls back.
            if (
                DebugFlags.Get("debugUpdateManifest") is { } s
                && Uri.TryCreate(s, UriKind.Absolute, out var u)
            )
                return u;
            // The leading slash replaces any path on the origin, so an origin ending in /app/
            // still yields /downloads/windows.json.
            return new Uri(AppModel.Shared.Api.WebOrigin, "/downloads/windows.json");
        }
    }

    public static string DownloadPage => new Uri(AppModel.Shared.Api.WebOrigin, "/download").ToString();

    public async Task CheckAsync()
    {
        // Checking stops the loop and OnModelChanged from running overlapping checks.
        if (Checking || ManifestUrl is not { } url) return;
        Checking = true;

        try
        {
            // Network and verification run on the thread pool, and the property updates after the
            // await happen on the caller's context.
            var release = await Task.Run(() => FetchVerifiedManifestAsync(url));
            var current = CurrentBuild;
            CheckError = null;

            // Recorded only after a verified fetch; failed checks leave the stored time unchanged.
            LastChecked = DateTimeOffset.Now;
            Settings.Shared.Set(LastCheckedKey, LastChecked);

            // An equal build counts as current: running 120 with latest 120 clears Available.
            if (release.Build <= current)
            {
                Available = null;
                Log.Info("update", $"up to date (build {current}, latest {release.Build})");
                return;
            }

            Available = release;

            // For example, running 100 with release 120 and MinBuild 110 makes the update
            // required.
            if (release.MinBuild is { } min && current < min) MarkRequired();

            Log.Info("update", $"update {release.Version} ({release.Build}) available, required={Required}");

            if (!Required) OfferOptional(release);
        }
        catch (Exception ex)
        {
            Log.Warn("update", $"check failed: {ex.Message}");
            // UpdateException messages are written for users and shown as they are; any other
            // error gets generic text.
            CheckError = ex is UpdateException ? ex.Message : "Couldn't check for updates. Check your connection.";
        }
        finally
        {
            Checking = false;
        }
    }

    private void OfferOptional(UpdateManifest manifest)
    {
        // At most one toast per build for each run of the process.
        if (_notifiedBuild == manifest.Build) return;
        if (Phase is UpdatePhase.Downloading or UpdatePhase.Installing) return;
        // Returning here leaves _notifiedBuild unchanged, so a later check can still show the
        // toast.
        if (App.Current?.MainWindow is not MainWindow window || !AppModel.Shared.IsSignedIn) return;

        _notifiedBuild = manifest.Build;
        window.Toasts.Show(
            $"SeldaRia {manifest.Version} is available.",
            false,
            "Update",
            Install,
            30
        );
    }

    private async Task<UpdateManifest> FetchVerifiedManifestAsync(Uri url)
    {
        var http = AppModel.Shared.Api.Storage;

        async Task<byte[]> Fetch(Uri u)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, u);
            // no-cache asks caches along the way not to serve a stale manifest or signature.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var res = await http.SendAsync(req).ConfigureAwait(false);
            // A plain Exception, so CheckAsync shows its generic connection message.
            if (!res.IsSuccessStatusCode) throw new Exception($"HTTP {(int)res.StatusCode} for {u}");
            return await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        var data = await Fetch(url).ConfigureAwait(false);
        // The signature sits at the manifest URL with ".sig" appended; trimming drops surrounding
        // whitespace such as a trailing newline.
        var sig = Encoding.UTF8.GetString(await Fetch(new Uri(url + ".sig")).ConfigureAwait(false)).Trim();
        var pubkey = DebugFlags.Get("debugUpdateKey") ?? PublicKey;
        // The raw bytes are verified before Parse runs, so unverified data is never parsed.
        if (!UpdateSignature.Verify(data, sig, pubkey))
            throw new UpdateException("The update information isn't signed by SeldaRia.");
        return UpdateSignature.Parse(data);
    }

    // MARK: installing

    public void Install()
    {
        // Needs a manifest from an earlier successful check.
        if (Available is not { } release || ManifestUrl is not { } url) return;
        // A second request while a download or install is in progress is ignored.
        if (Phase is UpdatePhase.Downloading or UpdatePhase.Installing) return;

        Error = null;
        Progress = 0;
        Phase = UpdatePhase.Downloading;

        _ = InstallAsync(release, url);
    }

    private async Task InstallAsync(UpdateManifest release, Uri manifestUrl)
    {
        try
        {
            var installer = release.InstallerFor(UpdateManifest.CurrentArch)
                ?? throw new UpdateException("This release has no installer for this PC.");

            // The installer URL is resolved against the manifest URL, so a relative name sits
            // beside the manifest and an absolute URL is used as given.
            if (!Uri.TryCreate(manifestUrl, installer.Url, out var downloadUri))
                throw new UpdateException("Bad download link.");

            var path = await Task.Run(() => DownloadAsync(downloadUri, installer, release));
            Phase = UpdatePhase.Installing;
            RunInstallerAndQuit(path);
        }
        catch (Exception ex)
        {
            Log.Error("update", "install failed", ex);
            Error = ex is UpdateException ? ex.Message : "The update couldn't be downloaded. Try again.";
            Phase = UpdatePhase.Failed;

            // When the update is required, no toast is shown here; Error and Phase carry the
            // failure.
            if (!Required) MainShell.Current?.Toasts.Show(Error, true, null, null, 4);
        }
    }

    private static string UpdatesFolder => AppPaths.Sub("Updates");

    private async Task<string> DownloadAsync(Uri url, UpdateInstaller installer, UpdateManifest release)
    {
        // Keep only the installer we're about to run.
        var folder = UpdatesFolder;
        // Clears everything in the folder, including stale .part files and an old install.cmd;
        // files that can't be deleted are skipped.
        foreach (var old in Directory.GetFiles(folder))
        {
            try { File.Delete(old); } catch { }
        }

        var path = Path.Combine(folder, $"SeldaRia-Setup-{release.Version}-{release.Build}.exe");
        // Writing to .part and renaming only after the stream completes keeps an incomplete
        // download from ever having the final name.
        var temp = path + ".part";

        using (var res = await AppModel.Shared.Api.Storage.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            if (!res.IsSuccessStatusCode) throw new UpdateException("The download failed. Try again.");

            // Prefers Content-Length and falls back to the manifest size; with neither, progress
            // jumps straight to 1 at the end.
            var total = res.Content.Headers.ContentLength ?? installer.Size;
            await using var input = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var output = new FileStream(temp, FileMode.Create, FileAccess.Write,
                FileShare.None, 1 << 20, useAsync: true);

            var buffer = new byte[1 << 20];
            long received = 0;
            var lastReport = Stopwatch.StartNew();

            while (await input.ReadAsync(buffer).ConfigureAwait(false) is > 0 and var n)
            {
                await output.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
                received += n;

                // Throttled to about one update per 150 ms and clamped at 1, so 30 MB of a 60 MB
                // total reports 0.5.
                if (total > 0 && lastReport.ElapsedMilliseconds > 150)
                {
                    lastReport.Restart();
                    var fraction = Math.Min(1.0, (double)received / total);
                    UiThread.Run(() => Progress = fraction);
                }
            }
        }

        UiThread.Run(() => Progress = 1.0);
        // Runs after the using block has disposed both streams, so the file is closed before it is
        // moved.
        File.Move(temp, path, overwrite: true);

        // Verify what was actually written, not what the server said it wrote.
        var expected = installer.Sha256.Trim().ToLowerInvariant();
        // An empty expected hash is rejected rather than skipping the check.
        if (expected.Length == 0 || await UpdateSignature.Sha256Async(path).ConfigureAwait(false) != expected)
            throw new UpdateException("The download was corrupted. Try again.");

        // Invalid always fails. If the running exe has a signer, the installer must have that same
        // signer. Otherwise an unsigned installer is accepted with a warning.
        var status = Authenticode.Check(path);
        var expectedSigner = Environment.ProcessPath is { } self ? Authenticode.Signer(self) : null;
        if (status == Authenticode.Status.Invalid)
            throw new UpdateException("The installer's signature isn't valid.");
        if (expectedSigner is not null)
        {
            if (Authenticode.Signer(path) != expectedSigner)
                throw new UpdateException("The installer isn't signed by SeldaRia.");
        }
        else if (status == Authenticode.Status.Unsigned)
        {
            Log.Warn("update",
                "installer is not Authenticode-signed (allowed: this build is unsigned)");
        }

        return path;
    }

    private static void RunInstallerAndQuit(string installer)
    {
        // Used in the script to reopen this version if the installer fails.
        var currentExe = Environment.ProcessPath
            ?? throw new UpdateException("Couldn't find SeldaRia.exe.");
        var pid = Environment.ProcessId;
        var log = Path.Combine(AppPaths.Logs, "update-install.log");
        var helper = Path.Combine(UpdatesFolder, "install.cmd");

        // The helper polls tasklist for this PID about once a second, waits for the installer, and
        // relaunches the current exe when the installer exits with code 1 or higher.
        var script = string.Join("\r\n",
        [
            "@echo off",
            "rem Waits for SeldaRia to quit, installs the update silently and reopens SeldaRia.",
            ":wait",
            $"tasklist /FI \"PID eq {pid}\" /NH 2>NUL | find \" {pid} \" >NUL && (ping -n 2 127.0.0.1 >NUL & goto wait)",
            $"start \"\" /wait \"{installer}\" /SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /LOG=\"{log}\"",
            "rem The installer reopens SeldaRia itself ([Run] postinstall). If it failed, reopen this version.",
            "if errorlevel 1 start \"\" \"" + currentExe + "\"",
            ""
        ]);
        // Written to the Updates folder, which the next DownloadAsync clears.
        File.WriteAllText(helper, script);

        // /d skips cmd AutoRun commands; the doubled outer quotes survive cmd /c quote stripping,
        // so a path with spaces stays quoted.
        Process.Start(new ProcessStartInfo("cmd.exe", "/d /c \"\"" + helper + "\"\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = UpdatesFolder,
        });

        Log.Info("update", "installer started; quitting");
        // Quits on the UI thread once the helper is running; the helper's wait loop holds the
        // installer until this PID is gone.
        UiThread.Run(() =>
        {
            if (App.Current?.MainWindow is MainWindow window) window.Quit();
            else Microsoft.UI.Xaml.Application.Current.Exit();
        });
    }

    public static void OpenDownloadPage() => SeldaRia.UI.Shell.OpenUrl(DownloadPage);
}

/// <summary>
/// Its message is shown to users as it is by CheckAsync and InstallAsync.
/// </summary>
public sealed class UpdateException(string message) : Exception(message);
