/*
 * Wraps a JSON HTTP API for file storage and sharing, building every call from a configurable base
 * URL and turning responses into decoded models or ApiException. The constructor reads the base
 * URL and device id from Settings, the bearer token from ISecretStore, and any saved share unlock
 * grants; SetToken and SetBase write changes back. Typed wrappers call CallAsync or SendAsync,
 * which go Request → ExecuteAsync → ApiJson.Decode, with HeaderHandler stamping identity headers
 * on the way out. ExecuteAsync also maps error bodies, raises Unauthorized or UpgradeRequired on
 * the UI thread, and drops a cached grant the server rejected. The grant cache is shared across
 * threads, so it is touched only under a lock on itself and persisted as a snapshot.
 */
using System.Collections;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Api;

/// <summary>
/// Owns two HttpClient instances, so it must be disposed to release their connection pools.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Fallback when the stored base is missing or invalid; SetBase stores null instead of this
    /// value, so the settings key stays empty on the default.
    /// </summary>
    public const string DefaultBase = "https://seldaria.in/api";
    public const string Platform = "windows";
    /// <summary>
    /// Settings key for the user-chosen base URL; TokenKey below names the secret-store entry for
    /// the bearer token.
    /// </summary>
    private const string BaseKey = "apiBase";
    private const string TokenKey = "session-token";

    private readonly Settings _settings;
    private readonly ISecretStore _secrets;
    /// <summary>
    /// Share token → (unlock token, local expiry); every read and write happens under lock on this
    /// dictionary, and it is saved to settings under "shareUnlocks".
    /// </summary>
    private readonly Dictionary<string, (string Token, DateTimeOffset Expires)> _shareUnlocks;

    public int BuildNumber { get; }
    public string VersionName { get; }
    public string DeviceId { get; }
    public string UserAgent { get; }

    /// <summary>
    /// Only ever assigned a ParseBase result or the default, so it is always an absolute http or
    /// https URI.
    /// </summary>
    public Uri BaseUrl { get; private set; }
    /// <summary>
    /// Null means Request and RequestUrl send no Authorization header.
    /// </summary>
    public string? Token { get; private set; }

    /// <summary>
    /// Raised only for a 401 on a request that carried a bearer token and was not a share lock;
    /// UpgradeRequired follows any 426.
    /// </summary>
    public event Action? Unauthorized;
    public event Action? UpgradeRequired;

    /// <summary>
    /// Http runs through HeaderHandler with a 90 s timeout; Storage skips that handler, so it gets
    /// no device headers or bearer, only a short User-Agent, and has no timeout, leaving
    /// cancellation to the caller's token.
    /// </summary>
    public HttpClient Http { get; }
    public HttpClient Storage { get; }

    public ApiClient(Settings settings, ISecretStore secrets, int buildNumber, string versionName)
    {
        _settings = settings;
        _secrets = secrets;
        BuildNumber = buildNumber;
        VersionName = versionName;
        // The device id comes from Util.DeviceId.Get with the same Settings object.
        DeviceId = Util.DeviceId.Get(settings);
        // A stored value that fails ParseBase is ignored rather than thrown, so a bad setting
        // cannot block startup.
        BaseUrl = ParseBase(settings.GetString(BaseKey)) ?? new Uri(DefaultBase);
        Token = secrets.Get(TokenKey);

        var os = Environment.OSVersion.Version;
        // Example: build 120 on Windows 10.0.19045, 64-bit, gives ".../120 (Windows 10.0.19045;
        // X64)" after the product prefix.
        UserAgent = $"SeldaRia/{buildNumber} (Windows {os.Major}.{os.Minor}.{os.Build}; {RuntimeInformation.OSArchitecture})";

        // HeaderHandler needs this instance to read UserAgent, DeviceId and BaseUrl on each send,
        // so later SetBase calls take effect immediately.
        var handler = new HeaderHandler(this) { InnerHandler = NewHandler() };
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
        Storage = new HttpClient(NewHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        Storage.DefaultRequestHeaders.UserAgent.ParseAdd($"SeldaRia/{buildNumber}");
        // Runs last; it only reads _settings, and expired grants are filtered out here.
        _shareUnlocks = LoadShareUnlocks();
    }

    /// <summary>
    /// Each call builds a separate connection pool; cookies are off so identity travels only in
    /// headers, and the 5-minute pooled lifetime makes connections reopen and pick up DNS changes.
    /// </summary>
    private static SocketsHttpHandler NewHandler() => new()
    {
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
        ConnectTimeout = TimeSpan.FromSeconds(30),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        MaxConnectionsPerServer = 16,
    };

    /// <summary>
    /// Disposes both clients; HeaderHandler and the inner handlers are owned by Http and released
    /// with it.
    /// </summary>
    public void Dispose()
    {
        Http.Dispose();
        Storage.Dispose();
    }

    /// <summary>
    /// Updates memory and the secret store together, passing null through as given.
    /// </summary>
    public void SetToken(string? value)
    {
        Token = value;
        _secrets.Set(TokenKey, value);
    }

    private static Uri? ParseBase(string? text)
    {
        var trimmed = text?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(trimmed) || !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme is not ("http" or "https")) return null;
        return uri;
    }

    /// <summary>
    /// Validation comes first, so an invalid URL throws ApiException(0, …) before BaseUrl or
    /// settings change.
    /// </summary>
    public void SetBase(string text)
    {
        BaseUrl = ParseBase(text) ?? throw new ApiException(0, "Enter a full URL, like " + DefaultBase);
        var trimmed = text.Trim().TrimEnd('/');
        _settings.Set(BaseKey, trimmed == DefaultBase ? null : trimmed);
    }

    public Uri Origin => new(BaseUrl.GetLeftPart(UriPartial.Authority));

    /// <summary>
    /// A local API on port 8080 maps to a web front end on port 3000 of the same host; every other
    /// base uses Origin unchanged.
    /// </summary>
    public Uri WebOrigin =>
        BaseUrl.Host is "localhost" or "127.0.0.1" && BaseUrl.Port == 8080 ? new UriBuilder(Origin) { Port = 3000 }.Uri : Origin;

    /// <summary>
    /// The token is escaped and "/s/" is rooted, so any path on the origin is replaced.
    /// </summary>
    public string ShareUrl(string token) => new Uri(WebOrigin, "/s/" + Uri.EscapeDataString(token)).ToString();

    /// <summary>
    /// Empty gives null and absolute http(s) passes through; anything else resolves against Origin,
    /// not BaseUrl, so "/media/x" and "media/x" both land at origin/media/x.
    /// </summary>
    public string? Resolve(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (path.StartsWith("http://") || path.StartsWith("https://")) return path;
        return Uri.TryCreate(Origin, path, out var uri) ? uri.ToString() : null;
    }

    /// <summary>
    /// Compares host only, ignoring scheme and port.
    /// </summary>
    public bool IsApiHost(string url) => Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.Host == BaseUrl.Host;

    /// <summary>
    /// Each path segment is escaped on its own, so "/" separates segments while spaces and other
    /// reserved characters are encoded; empty segments vanish.
    /// </summary>
    public Uri Url(string path, IReadOnlyDictionary<string, string?>? query = null)
    {
        var sb = new StringBuilder(BaseUrl.ToString().TrimEnd('/'));
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            sb.Append('/').Append(Uri.EscapeDataString(part));
        // Null query values are skipped, and the first kept pair gets '?': path "files/a b" with
        // {parent: null, q: "x"} gives base/files/a%20b?q=x.
        var first = true;
        if (query != null)
        {
            foreach (var (key, value) in query)
            {
                if (value == null) continue;
                sb.Append(first ? '?' : '&').Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value));
                first = false;
            }
        }
        return new Uri(sb.ToString());
    }

    /// <summary>
    /// Body precedence is json, then body, then an empty body for POST, PUT or PATCH, so those
    /// methods always carry content.
    /// </summary>
    public HttpRequestMessage Request(string method, string path, IReadOnlyDictionary<string, string?>? query = null,
        JsonNode? json = null, HttpContent? body = null)
    {
        // The path is split and escaped by Url, so raw ids concatenated by callers are encoded
        // here.
        var req = new HttpRequestMessage(new HttpMethod(method), Url(path, query));
        if (json != null)
            req.Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json");
        else if (body != null)
            req.Content = body;
        else if (method is "POST" or "PUT" or "PATCH")
            req.Content = new ByteArrayContent([]);
        // The bearer is attached whenever a token exists; HeaderHandler adds only identity
        // headers.
        if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Only a request for a gated share's own contents carries a stored
        // proof; unrelated calls stay unaffected.
        if (ShareTokenOf(path) is { } share && ShareUnlockToken(share) is { } grant)
            req.Headers.TryAddWithoutValidation("X-Share-Unlock", grant);
        return req;
    }

    /// <summary>
    /// For absolute URLs outside Url; the bearer goes only to the API host, and no unlock header or
    /// body is added.
    /// </summary>
    public HttpRequestMessage RequestUrl(string url)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (Token != null && IsApiHost(url)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return req;
    }

    /// <summary>
    /// Returns the raw success body; every non-success status becomes a thrown ApiException.
    /// </summary>
    public async Task<string> ExecuteAsync(HttpRequestMessage req, CancellationToken ct = default)
    {
        HttpResponseMessage res;
        try
        {
            // The cancellation filter is checked first because TaskCanceledException derives from
            // OperationCanceledException: caller cancellation rethrows, while a timeout or
            // transport failure becomes ApiException.Offline.
            res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            throw ApiException.Offline;
        }

        using (res)
        {
            // The body is read before checking status because error responses carry their message
            // in it.
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (res.IsSuccessStatusCode) return text;

            string? message = null;
            string? code = null;
            try
            {
                // Expects {"error": "...", "code": "..."}; a non-string value makes GetValue
                // throw, and the catch keeps whatever was read before it.
                if (JsonNode.Parse(text) is JsonObject obj)
                {
                    message = (obj["error"] as JsonValue)?.GetValue<string>();
                    code = (obj["code"] as JsonValue)?.GetValue<string>();
                }
            }
            catch
            {
                // Not a JSON body.
            }

            var status = (int)res.StatusCode;
            // Message falls back from the server's error to the reason phrase to "HTTP 503". The
            // share check below slices the base path off the request path, so /api/s/abc/play
            // becomes /s/abc/play, the shape ShareTokenOf saw in Request.
            var error = new ApiException(status, message ?? (string.IsNullOrEmpty(res.ReasonPhrase) ? $"HTTP {status}" : res.ReasonPhrase!), code);

            // A failed share unlock proof must not strand a cached grant —
            // otherwise the user is told the password is wrong while replaying
            // the same stale proof on every retry.
            if (error.IsShareLock && ShareTokenOf(req.RequestUri!.AbsolutePath[BaseUrl.AbsolutePath.TrimEnd('/').Length..]) is { } lockedShare)
                ForgetShareUnlock(lockedShare);

            // Anonymous requests and share-password failures skip Unauthorized; both events are
            // marshalled through UiThread.Run, and the error is still thrown.
            if (status == 401 && !error.IsShareLock && req.Headers.Authorization != null) UiThread.Run(() => Unauthorized?.Invoke());
            if (status == 426) UiThread.Run(() => UpgradeRequired?.Invoke());
            throw error;
        }
    }

    /// <summary>
    /// Only decoding sits inside the try, so ApiException from ExecuteAsync passes through
    /// unchanged while a malformed body becomes ApiException(0) carrying the parser's message.
    /// </summary>
    public async Task<T?> CallAsync<T>(string method, string path, JsonNode? json = null,
        IReadOnlyDictionary<string, string?>? query = null, CancellationToken ct = default)
    {
        var text = await ExecuteAsync(Request(method, path, query, json), ct).ConfigureAwait(false);
        try { return ApiJson.Decode<T>(text); }
        catch (Exception e) { throw new ApiException(0, "Unexpected response from the server (" + e.Message + ")"); }
    }

    /// <summary>
    /// A GET with no body; query pairs with null values are dropped by Url.
    /// </summary>
    public Task<T?> GetAsync<T>(string path, IReadOnlyDictionary<string, string?>? query = null, CancellationToken ct = default) =>
        CallAsync<T>("GET", path, null, query, ct);

    /// <summary>
    /// Discards the response body; only failures surface.
    /// </summary>
    public async Task SendAsync(string method, string path, JsonNode? json = null, CancellationToken ct = default) =>
        await ExecuteAsync(Request(method, path, null, json), ct).ConfigureAwait(false);

    // --- Auth.

    private static Dictionary<string, string?> Q(params (string K, string? V)[] pairs) => pairs.ToDictionary(p => p.K, p => p.V);

    /// <summary>Builds a JSON object, skipping keys whose value is null.</summary>
    public static JsonObject Obj(params (string Key, object? Value)[] pairs)
    {
        var obj = new JsonObject();
        // Example: Obj(("a", 1), ("b", null)) gives {"a":1}.
        foreach (var (key, value) in pairs)
            if (value != null) obj[key] = ToNode(value);
        return obj;
    }

    /// <summary><see langword="null"/>s are sent as JSON <c>null</c>, which
    /// the backend reads as "clear" — <c>Obj</c> would drop the key instead.</summary>
    public static JsonObject ObjNull(params (string Key, object? Value)[] pairs)
    {
        // Example: ObjNull(("parent_id", null)) gives {"parent_id":null}.
        var obj = new JsonObject();
        foreach (var (key, value) in pairs)
            obj[key] = value == null ? null : ToNode(value);
        return obj;
    }

    /// <summary>
    /// Other types, such as a DateTimeOffset or an enum, fall back to their ToString() text; a
    /// boxed nullable arrives as its underlying value.
    /// </summary>
    private static JsonNode ToNode(object v) => v switch
    {
        JsonNode n => n,
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        int i => JsonValue.Create(i),
        long l => JsonValue.Create(l),
        double d => JsonValue.Create(d),
        IEnumerable<string> list => new JsonArray(list.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
        IEnumerable<int> ints => new JsonArray(ints.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
        _ => JsonValue.Create(v.ToString()),
    };

    /// <summary>
    /// Returns the decoded AuthResponse; storing its token is left to the caller through SetToken.
    /// </summary>
    public Task<AuthResponse?> LoginAsync(string email, string password) =>
        CallAsync<AuthResponse>("POST", "auth/login", Obj(("email", email), ("password", password)));

    public Task<AuthResponse?> RegisterAsync(string name, string email, string password) =>
        CallAsync<AuthResponse>("POST", "auth/register", Obj(("name", name), ("email", email), ("password", password)));

    /// <summary>
    /// An empty name is dropped rather than sent as "".
    /// </summary>
    public Task<AuthResponse?> FirebaseSignInAsync(string idToken, string? name = null) =>
        CallAsync<AuthResponse>("POST", "auth/firebase", Obj(("id_token", idToken), ("name", string.IsNullOrEmpty(name) ? null : name)));

    /// <summary>
    /// Confirmation goes in the body because the call is a POST, not a DELETE.
    /// </summary>
    public Task DeleteAccountAsync(string password, string confirm) =>
        SendAsync("POST", "auth/delete-account", Obj(("password", password), ("confirm", confirm)));

    /// <summary>
    /// The token is sent only if one is set; a 401 here with a token raises Unauthorized.
    /// </summary>
    public Task<User?> MeAsync(CancellationToken ct = default) => GetAsync<User>("auth/me", ct: ct);

    public Task<ClientConfig?> ConfigAsync() => GetAsync<ClientConfig>("config");

    // --- Files.

    public Task<FolderListing?> ListAsync(string? parent, CancellationToken ct = default) =>
        GetAsync<FolderListing>("files", Q(("parent", parent)), ct);

    /// <summary>
    /// These four list views share the same shape and differ only by path.
    /// </summary>
    public Task<List<Node>?> RecentAsync(CancellationToken ct = default) => GetAsync<List<Node>>("files/recent", ct: ct);
    public Task<List<Node>?> StarredAsync(CancellationToken ct = default) => GetAsync<List<Node>>("files/starred", ct: ct);
    public Task<List<Node>?> TrashAsync(CancellationToken ct = default) => GetAsync<List<Node>>("files/trash", ct: ct);
    public Task<List<Node>?> SharedByMeAsync(CancellationToken ct = default) => GetAsync<List<Node>>("files/shared", ct: ct);

    public Task<List<Node>?> SearchAsync(string q, CancellationToken ct = default) =>
        GetAsync<List<Node>>("files/search", Q(("q", q)), ct);

    /// <summary>
    /// The id is appended raw; Url splits and escapes it per segment.
    /// </summary>
    public Task<Node?> NodeAsync(string id, CancellationToken ct = default) => GetAsync<Node>("files/" + id, ct: ct);

    /// <summary>
    /// ObjNull sends a null parent explicitly instead of omitting it.
    /// </summary>
    public Task<Node?> CreateFolderAsync(string name, string? parent = null) =>
        CallAsync<Node>("POST", "folders", ObjNull(("name", name), ("parent_id", parent)));

    /// <summary>
    /// Uses Obj, so a null name or starred is omitted; passing neither sends {}.
    /// </summary>
    public Task<Node?> UpdateAsync(string id, string? name = null, bool? starred = null) =>
        CallAsync<Node>("PATCH", "files/" + id, Obj(("name", name), ("starred", starred)));

    /// <summary>
    /// ObjNull again, so a null parent is sent as an explicit null.
    /// </summary>
    public Task<Node?> MoveAsync(string id, string? parent) =>
        CallAsync<Node>("POST", "files/" + id + "/move", ObjNull(("parent_id", parent)));

    public Task TrashItemAsync(string id) => SendAsync("POST", "files/" + id + "/trash");

    public Task<Node?> RestoreAsync(string id) => CallAsync<Node>("POST", "files/" + id + "/restore");

    public Task DeleteForeverAsync(string id) => SendAsync("DELETE", "files/" + id);

    /// <summary>
    /// parent_id is added only for "move", and a null parent then still adds the key with a JSON
    /// null value.
    /// </summary>
    public Task<BulkResult?> BulkAsync(string action, IEnumerable<string> ids, string? parent = null)
    {
        var payload = Obj(("action", action), ("ids", ids.ToList()));
        if (action == "move") payload["parent_id"] = parent;
        return CallAsync<BulkResult>("POST", "files/bulk", payload);
    }

    public Task EmptyTrashAsync() => SendAsync("DELETE", "trash");

    public Task<Node?> ShareAsync(string id) => CallAsync<Node>("POST", "files/" + id + "/share");

    public Task<Node?> UnshareAsync(string id) => CallAsync<Node>("DELETE", "files/" + id + "/share");

    /// <summary>
    /// Adds download=1 only when requested; otherwise there is no query string.
    /// </summary>
    public Task<SignedUrl?> FileUrlAsync(string id, bool download = false, CancellationToken ct = default) =>
        GetAsync<SignedUrl>("files/" + id + "/url", download ? Q(("download", "1")) : null, ct);

    /// <summary>Uploads custom cover image bytes as the raw request body.</summary>
    public async Task<Node> SetCoverAsync(string id, byte[] image, string contentType)
    {
        // The bytes go out as-is with the caller's content type; because body is passed, Request
        // adds no JSON.
        var content = new ByteArrayContent(image);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // Decode errors here are not wrapped as in CallAsync, and a null decode is passed on
        // through the null-forgiving operator.
        return ApiJson.Decode<Node>(await ExecuteAsync(Request("PUT", "files/" + id + "/cover", body: content)).ConfigureAwait(false))!;
    }

    public Task<Node?> ResetCoverAsync(string id) => CallAsync<Node>("DELETE", "files/" + id + "/cover");

    /// <summary>The share-settings PATCH is three-state per field — value /
    /// clear / keep; a field passed as null is left unchanged.</summary>
    public Task<Node?> UpdateShareAsync(string id, ShareField<string>? password = default,
        ShareField<DateTimeOffset>? expiresAt = default, ShareField<long>? maxDownloads = default)
    {
        // A null ShareField omits the key, IsClear sends JSON null, and otherwise the value is
        // sent.
        var obj = new JsonObject();
        if (password is { } pw) obj["password"] = pw.IsClear ? null : pw.Value;
        // Expiry is sent in UTC to the second: 14:30:00+02:00 becomes 12:30:00Z, formatted with
        // the invariant culture.
        if (expiresAt is { } exp) obj["expires_at"] = exp.IsClear ? null : exp.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        if (maxDownloads is { } max) obj["max_downloads"] = max.IsClear ? null : max.Value;
        return CallAsync<Node>("PATCH", "files/" + id + "/share", obj);
    }

    /// <summary>
    /// Statistics for a share owned by the caller, fetched with the normal bearer token.
    /// </summary>
    public Task<ShareStats?> ShareStatsAsync(string id) => GetAsync<ShareStats>("files/" + id + "/share/stats");

    /// <summary>The live price list from the server. Callers must not hardcode prices.</summary>
    public Task<BillingProducts?> BillingProductsAsync() => GetAsync<BillingProducts>("billing/products");

    /// <summary>
    /// Sends the ids as a JSON string array under "ids".
    /// </summary>
    public Task<Archive?> ArchiveAsync(IEnumerable<string> ids) =>
        CallAsync<Archive>("POST", "archives", Obj(("ids", ids.ToList())));

    public Task<StorageBreakdown?> StorageBreakdownAsync() => GetAsync<StorageBreakdown>("storage/breakdown");

    // --- Uploads.

    public Task<UploadSession?> StartUploadAsync(string name, long size, string? parent, string? mime, CancellationToken ct = default) =>
        CallAsync<UploadSession>("POST", "uploads", ObjNull(("name", name), ("size", size), ("parent_id", parent), ("mime", mime)), ct: ct);

    /// <summary>
    /// These upload calls are keyed by the upload id in the path.
    /// </summary>
    public Task<UploadSession?> UploadStatusAsync(string id, CancellationToken ct = default) => GetAsync<UploadSession>("uploads/" + id, ct: ct);

    public Task<SignedParts?> SignPartsAsync(string id, IEnumerable<int> parts, CancellationToken ct = default) =>
        CallAsync<SignedParts>("POST", "uploads/" + id + "/parts", Obj(("part_numbers", parts.ToList())), ct: ct);

    public Task<Node?> CompleteUploadAsync(string id, CancellationToken ct = default) => CallAsync<Node>("POST", "uploads/" + id + "/complete", ct: ct);

    public Task CancelUploadAsync(string id) => SendAsync("DELETE", "uploads/" + id);

    // --- Sharing (public, accept an optional unlock password).

    public Task<SharedView?> SharedAsync(string token, string? folder = null, CancellationToken ct = default) =>
        GetAsync<SharedView>(folder != null ? "s/" + token + "/folders/" + folder : "s/" + token, ct: ct);

    /// <summary>
    /// Same share path prefix, so a cached grant is sent here too.
    /// </summary>
    public Task<SharedView?> SharedItemAsync(string token, string item) => GetAsync<SharedView>("s/" + token + "/items/" + item);

    /// <summary>
    /// A null file id is omitted from the body.
    /// </summary>
    public Task<PlayResponse?> PlayAsync(string token, string? file = null) =>
        CallAsync<PlayResponse>("POST", "s/" + token + "/play", Obj(("file_id", file)));

    /// <summary>
    /// A null duration is omitted; the token and session are escaped as path segments by Url.
    /// </summary>
    public Task<QualifyResponse?> QualifyAsync(string token, string session, double? duration) =>
        CallAsync<QualifyResponse>("POST", $"s/{token}/sessions/{session}/qualify", Obj(("duration", duration)));

    /// <summary>
    /// The signed URL in the reply can be fetched with RequestUrl, which adds the bearer only for
    /// the API host.
    /// </summary>
    public Task<SignedUrl?> SharedDownloadAsync(string token, string file) =>
        CallAsync<SignedUrl>("POST", "s/" + token + "/download", Obj(("file_id", file)));

    /// <summary>
    /// A null parent is omitted, not sent as null.
    /// </summary>
    public Task<SaveResponse?> SaveAsync(string token, string file, string? parent) =>
        CallAsync<SaveResponse>("POST", "s/" + token + "/save", Obj(("file_id", file), ("parent_id", parent)));

    /// <summary>
    /// The reason is converted by ReportReasons.Raw, and empty optional strings are omitted.
    /// </summary>
    public Task<ReportCreated?> ReportAsync(string token, string file, ReportReason reason, string details,
        string? email, string? claimant = null, string? originalUrl = null) =>
        CallAsync<ReportCreated>("POST", "s/" + token + "/report",
            Obj(("reason", ReportReasons.Raw(reason)), ("details", details), ("file_id", file),
                ("email", string.IsNullOrEmpty(email) ? null : email), ("claimant", string.IsNullOrEmpty(claimant) ? null : claimant),
                ("original_url", string.IsNullOrEmpty(originalUrl) ? null : originalUrl)));

    /// <summary>Exchanges the password for a grant cached, password-blind,
    /// against this share, so the user isn't re-asked for the whole session.</summary>
    public async Task UnlockShareAsync(string token, string password)
    {
        // Posts to s/{token}/unlock, so an older grant for the same share rides along; a rejected
        // one is evicted by ExecuteAsync.
        var grant = await CallAsync<ShareUnlock>("POST", "s/" + token + "/unlock", Obj(("password", password))).ConfigureAwait(false);
        // The expiry is pulled 60 s early with a 60 s floor: ExpiresIn 3600 gives 3540 s, missing
        // gives 43140 s, and 90 gives 60 s.
        var expires = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, (grant!.ExpiresIn ?? 43200) - 60));
        // Only the grant is kept, never the password; a repeat unlock for the same share
        // overwrites it.
        lock (_shareUnlocks) _shareUnlocks[token] = (grant.UnlockToken, expires);
        SaveShareUnlocks();
    }

    /// <summary>
    /// Missing settings give an empty cache, and entries already expired are dropped at load.
    /// </summary>
    private Dictionary<string, (string Token, DateTimeOffset Expires)> LoadShareUnlocks()
    {
        var saved = _settings.Get<Dictionary<string, SavedUnlock>>("shareUnlocks") ?? new();
        var now = DateTimeOffset.UtcNow;
        return saved.Where(kv => kv.Value.Expires > now).ToDictionary(kv => kv.Key, kv => (kv.Value.Token, kv.Value.Expires));
    }

    /// <summary>
    /// An expired entry returns null but stays in memory until forgotten or filtered at the next
    /// load.
    /// </summary>
    private string? ShareUnlockToken(string share)
    {
        lock (_shareUnlocks)
            return _shareUnlocks.TryGetValue(share, out var hit) && hit.Expires > DateTimeOffset.UtcNow ? hit.Token : null;
    }

    /// <summary>
    /// Persists only when an entry was actually removed.
    /// </summary>
    private void ForgetShareUnlock(string share)
    {
        bool removed;
        lock (_shareUnlocks) removed = _shareUnlocks.Remove(share);
        if (removed) SaveShareUnlocks();
    }

    /// <summary>
    /// The copy is taken under the lock and written after releasing it, so settings I/O never holds
    /// the cache lock.
    /// </summary>
    private void SaveShareUnlocks()
    {
        Dictionary<string, SavedUnlock> snapshot;
        lock (_shareUnlocks)
            snapshot = _shareUnlocks.ToDictionary(kv => kv.Key, kv => new SavedUnlock(kv.Value.Token, kv.Value.Expires));
        _settings.Set("shareUnlocks", snapshot);
    }

    /// <summary>
    /// Serialisable shape for the settings entry, since value tuples are stored only in memory.
    /// </summary>
    private sealed record SavedUnlock(string Token, DateTimeOffset Expires);

    /// <summary>The share token of a path under <c>s/{token}/…</c>, if any.</summary>
    private static string? ShareTokenOf(string path)
    {
        // Examples: "s/abc/play" and "/s/abc" give "abc"; "s" or "files/s/x" give null.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && parts[0] == "s" ? parts[1] : null;
    }

    // --- Telegram.

    public Task<TelegramLink?> TelegramLinkAsync() => CallAsync<TelegramLink>("POST", "telegram/link");
    /// <summary>
    /// Removes the link with a DELETE on the same path TelegramLinkAsync posts to.
    /// </summary>
    public Task TelegramUnlinkAsync() => SendAsync("DELETE", "telegram/link");
    /// <summary>
    /// The code is appended raw and escaped as a path segment by Url.
    /// </summary>
    public Task<TelegramClaimPreview?> TelegramClaimPreviewAsync(string code) => GetAsync<TelegramClaimPreview>("telegram/claim/" + code);
    /// <summary>
    /// Returns the updated User decoded from the reply.
    /// </summary>
    public Task<User?> TelegramClaimAsync(string code) => CallAsync<User>("POST", "telegram/claim", Obj(("code", code)));

    // --- Admin.

    public Task<AdminOverview?> AdminOverviewAsync() => GetAsync<AdminOverview>("admin/overview");
    /// <summary>
    /// Its result can be edited and passed back to SaveAdminSettingsAsync.
    /// </summary>
    public Task<AdminSettings?> AdminSettingsAsync() => GetAsync<AdminSettings>("admin/settings");

    /// <summary>
    /// Uses Obj, so any null setting field is left out of the PUT body.
    /// </summary>
    public Task SaveAdminSettingsAsync(AdminSettings s) => SendAsync("PUT", "admin/settings", Obj(
        ("_id", s.Id), ("currency", s.Currency), ("rate_per_1000_views", s.RatePer1000Views), ("rate_per_1000_downloads", s.RatePer1000Downloads),
        ("min_withdrawal", s.MinWithdrawal), ("hold_days", s.HoldDays), ("min_watch_seconds", s.MinWatchSeconds),
        ("max_paid_events_per_ip_per_day", s.MaxPaidEventsPerIpPerDay)));

    /// <summary>
    /// A null status sends no query string.
    /// </summary>
    public Task<List<AdminWithdrawal>?> AdminWithdrawalsAsync(string? status) =>
        GetAsync<List<AdminWithdrawal>>("admin/withdrawals", Q(("status", status)));

    /// <summary>
    /// A null note is omitted from the body, here and in AdminRejectAsync.
    /// </summary>
    public Task AdminPayAsync(string id, string? note) => SendAsync("POST", "admin/withdrawals/" + id + "/pay", Obj(("note", note)));
    public Task AdminRejectAsync(string id, string? note) => SendAsync("POST", "admin/withdrawals/" + id + "/reject", Obj(("note", note)));

    /// <summary>
    /// A null status sends no query string.
    /// </summary>
    public Task<List<AdminReport>?> AdminReportsAsync(string? status) =>
        GetAsync<List<AdminReport>>("admin/reports", Q(("status", status)));

    /// <summary>
    /// The action string is sent as given.
    /// </summary>
    public Task AdminResolveAsync(string id, string action) => SendAsync("POST", "admin/reports/" + id + "/resolve", Obj(("action", action)));

    /// <summary>
    /// An empty search is treated like null and omitted.
    /// </summary>
    public Task<List<AdminUserRow>?> AdminUsersAsync(string? query) =>
        GetAsync<List<AdminUserRow>>("admin/users", Q(("q", string.IsNullOrEmpty(query) ? null : query)));

    /// <summary>
    /// delete_files is sent only when true; false is omitted rather than sent.
    /// </summary>
    public Task AdminSetBannedAsync(string id, bool banned, bool deleteFiles = false) =>
        SendAsync("POST", "admin/users/" + id + "/ban", Obj(("banned", banned), ("delete_files", deleteFiles ? true : null)));

    /// <summary>Grants (or clears, with null) a paid-tier entitlement.</summary>
    public Task<User?> AdminSetPremiumAsync(string id, DateTimeOffset? until) =>
        CallAsync<User>("POST", "admin/users/" + id + "/premium",
            ObjNull(("until", until?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"))));

    /// <summary>
    /// Replaces any User-Agent with the full one; device, platform and build headers go only to the
    /// API host, checked per request against the current BaseUrl.
    /// </summary>
    private sealed class HeaderHandler(ApiClient api) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.Headers.UserAgent.Clear();
            // TryAddWithoutValidation skips header parsing, so the parenthesised User-Agent is
            // sent exactly as built.
            request.Headers.TryAddWithoutValidation("User-Agent", api.UserAgent);
            if (request.RequestUri?.Host == api.BaseUrl.Host)
            {
                request.Headers.TryAddWithoutValidation("X-Device-Id", api.DeviceId);
                request.Headers.TryAddWithoutValidation("X-SeldaRia-Platform", ApiClient.Platform);
                request.Headers.TryAddWithoutValidation("X-SeldaRia-Build", api.BuildNumber.ToString());
            }
            return base.SendAsync(request, ct);
        }
    }
}
