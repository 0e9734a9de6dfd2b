/*
 * Loads the libVLC native libraries lazily under one lock, then creates a single shared libVLC
 * instance and, on request, a single shared parser. Reading Instance triggers the work: the first
 * read calls Load, which checks for the DLLs, points libVLC at the plugins folder, loads
 * libvlccore and then libvlc, installs an import resolver for this assembly, and calls libvlc_new.
 * Later reads return the cached handle, or zero after a failure, and a failure also leaves a
 * user-facing message in LoadError. Parser and Version both depend on the instance that Instance
 * produced.
 */
using System.Runtime.InteropServices;
using SeldaRia.Core.Util;

namespace SeldaRia.Player.Native;

/// Loads libVLC once (lazily, on first use) and routes every P/Invoke in <see cref="Vlc"/> to
/// libvlc.dll. The DLLs live in the libvlc folder next to the app (or directly beside it), so plugins
/// are found by setting VLC_PLUGIN_PATH before libvlc_new.
internal static class LibVlcRuntime
{
    /// <summary>
    /// Guards both Instance and Parser. Parser reads Instance while already holding Gate, which
    /// works because a C# lock is reentrant on the same thread.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// This is set before Load runs, so a load that fails is never retried and every later read
    /// returns zero.
    /// </summary>
    private static bool _attempted;
    /// <summary>
    /// Handle to libvlc.dll. Resolve hands it back to every "libvlc" import in this assembly.
    /// </summary>
    private static nint _libvlc;
    private static nint _instance;

    /// <summary>
    /// Null until a load fails.
    /// </summary>
    public static string? LoadError { get; private set; }

    public static string Directory
    {
        get
        {
            // Only libvlc.dll is checked here, so a libvlc folder that holds libvlc.dll without
            // libvlccore.dll is still chosen, and Load then rejects it.
            var dir = Path.Combine(AppContext.BaseDirectory, "libvlc");
            return File.Exists(Path.Combine(dir, "libvlc.dll")) ? dir : AppContext.BaseDirectory;
        }
    }

    public static nint Instance
    {
        get
        {
            lock (Gate)
            {
                if (_attempted) return _instance;
                _attempted = true;
                try
                {
                    Load();
                }
                catch (Exception ex)
                {
                    // Both missing-file exceptions map to the "missing" text and
                    // BadImageFormatException maps to the processor text. Everything else,
                    // including the platform exception and the libvlc_new failure thrown by Load,
                    // gets the generic text.
                    LoadError = ex is DllNotFoundException or FileNotFoundException
                        ? "The video engine (libVLC) is missing from this build."
                        : ex is BadImageFormatException
                            ? "The video engine (libVLC) was built for another processor."
                            : "The video engine couldn't start.";
                    Log.Error("player", "libVLC load failed", ex);
                    // Load can set _instance before a later step throws, so it is reset here to
                    // keep IsAvailable false after any failure.
                    _instance = 0;
                }
                return _instance;
            }
        }
    }

    public static bool IsAvailable => Instance != 0;

    private static void Load()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("libVLC is only loaded on Windows");
        var dir = Directory;
        var core = Path.Combine(dir, "libvlccore.dll");
        var vlc = Path.Combine(dir, "libvlc.dll");
        // Both DLLs must exist before anything is loaded, which keeps a half-present install from
        // partly loading.
        if (!File.Exists(vlc) || !File.Exists(core)) throw new DllNotFoundException($"libvlc.dll / libvlccore.dll not found in {dir} (run scripts/fetch-libvlc.ps1)");

        var plugins = Path.Combine(dir, "plugins");
        // When there is no plugins folder, the variable is left as the process already had it.
        if (System.IO.Directory.Exists(plugins)) Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", plugins);

        // libvlccore is loaded first so that libvlc.dll's dependency on it is met by the module
        // already in the process. Its handle is not kept.
        NativeLibrary.Load(core);
        _libvlc = NativeLibrary.Load(vlc);
        // The resolver has to be in place before the first Vlc call, which is libvlc_new just
        // below. For any name other than "libvlc" it returns 0, which falls back to the default
        // search.
        NativeLibrary.SetDllImportResolver(typeof(LibVlcRuntime).Assembly, Resolve);

        // If libvlc_new rejects these options, the instance is created once more with no options
        // at all. Only when both attempts fail does Load throw.
        _instance = NewInstance(["--no-video-title-show", "--no-snapshot-preview", "--no-osd", "--snapshot-format=png"]);
        if (_instance == 0)
        {
            Log.Warn("player", $"libvlc_new with options failed: {Vlc.Str(Vlc.libvlc_errmsg())}; retrying without");
            _instance = NewInstance([]);
        }
        if (_instance == 0)
        {
            var error = Vlc.Str(Vlc.libvlc_errmsg());
            throw new InvalidOperationException($"libvlc_new failed: {error ?? "unknown error"}");
        }

        // ToString(3) keeps major.minor.build, for example 2.1.0, and "1.0" is used when the
        // assembly has no version.
        var version = typeof(LibVlcRuntime).Assembly.GetName().Version?.ToString(3) ?? "1.0";
        Vlc.libvlc_set_user_agent(_instance, "SeldaRia", $"SeldaRia/{version} libVLC");
        Vlc.libvlc_set_app_id(_instance, "in.seldaria.windows", version, "SeldaRia");
        Log.Info("player", $"libVLC {Version} ({Vlc.Str(Vlc.libvlc_get_changeset())}) loaded from {dir}");
    }

    private static nint NewInstance(string[] args)
    {
        // Each argument becomes a UTF-8 string in CoTaskMem. The finally block frees them even if
        // libvlc_new throws, and an empty array calls libvlc_new with a count of 0.
        var native = args.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
        try { return Vlc.libvlc_new(native.Length, native); }
        finally { foreach (var p in native) Marshal.FreeCoTaskMem(p); }
    }

    private static nint Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? path) =>
        string.Equals(name, "libvlc", StringComparison.Ordinal) && _libvlc != 0 ? _libvlc : 0;

    /// <summary>
    /// This stays "not loaded" until Instance has succeeded, and it reads "?" when libVLC returns
    /// no version string.
    /// </summary>
    public static string Version => _instance == 0 ? "not loaded" : Vlc.Str(Vlc.libvlc_get_version()) ?? "?";

    private static nint _parser;
    private static bool _parserAttempted;

    /// The service-style metadata/thumbnail/subtitle-discovery parser (libVLC 4.0 replacement for
    /// media_parse). Created once with a 15-second limit. Zero when libVLC is missing or the parser
    /// couldn't be created.
    public static nint Parser
    {
        get
        {
            lock (Gate)
            {
                if (_parserAttempted) return _parser;
                _parserAttempted = true;
                // The parser attempt is marked as done even when there is no instance, so it is
                // not attempted again later.
                if (Instance == 0) return 0;
                try
                {
                    // Version 0 is the config layout version. The parser gets one parse thread and
                    // two thumbnail threads.
                    var cfg = new VlcParserCfg
                    {
                        Version = 0, MaxParserThreads = 1, MaxThumbnailerThreads = 2,
                        Timeout = 15_000_000
                    };
                    _parser = Vlc.libvlc_parser_new(_instance, ref cfg);
                }
                catch (Exception ex)
                {
                    Log.Warn("player", $"libvlc_parser_new failed: {ex.Message}");
                    _parser = 0;
                }
                return _parser;
            }
        }
    }
}
