/*
 * Runs the stub ApiServer as a child dotnet process for the xUnit "server" collection and hands
 * out clients bound to it. The constructor picks a free loopback port and starts the server with
 * its own data folder and 64 KiB parts. It then polls /config until the server answers, and only
 * after that registers Admin. Client, SignedIn and TransfersFor each make fresh folders under
 * Temp. Dispose kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SeldaRia.Core.Api;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;

namespace SeldaRia.Tests.Server;

/// <summary>Starts the stand-in server from stubs/ApiServer on 127.0.0.1 and a free port, with a fresh data folder.</summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    public string Base { get; }
    public string Temp { get; } = Path.Combine(Path.GetTempPath(), "seldaria-tests", Guid.NewGuid().ToString("N"));
    /// <summary>The first account registered, so the server's admin.</summary>
    public ApiClient Admin { get; }

    public StubServer()
    {
        // Port 0 makes the OS choose a free port. The listener is stopped so that the server can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The server listens on the root address, while clients use its /api path.
        Base = $"http://127.0.0.1:{port}/api";
        var dll = Path.Combine(AppContext.BaseDirectory, "stub", "ApiServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", $"http://127.0.0.1:{port}", "--data", Path.Combine(Temp, "server"), "--part-size", "65536" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Empty handlers with asynchronous reading keep both redirected pipes drained, so the
        // child does not block on a full output buffer.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        // The loop retries a failed connection up to 200 times at 100 ms, about 20 s. After that
        // the filter no longer matches and the exception fails the fixture.
        for (var i = 0; ; i++)
        {
            try { if (http.GetAsync(Base + "/config").Result.IsSuccessStatusCode) break; }
            catch (AggregateException) when (i < 200) { Thread.Sleep(100); }
        }
        // Admin is registered before any test runs, so it is the first account on the server.
        Admin = SignedIn("admin");
    }

    /// <summary>A client with its own settings file, as the program makes one.</summary>
    public ApiClient Client()
    {
        var dir = Path.Combine(Temp, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var settings = new Settings(Path.Combine(dir, "settings.json"));
        // Each client stores this server's base in its own settings file, as the program would.
        settings.Set("apiBase", Base);
        return new ApiClient(settings, new MemorySecretStore(), 42, "1.0");
    }

    /// <summary>A newly registered account, signed in.</summary>
    public ApiClient SignedIn(string name)
    {
        var api = Client();
        // The call blocks on the async register; the returned token is set on the client right
        // away.
        var auth = api.RegisterAsync(name, $"{name}-{Guid.NewGuid():N}@example.com", "correct horse").Result!;
        api.SetToken(auth.Token);
        return api;
    }

    /// <summary>
    /// Each Transfers gets its own OfflineLibrary folder.
    /// </summary>
    public Transfers TransfersFor(ApiClient api) => new(api, new OfflineLibrary(Path.Combine(Temp, Guid.NewGuid().ToString("N"))));

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. An InvalidOperationException is ignored, as that
        // is how Kill reports a process it cannot kill.
        try { _process.Kill(true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>
/// This binds the "server" name to the fixture, so every class in the collection shares one
/// StubServer instance.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<StubServer>;
