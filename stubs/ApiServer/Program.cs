// Stand-in for the SeldaRia cloud server, so the client and its tests run on this machine. It is not
// the real service: it keeps users, folders, files, uploads, share links and admin data in one JSON
// file and a blob folder under --data, and serves the REST API under /api, signed storage URLs under
// /storage and public share pages under /s. Billing answers unpaid (premium only through the admin
// call), the Telegram bot is replaced by POST /_bot/telegram/{code}, and no update manifest is served.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 --data <folder>
// Options: --part-size <bytes> (upload part size, default 5 MiB), --quota <bytes> (per user, default
// 10 GiB), --withdrawals <file.json> (a withdrawal list to seed the admin payouts with).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    DictionaryKeyPolicy = null,
};
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    o.SerializerOptions.DictionaryKeyPolicy = null;
});
var app = builder.Build();

var dataDir = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "seldaria-stub"));
var partSize = long.Parse(app.Configuration["part-size"] ?? (5L * 1024 * 1024).ToString());
var quota = long.Parse(app.Configuration["quota"] ?? (10L * 1024 * 1024 * 1024).ToString());
Directory.CreateDirectory(Path.Combine(dataDir, "blobs"));
Directory.CreateDirectory(Path.Combine(dataDir, "parts"));
Directory.CreateDirectory(Path.Combine(dataDir, "archives"));
var statePath = Path.Combine(dataDir, "state.json");
var db = File.Exists(statePath) ? JsonSerializer.Deserialize<Db>(File.ReadAllText(statePath), json)! : new Db();
if (app.Configuration["withdrawals"] is { } seed && db.Withdrawals.Count == 0)
    db.Withdrawals = JsonSerializer.Deserialize<List<WithdrawalRec>>(File.ReadAllText(seed), json)!;
var gate = new object();

void Save()
{
    File.WriteAllText(statePath + ".tmp", JsonSerializer.Serialize(db, json));
    File.Move(statePath + ".tmp", statePath, true);
}

// ---- Helpers ----

IResult Err(int status, string code, string message) => Results.Json(new { error = message, code }, statusCode: status);
IResult Ok(object value) => Results.Json(value, json);
string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
string Hash(string password, string? salt = null)
{
    var s = salt ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    return s + ":" + Convert.ToHexStringLower(Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes(s), 100_000, HashAlgorithmName.SHA256, 32));
}
bool Verify(string password, string? stored) => stored is not null && Hash(password, stored.Split(':')[0]) == stored;
string Origin(HttpContext c) => c.Request.Scheme + "://" + c.Request.Host;
string Sign(string path) => Convert.ToHexStringLower(HMACSHA256.HashData(Convert.FromHexString(db.Secret), Encoding.UTF8.GetBytes(path)));
string Signed(HttpContext c, string path, int seconds = 3600)
{
    var exp = DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();
    return $"{Origin(c)}{path}?exp={exp}&sig={Sign(path + "|" + exp)}";
}
bool ValidSignature(HttpContext c) =>
    long.TryParse(c.Request.Query["exp"], out var exp) && exp >= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
    && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(c.Request.Path + "|" + exp)), Encoding.ASCII.GetBytes(c.Request.Query["sig"].ToString()));
async Task<JsonObject> Body(HttpRequest r)
{
    var text = await new StreamReader(r.Body).ReadToEndAsync();
    try { return JsonNode.Parse(text) as JsonObject ?? new JsonObject(); } catch (JsonException) { return new JsonObject(); }
}
string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
UserRec? Caller(HttpContext c) =>
    c.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") && db.Tokens.TryGetValue(h[7..], out var uid)
        ? db.Users.GetValueOrDefault(uid) : null;
bool IsPremium(UserRec u) => u.PremiumUntil is null ? u.PremiumSource is not null : u.PremiumUntil > DateTimeOffset.UtcNow;
IEnumerable<NodeRec> Children(string? parent, string owner) => db.Nodes.Values.Where(n => n.ParentId == parent && n.Owner == owner);
IEnumerable<NodeRec> Subtree(NodeRec n) => n.Kind == "folder"
    ? new[] { n }.Concat(db.Nodes.Values.Where(c => c.ParentId == n.Id).SelectMany(Subtree).ToList()) : [n];
bool InTrash(NodeRec n) => n.TrashedAt is not null || (n.ParentId is { } p && db.Nodes.TryGetValue(p, out var parent) && InTrash(parent));
// Trashed, or removed by a report resolution, itself or through a folder above it.
bool Withheld(NodeRec n) => n.TrashedAt is not null || n.Blocked || (n.ParentId is { } p && db.Nodes.TryGetValue(p, out var parent) && Withheld(parent));
long Setting(string key) => long.TryParse(db.Settings[key]?.ToJsonString(), out var v) ? v : 0;
long Earnings(long views, long downloads) => (views * Setting("rate_per_1000_views") + downloads * Setting("rate_per_1000_downloads")) / 1000;
long Used(string owner) => db.Nodes.Values.Where(n => n.Owner == owner && n.Kind == "file").Sum(n => n.Size);
string BlobPath(string id) => Path.Combine(dataDir, "blobs", id);

object UserOut(UserRec u) => new
{
    u.Id, u.Name, u.Email, u.Role, quota_bytes = u.Quota, used_bytes = Used(u.Id), telegram_linked = u.TelegramUsername is not null,
    u.TelegramUsername, has_password = true, premium = IsPremium(u), u.PremiumUntil, u.PremiumSource,
};

object NodeOut(HttpContext c, NodeRec n)
{
    var sub = n.Kind == "folder" ? Subtree(n).Where(x => x.Kind == "file" && !InTrash(x)).ToList() : null;
    return new
    {
        n.Id, n.ParentId, n.Name, n.Kind, n.Size, n.Mime, n.Starred, n.TrashedAt, n.ShareToken, n.Views, n.Downloads, earnings = Earnings(n.Views, n.Downloads),
        n.Blocked, cover_status = n.HasCover ? "ready" : "", cover_source = n.HasCover ? "custom" : null,
        cover_url = n.HasCover ? Signed(c, "/storage/covers/" + n.Id) : null, n.CreatedAt, n.UpdatedAt,
        item_count = n.Kind == "folder" ? Children(n.Id, n.Owner).Count(x => x.TrashedAt is null) : (int?)null,
        total_size = sub?.Sum(x => x.Size),
        share = n.ShareToken is null ? null : new
        {
            has_password = n.SharePassword is not null, expires_at = n.ShareExpiresAt, max_downloads = n.ShareMaxDownloads,
            downloads_used = n.ShareDownloadsUsed,
        },
        media = new { status = "ready", heights = Array.Empty<int>() },
    };
}

object PublicOut(HttpContext c, NodeRec n) => new
{
    n.Id, n.Name, n.Kind, n.Size, n.Mime, n.Views, cover_url = n.HasCover ? Signed(c, "/storage/covers/" + n.Id) : null, n.UpdatedAt,
};

void Count(string token, string what)
{
    var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
    var stat = db.Stats.Find(s => s.Token == token && s.Day == day);
    if (stat is null) db.Stats.Add(stat = new StatRec { Token = token, Day = day });
    if (what == "opens") stat.Opens++; else if (what == "plays") stat.Plays++; else if (what == "views") stat.Views++; else stat.Downloads++;
}

// The caller and the node they own, or the error to answer with.
(UserRec? User, NodeRec? Node, IResult? Error) Owned(HttpContext c, string id)
{
    if (Caller(c) is not { } u) return (null, null, Err(401, "unauthorized", "Sign in again"));
    if (u.Banned) return (u, null, Err(403, "banned", "This account is banned"));
    if (!db.Nodes.TryGetValue(id, out var n) || n.Owner != u.Id) return (u, null, Err(404, "not_found", "That item doesn't exist"));
    return (u, n, null);
}

(UserRec? User, IResult? Error) SignedIn(HttpContext c) =>
    Caller(c) is not { } u ? (null, Err(401, "unauthorized", "Sign in again"))
    : u.Banned ? (u, Err(403, "banned", "This account is banned")) : (u, null);

(UserRec? User, IResult? Error) Admin(HttpContext c) => SignedIn(c) switch
{
    { Error: { } e } => (null, e),
    { User: { Role: "admin" } u } => (u, null),
    _ => (null, Err(403, "forbidden", "Admins only")),
};

IResult? Move(NodeRec n, string? parent, string owner)
{
    if (parent is not null && (!db.Nodes.TryGetValue(parent, out var p) || p.Owner != owner || p.Kind != "folder"))
        return Err(404, "not_found", "That folder doesn't exist");
    if (parent is not null && Subtree(n).Any(x => x.Id == parent)) return Err(400, "invalid_move", "A folder can't go inside itself");
    n.ParentId = parent;
    n.UpdatedAt = DateTimeOffset.UtcNow;
    return null;
}

void DeleteForever(NodeRec n)
{
    foreach (var x in Subtree(n).ToList())
    {
        db.Nodes.Remove(x.Id);
        File.Delete(BlobPath(x.Id));
        File.Delete(BlobPath(x.Id + ".cover"));
    }
}

AuthResult Issue(UserRec u)
{
    var token = NewToken();
    db.Tokens[token] = u.Id;
    return new AuthResult(UserOut(u), token);
}

var api = app.MapGroup("/api");

// ---- Auth and config ----

api.MapPost("/auth/register", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    var (name, email, password) = (Str(b, "name")?.Trim() ?? "", Str(b, "email")?.Trim() ?? "", Str(b, "password") ?? "");
    if (name.Length == 0 || !email.Contains('@')) return Err(400, "invalid", "Enter your name and a valid email");
    if (password.Length < 8) return Err(400, "weak_password", "Use at least 8 characters for the password");
    lock (gate)
    {
        if (db.Users.Values.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            return Err(409, "email_taken", "An account with this email already exists");
        var user = new UserRec { Id = NewId(), Name = name, Email = email, Password = Hash(password), Quota = quota,
            Role = db.Users.Count == 0 ? "admin" : "user", CreatedAt = DateTimeOffset.UtcNow };
        db.Users[user.Id] = user;
        var result = Issue(user);
        Save();
        return Ok(result);
    }
});

api.MapPost("/auth/login", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var user = db.Users.Values.FirstOrDefault(u => u.Email.Equals(Str(b, "email")?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (user is null || !Verify(Str(b, "password") ?? "", user.Password)) return Err(401, "bad_credentials", "Wrong email or password");
        if (user.Banned) return Err(403, "banned", "This account is banned");
        var result = Issue(user);
        Save();
        return Ok(result);
    }
});

api.MapPost("/auth/firebase", () => Err(501, "unsupported", "Google sign-in isn't available on this server"));

api.MapPost("/auth/delete-account", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        if (!Verify(Str(b, "password") ?? "", u.Password)) return Err(403, "wrong_password", "The password is wrong");
        if (Str(b, "confirm") != "DELETE") return Err(400, "confirm", "Type DELETE to confirm");
        foreach (var n in db.Nodes.Values.Where(n => n.Owner == u.Id && n.ParentId is null).ToList()) DeleteForever(n);
        db.Users.Remove(u.Id);
        foreach (var t in db.Tokens.Where(t => t.Value == u.Id).ToList()) db.Tokens.Remove(t.Key);
        Save();
        return Ok(new { ok = true });
    }
});

api.MapGet("/auth/me", (HttpContext c) =>
{
    lock (gate) return SignedIn(c) is { Error: { } e } ? e : Ok(UserOut(Caller(c)!));
});

api.MapGet("/config", () => Results.Json(new JsonObject
{
    ["telegramBot"] = "SeldaRiaStandInBot",
    ["takedownBot"] = "SeldaRiaStandInTakedownBot",
    ["firebase"] = new JsonObject { ["projectId"] = "", ["apiKey"] = "", ["authDomain"] = "" },
    ["support"] = new JsonObject { ["email"] = "support@127.0.0.1.invalid" },
}));

// ---- Files ----

api.MapGet("/files", (HttpContext c, string? parent) =>
{
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        NodeRec? folder = null;
        if (parent is not null)
        {
            if (Owned(c, parent) is { Error: { } err }) return err;
            folder = db.Nodes[parent];
            if (folder.Kind != "folder") return Err(404, "not_found", "That folder doesn't exist");
        }
        var crumbs = new List<object>();
        for (var f = folder; f is not null; f = f.ParentId is { } p ? db.Nodes.GetValueOrDefault(p) : null)
            crumbs.Insert(0, new { f.Id, f.Name });
        var items = Children(folder?.Id, u.Id).Where(n => n.TrashedAt is null)
            .OrderBy(n => n.Kind == "folder" ? 0 : 1).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase).Select(n => NodeOut(c, n)).ToList();
        return Ok(new { folder = folder is null ? null : NodeOut(c, folder), breadcrumbs = crumbs, items });
    }
});

IResult List(HttpContext c, Func<NodeRec, bool> filter, Func<IEnumerable<NodeRec>, IEnumerable<NodeRec>>? order = null)
{
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        var found = db.Nodes.Values.Where(n => n.Owner == u.Id && filter(n));
        return Ok((order?.Invoke(found) ?? found.OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase)).Select(n => NodeOut(c, n)).ToList());
    }
}

api.MapGet("/files/recent", (HttpContext c) => List(c, n => n.Kind == "file" && !InTrash(n), ns => ns.OrderByDescending(n => n.UpdatedAt).Take(50)));
api.MapGet("/files/starred", (HttpContext c) => List(c, n => n.Starred && !InTrash(n)));
api.MapGet("/files/trash", (HttpContext c) => List(c, n => n.TrashedAt is not null, ns => ns.OrderByDescending(n => n.TrashedAt)));
api.MapGet("/files/shared", (HttpContext c) => List(c, n => n.ShareToken is not null && !InTrash(n)));
api.MapGet("/files/search", (HttpContext c, string? q) =>
    List(c, n => !string.IsNullOrWhiteSpace(q) && n.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase) && !InTrash(n)));

api.MapGet("/files/{id}", (HttpContext c, string id) =>
{
    lock (gate) return Owned(c, id) is { Error: { } e } ? e : Ok(NodeOut(c, db.Nodes[id]));
});

api.MapPost("/folders", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        var name = Str(b, "name")?.Trim() ?? "";
        if (name.Length == 0 || name.Contains('/')) return Err(400, "invalid_name", "Enter a folder name");
        var parent = Str(b, "parent_id");
        if (parent is not null && Owned(c, parent) is { Error: { } err }) return err;
        var now = DateTimeOffset.UtcNow;
        var folder = new NodeRec { Id = NewId(), Owner = u.Id, ParentId = parent, Name = name, Kind = "folder", CreatedAt = now, UpdatedAt = now };
        db.Nodes[folder.Id] = folder;
        Save();
        return Ok(NodeOut(c, folder));
    }
});

api.MapPatch("/files/{id}", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Owned(c, id) is { Error: { } e }) return e;
        var n = db.Nodes[id];
        if (Str(b, "name")?.Trim() is { } name)
        {
            if (name.Length == 0 || name.Contains('/')) return Err(400, "invalid_name", "Enter a name");
            n.Name = name;
            n.UpdatedAt = DateTimeOffset.UtcNow;
        }
        if (b["starred"] is JsonValue s && s.TryGetValue<bool>(out var starred)) n.Starred = starred;
        Save();
        return Ok(NodeOut(c, n));
    }
});

api.MapPost("/files/{id}/move", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Owned(c, id) is { Error: { } e }) return e;
        var n = db.Nodes[id];
        if (Move(n, Str(b, "parent_id"), n.Owner) is { } err) return err;
        Save();
        return Ok(NodeOut(c, n));
    }
});

IResult Act(HttpContext c, string id, Func<NodeRec, object> action)
{
    lock (gate)
    {
        if (Owned(c, id) is { Error: { } e }) return e;
        var result = action(db.Nodes[id]);
        Save();
        return Ok(result);
    }
}

api.MapPost("/files/{id}/trash", (HttpContext c, string id) => Act(c, id, n => { n.TrashedAt = DateTimeOffset.UtcNow; return new { ok = true }; }));
api.MapPost("/files/{id}/restore", (HttpContext c, string id) => Act(c, id, n => { n.TrashedAt = null; return NodeOut(c, n); }));
api.MapDelete("/files/{id}", (HttpContext c, string id) => Act(c, id, n => { DeleteForever(n); return new { ok = true }; }));

api.MapPost("/files/bulk", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        var action = Str(b, "action");
        var ids = (b["ids"] as JsonArray ?? []).Select(x => x?.GetValue<string>() ?? "").ToList();
        var failed = new List<object>();
        var done = 0;
        foreach (var id in ids)
        {
            if (!db.Nodes.TryGetValue(id, out var n) || n.Owner != u.Id) { failed.Add(new { id, error = "That item doesn't exist" }); continue; }
            IResult? problem = null;
            switch (action)
            {
                case "trash": n.TrashedAt = DateTimeOffset.UtcNow; break;
                case "restore": n.TrashedAt = null; break;
                case "delete": DeleteForever(n); break;
                case "star": n.Starred = true; break;
                case "unstar": n.Starred = false; break;
                case "move": problem = Move(n, Str(b, "parent_id"), u.Id); break;
                default: return Err(400, "invalid_action", "Unknown action");
            }
            if (problem is null) done++;
            else failed.Add(new { id, error = "Can't move there" });
        }
        Save();
        return Ok(new { done, failed });
    }
});

api.MapDelete("/trash", (HttpContext c) =>
{
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        foreach (var n in db.Nodes.Values.Where(n => n.Owner == u.Id && n.TrashedAt is not null).ToList())
            if (db.Nodes.ContainsKey(n.Id)) DeleteForever(n);
        Save();
        return Ok(new { ok = true });
    }
});

api.MapGet("/files/{id}/url", (HttpContext c, string id, string? download) =>
{
    lock (gate)
    {
        if (Owned(c, id) is { Error: { } e }) return e;
        var n = db.Nodes[id];
        if (n.Kind != "file") return Err(400, "not_a_file", "Folders have no link");
        return Ok(new { url = Signed(c, "/storage/files/" + id) + (download == "1" ? "&dl=1" : ""), expires_in = 3600 });
    }
});

api.MapPut("/files/{id}/cover", async (HttpContext c, string id) =>
{
    using var bytes = new MemoryStream();
    await c.Request.Body.CopyToAsync(bytes);
    lock (gate)
    {
        if (Owned(c, id) is { Error: { } e }) return e;
        if (bytes.Length == 0 || c.Request.ContentType?.StartsWith("image/") != true) return Err(400, "invalid_image", "Choose a picture");
        File.WriteAllBytes(BlobPath(id + ".cover"), bytes.ToArray());
        db.Nodes[id].HasCover = true;
        Save();
        return Ok(NodeOut(c, db.Nodes[id]));
    }
});

api.MapDelete("/files/{id}/cover", (HttpContext c, string id) =>
    Act(c, id, n => { n.HasCover = false; File.Delete(BlobPath(id + ".cover")); return NodeOut(c, n); }));

api.MapPost("/archives", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        var roots = (b["ids"] as JsonArray ?? []).Select(x => db.Nodes.GetValueOrDefault(x?.GetValue<string>() ?? ""))
            .Where(n => n is not null && n.Owner == u.Id).Select(n => n!).ToList();
        if (roots.Count == 0) return Err(400, "empty", "Choose files to download");
        var id = NewId();
        int files = 0;
        long bytes = 0;
        using (var zip = ZipFile.Open(Path.Combine(dataDir, "archives", id), ZipArchiveMode.Create))
            foreach (var root in roots)
                foreach (var n in Subtree(root).Where(n => n.Kind == "file" && !InTrash(n)))
                {
                    var path = n.Name;
                    for (var p = n; p != root && p.ParentId is { } pid; ) { p = db.Nodes[pid]; path = p.Name + "/" + path; }
                    zip.CreateEntryFromFile(BlobPath(n.Id), path);
                    files++;
                    bytes += n.Size;
                }
        var name = roots.Count == 1 && roots[0].Kind == "folder" ? roots[0].Name + ".zip" : "SeldaRia.zip";
        return Ok(new { url = Signed(c, "/storage/archives/" + id), name, files, bytes });
    }
});

// ---- Sharing (owner) ----

api.MapPost("/files/{id}/share", (HttpContext c, string id) => Act(c, id, n => { n.ShareToken ??= NewToken(); return NodeOut(c, n); }));
api.MapDelete("/files/{id}/share", (HttpContext c, string id) => Act(c, id, n =>
{
    n.ShareToken = null;
    n.SharePassword = null;
    n.ShareExpiresAt = null;
    n.ShareMaxDownloads = null;
    n.ShareDownloadsUsed = 0;
    return NodeOut(c, n);
}));

api.MapPatch("/files/{id}/share", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Owned(c, id) is { Error: { } e }) return e;
        if (!IsPremium(Caller(c)!)) return Err(403, "premium_required", "Link settings are part of Premium");
        var n = db.Nodes[id];
        if (n.ShareToken is null) return Err(400, "not_shared", "Share the item first");
        if (b.ContainsKey("password")) n.SharePassword = Str(b, "password") is { Length: > 0 } pw ? Hash(pw) : null;
        if (b.ContainsKey("expires_at")) n.ShareExpiresAt = Str(b, "expires_at") is { } at ? DateTimeOffset.Parse(at) : null;
        if (b.ContainsKey("max_downloads")) n.ShareMaxDownloads = b["max_downloads"] is JsonValue v ? v.GetValue<long>() : null;
        Save();
        return Ok(NodeOut(c, n));
    }
});

api.MapGet("/files/{id}/share/stats", (HttpContext c, string id) =>
{
    lock (gate)
    {
        if (Owned(c, id) is { Error: { } e }) return e;
        if (!IsPremium(Caller(c)!)) return Err(403, "premium_required", "Link stats are part of Premium");
        var token = db.Nodes[id].ShareToken;
        var daily = db.Stats.Where(s => s.Token == token).OrderBy(s => s.Day).ToList();
        return Ok(new { opens = daily.Sum(d => d.Opens), plays = daily.Sum(d => d.Plays), downloads = daily.Sum(d => d.Downloads), daily });
    }
});

// ---- Uploads ----

object UploadOut(UploadRec up) => new
{
    up.Id, up.Size, part_size = up.PartSize, part_count = up.PartCount,
    uploaded_parts = up.Parts.OrderBy(p => p.Key).Select(p => new { part_number = p.Key, size = p.Value }).ToList(),
};

api.MapPost("/uploads", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        var size = b["size"]?.GetValue<long>() ?? -1;
        var name = Str(b, "name")?.Trim() ?? "";
        if (size < 0 || name.Length == 0) return Err(400, "invalid", "A name and a size are needed");
        if (Used(u.Id) + size > u.Quota) return Err(413, "quota_exceeded", "Not enough storage: this would go over your quota");
        var parent = Str(b, "parent_id");
        if (parent is not null && Owned(c, parent) is { Error: { } err }) return err;
        var up = new UploadRec { Id = NewId(), Owner = u.Id, Name = name, Size = size, ParentId = parent, Mime = Str(b, "mime"),
            PartSize = partSize, PartCount = (int)((size + partSize - 1) / partSize) };
        db.Uploads[up.Id] = up;
        Save();
        return Ok(UploadOut(up));
    }
});

api.MapGet("/uploads/{id}", (HttpContext c, string id) =>
{
    lock (gate)
        return db.Uploads.TryGetValue(id, out var up) && up.Owner == Caller(c)?.Id ? Ok(UploadOut(up)) : Err(404, "not_found", "No such upload");
});

api.MapPost("/uploads/{id}/parts", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (!db.Uploads.TryGetValue(id, out var up) || up.Owner != Caller(c)?.Id) return Err(404, "not_found", "No such upload");
        var numbers = (b["part_numbers"] as JsonArray ?? []).Select(x => x!.GetValue<int>()).ToList();
        if (numbers.Count > 100 || numbers.Any(n => n < 1 || n > up.PartCount)) return Err(400, "invalid_parts", "Bad part numbers");
        return Ok(new { parts = numbers.Select(n => new { part_number = n, url = Signed(c, $"/storage/parts/{id}/{n}", 900) }).ToList(), expires_in = 900 });
    }
});

api.MapPost("/uploads/{id}/complete", (HttpContext c, string id) =>
{
    lock (gate)
    {
        if (!db.Uploads.TryGetValue(id, out var up) || up.Owner != Caller(c)?.Id) return Err(404, "not_found", "No such upload");
        if (up.Parts.Count != up.PartCount) return Err(400, "incomplete", "Some parts haven't arrived");
        if (up.ParentId is not null && !db.Nodes.ContainsKey(up.ParentId)) return Err(404, "not_found", "The folder is gone");
        var now = DateTimeOffset.UtcNow;
        var node = new NodeRec { Id = NewId(), Owner = up.Owner, ParentId = up.ParentId, Name = up.Name, Kind = "file", Size = up.Size,
            Mime = up.Mime ?? "application/octet-stream", CreatedAt = now, UpdatedAt = now };
        var partsDir = Path.Combine(dataDir, "parts", id);
        using (var output = File.Create(BlobPath(node.Id)))
            for (var n = 1; n <= up.PartCount; n++)
                using (var part = File.OpenRead(Path.Combine(partsDir, n.ToString()))) part.CopyTo(output);
        if (Directory.Exists(partsDir)) Directory.Delete(partsDir, true);
        db.Uploads.Remove(id);
        db.Nodes[node.Id] = node;
        Save();
        return Ok(NodeOut(c, node));
    }
});

api.MapDelete("/uploads/{id}", (HttpContext c, string id) =>
{
    lock (gate)
    {
        if (!db.Uploads.TryGetValue(id, out var up) || up.Owner != Caller(c)?.Id) return Err(404, "not_found", "No such upload");
        db.Uploads.Remove(id);
        var partsDir = Path.Combine(dataDir, "parts", id);
        if (Directory.Exists(partsDir)) Directory.Delete(partsDir, true);
        Save();
        return Ok(new { ok = true });
    }
});

// ---- Public shares ----

// The shared node for a token, once its lock, expiry and removal are checked.
(NodeRec? Root, IResult? Error) Share(HttpContext c, string token)
{
    var root = db.Nodes.Values.FirstOrDefault(n => n.ShareToken == token && !InTrash(n));
    if (root is null) return (null, Err(404, "not_found", "This link doesn't exist"));
    if (root.Blocked || db.Users.GetValueOrDefault(root.Owner) is not { Banned: false }) return (null, Err(410, "removed", "This file was removed"));
    if (root.ShareExpiresAt < DateTimeOffset.UtcNow) return (null, Err(410, "expired", "This link has expired"));
    if (root.SharePassword is not null)
    {
        var grant = c.Request.Headers["X-Share-Unlock"].ToString();
        if (!db.Grants.TryGetValue(grant, out var g) || g.Token != token || g.Expires < DateTimeOffset.UtcNow)
            return (null, Err(401, "password_required", "This link needs a password"));
    }
    return (root, null);
}

// The node with this id inside the share, or the share's root for null.
NodeRec? Within(NodeRec root, string? id) => id is null ? root : Subtree(root).FirstOrDefault(n => n.Id == id && !Withheld(n));

object View(HttpContext c, NodeRec root, NodeRec folder, List<NodeRec> items)
{
    var crumbs = new List<object>();
    for (var f = folder; ; f = db.Nodes[f.ParentId!])
    {
        crumbs.Insert(0, new { f.Id, f.Name });
        if (f == root || f.ParentId is null) break;
    }
    return new
    {
        shared_by = db.Users[root.Owner].Name, owner_key = Sign("owner|" + root.Owner)[..16], root = PublicOut(c, root),
        folder = PublicOut(c, folder), breadcrumbs = crumbs, items = items.Select(n => PublicOut(c, n)).ToList(),
    };
}

api.MapGet("/s/{token}", (HttpContext c, string token) =>
{
    lock (gate)
    {
        if (Share(c, token) is { Error: { } e }) return e;
        var root = Share(c, token).Root!;
        Count(token, "opens");
        Save();
        var items = root.Kind == "folder" ? Children(root.Id, root.Owner).Where(n => !Withheld(n)).OrderBy(n => n.Name).ToList() : [root];
        return Ok(View(c, root, root, items));
    }
});

api.MapGet("/s/{token}/folders/{folderId}", (HttpContext c, string token, string folderId) =>
{
    lock (gate)
    {
        if (Share(c, token) is { Error: { } e }) return e;
        var root = Share(c, token).Root!;
        if (Within(root, folderId) is not { Kind: "folder" } folder) return Err(404, "not_found", "This folder doesn't exist");
        return Ok(View(c, root, folder, Children(folder.Id, root.Owner).Where(n => !Withheld(n)).OrderBy(n => n.Name).ToList()));
    }
});

api.MapGet("/s/{token}/items/{itemId}", (HttpContext c, string token, string itemId) =>
{
    lock (gate)
    {
        if (Share(c, token) is { Error: { } e }) return e;
        var root = Share(c, token).Root!;
        if (Within(root, itemId) is not { } item) return Err(404, "not_found", "This file doesn't exist");
        var folder = item == root || item.ParentId is null ? root : db.Nodes[item.ParentId];
        return Ok(View(c, root, folder, [item]));
    }
});

api.MapPost("/s/{token}/unlock", async (HttpContext c, string token) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var root = db.Nodes.Values.FirstOrDefault(n => n.ShareToken == token && !InTrash(n));
        if (root is null) return Err(404, "not_found", "This link doesn't exist");
        if (root.SharePassword is not null && !Verify(Str(b, "password") ?? "", root.SharePassword))
            return Err(403, "wrong_password", "That password is wrong");
        var grant = NewToken();
        db.Grants[grant] = new GrantRec { Token = token, Expires = DateTimeOffset.UtcNow.AddHours(12) };
        Save();
        return Ok(new { unlock_token = grant, expires_in = 43200 });
    }
});

api.MapPost("/s/{token}/play", async (HttpContext c, string token) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Share(c, token) is { Error: { } e }) return e;
        if (Within(Share(c, token).Root!, Str(b, "file_id")) is not { Kind: "file" } file) return Err(404, "not_found", "This file doesn't exist");
        var session = NewId();
        db.Sessions[session] = new SessionRec { Token = token, NodeId = file.Id, StartedAt = DateTimeOffset.UtcNow };
        Count(token, "plays");
        Save();
        var viewer = Caller(c);
        return Ok(new
        {
            url = Signed(c, "/storage/files/" + file.Id), expires_in = 3600, session_id = session, qualify_after = Setting("min_watch_seconds"),
            quality = new { max_free = 480, viewer_premium = viewer is not null && IsPremium(viewer) },
        });
    }
});

api.MapPost("/s/{token}/sessions/{sessionId}/qualify", (HttpContext c, string token, string sessionId) =>
{
    lock (gate)
    {
        if (!db.Sessions.TryGetValue(sessionId, out var s) || s.Token != token) return Err(404, "not_found", "No such session");
        if (s.Counted) return Ok(new { outcome = "cached" });
        if (DateTimeOffset.UtcNow - s.StartedAt < TimeSpan.FromSeconds(Setting("min_watch_seconds"))) return Ok(new { outcome = "too_early" });
        s.Counted = true;
        if (db.Nodes.TryGetValue(s.NodeId, out var n)) n.Views++;
        Count(token, "views");
        Save();
        return Ok(new { outcome = "enqueued" });
    }
});

api.MapPost("/s/{token}/download", async (HttpContext c, string token) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Share(c, token) is { Error: { } e }) return e;
        var root = Share(c, token).Root!;
        if (Within(root, Str(b, "file_id")) is not { Kind: "file" } file) return Err(404, "not_found", "This file doesn't exist");
        if (root.ShareMaxDownloads is { } max && root.ShareDownloadsUsed >= max) return Err(403, "download_limit", "This link reached its download limit");
        root.ShareDownloadsUsed++;
        file.Downloads++;
        Count(token, "downloads");
        Save();
        return Ok(new { url = Signed(c, "/storage/files/" + file.Id) + "&dl=1", expires_in = 3600, quality = "original" });
    }
});

api.MapPost("/s/{token}/save", async (HttpContext c, string token) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } se }) return se;
        var u = Caller(c)!;
        if (Share(c, token) is { Error: { } e }) return e;
        var root = Share(c, token).Root!;
        if (Within(root, Str(b, "file_id")) is not { } source) return Err(404, "not_found", "This file doesn't exist");
        var parent = Str(b, "parent_id");
        if (parent is not null && Owned(c, parent) is { Error: { } err }) return err;
        var files = Subtree(source).Where(n => n.Kind == "file" && !Withheld(n)).ToList();
        if (Used(u.Id) + files.Sum(f => f.Size) > u.Quota) return Err(413, "quota_exceeded", "Not enough storage: this would go over your quota");
        NodeRec Copy(NodeRec n, string? to)
        {
            var now = DateTimeOffset.UtcNow;
            var copy = new NodeRec { Id = NewId(), Owner = u.Id, ParentId = to, Name = n.Name, Kind = n.Kind, Size = n.Size, Mime = n.Mime, CreatedAt = now, UpdatedAt = now };
            db.Nodes[copy.Id] = copy;
            if (n.Kind == "file") File.Copy(BlobPath(n.Id), BlobPath(copy.Id));
            else foreach (var child in Children(n.Id, n.Owner).Where(x => !Withheld(x)).ToList()) Copy(child, copy.Id);
            return copy;
        }
        var saved = Copy(source, parent);
        Save();
        return Ok(new { node = NodeOut(c, saved), files = files.Count, bytes = files.Sum(f => f.Size) });
    }
});

api.MapPost("/s/{token}/report", async (HttpContext c, string token) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var root = db.Nodes.Values.FirstOrDefault(n => n.ShareToken == token);
        if (root is null) return Err(404, "not_found", "This link doesn't exist");
        var reason = Str(b, "reason") ?? "";
        if (reason is not ("copyright" or "child_safety" or "sexual" or "violence" or "privacy" or "spam" or "other"))
            return Err(400, "invalid_reason", "Choose a reason");
        var node = Within(root, Str(b, "file_id")) ?? root;
        var ticket = "R-" + (db.Reports.Count + 1).ToString("D5");
        db.Reports.Add(new ReportRec
        {
            Id = NewId(), Ticket = ticket, Claimant = Str(b, "claimant") ?? "", OriginalUrl = Str(b, "original_url") ?? "", Source = "app",
            Reason = reason, Details = Str(b, "details") ?? "", ReporterEmail = Str(b, "email") ?? "", Status = "open",
            CreatedAt = DateTimeOffset.UtcNow, NodeId = node.Id, NodeName = node.Name, NodeMime = node.Mime ?? "", ShareToken = token,
            OwnerId = root.Owner, OwnerEmail = db.Users.GetValueOrDefault(root.Owner)?.Email ?? "",
        });
        Save();
        return Results.Json(new { ticket }, json, statusCode: 201);
    }
});

// ---- Telegram (the bot is replaced by POST /_bot/telegram/{code}) ----

// A Telegram name belongs to one account: linking it takes it from the account that held it.
void LinkTelegram(UserRec u, string name)
{
    foreach (var other in db.Users.Values.Where(x => x.TelegramUsername == name)) other.TelegramUsername = null;
    u.TelegramUsername = name;
}

api.MapPost("/telegram/link", (HttpContext c) =>
{
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        db.TelegramCodes[code] = new LinkCodeRec { UserId = Caller(c)!.Id, Expires = DateTimeOffset.UtcNow.AddMinutes(15) };
        Save();
        return Ok(new { code, url = "https://t.me/SeldaRiaStandInBot?start=" + code, expires_in = 900 });
    }
});

api.MapDelete("/telegram/link", (HttpContext c) =>
{
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        Caller(c)!.TelegramUsername = null;
        Save();
        return Ok(new { ok = true });
    }
});

api.MapGet("/telegram/claim/{code}", (HttpContext c, string code) =>
{
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        if (!db.TelegramCodes.TryGetValue(code, out var link) || link.Username is null || link.Expires < DateTimeOffset.UtcNow)
            return Err(404, "not_found", "This link has expired");
        return Ok(new
        {
            name = link.Username, telegram_username = link.Username, files = 0, total_earned = 0, available = 0, currency = "USD",
            already_connected = Caller(c)!.TelegramUsername == link.Username,
        });
    }
});

api.MapPost("/telegram/claim", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var code = Str(b, "code") ?? "";
        if (!db.TelegramCodes.TryGetValue(code, out var link) || link.Username is null || link.Expires < DateTimeOffset.UtcNow)
            return Err(404, "not_found", "This link has expired");
        db.TelegramCodes.Remove(code);
        var u = Caller(c)!;
        LinkTelegram(u, link.Username);
        Save();
        return Ok(UserOut(u));
    }
});

app.MapPost("/_bot/telegram/{code}", async (HttpContext c, string code) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (!db.TelegramCodes.TryGetValue(code, out var link) || link.Expires < DateTimeOffset.UtcNow) return Err(404, "not_found", "Unknown code");
        link.Username = Str(b, "username") ?? "telegram_user";
        if (db.Users.GetValueOrDefault(link.UserId) is { } user) LinkTelegram(user, link.Username);
        Save();
        return Ok(new { ok = true });
    }
});

// ---- Billing and storage ----

api.MapGet("/billing/products", () => Ok(new
{
    products = new[] { new { id = "in.seldaria.premium.monthly", plan = "monthly", price_usd = 4.99 }, new { id = "in.seldaria.premium.yearly", plan = "yearly", price_usd = 39.99 } },
    perks = new[] { "HD playback of shared videos", "Passwords, expiry and download limits on links", "Link stats" },
}));

api.MapGet("/storage/breakdown", (HttpContext c) =>
{
    lock (gate)
    {
        if (SignedIn(c) is { Error: { } e }) return e;
        var u = Caller(c)!;
        var files = db.Nodes.Values.Where(n => n.Owner == u.Id && n.Kind == "file").ToList();
        var kept = files.Where(f => !InTrash(f)).ToList();
        string Category(NodeRec n) => (n.Mime ?? "") switch
        {
            var m when m.StartsWith("video/") => "videos",
            var m when m.StartsWith("image/") => "images",
            var m when m.StartsWith("audio/") => "audio",
            var m when m.Contains("zip") || m.Contains("compressed") || m.Contains("tar") => "archives",
            var m when m.StartsWith("text/") || m.Contains("pdf") || m.Contains("document") || m.Contains("sheet") || m.Contains("presentation") => "documents",
            _ => "other",
        };
        return Ok(new
        {
            used_bytes = files.Sum(f => f.Size), quota_bytes = u.Quota, trash_bytes = files.Where(InTrash).Sum(f => f.Size),
            categories = kept.GroupBy(Category).Select(g => new { category = g.Key, bytes = g.Sum(f => f.Size), files = g.Count() }).ToList(),
        });
    }
});

// ---- Admin ----

api.MapGet("/admin/overview", (HttpContext c) =>
{
    lock (gate)
    {
        if (Admin(c) is { Error: { } e }) return e;
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var pending = db.Withdrawals.Where(w => w.Status == "pending").ToList();
        return Ok(new
        {
            users = db.Users.Count, files = db.Nodes.Values.Count(n => n.Kind == "file"), storage_bytes = db.Nodes.Values.Sum(n => n.Size),
            views_today = db.Stats.Where(s => s.Day == today).Sum(s => s.Plays), downloads_today = db.Stats.Where(s => s.Day == today).Sum(s => s.Downloads),
            earnings_today = Earnings(db.Stats.Where(s => s.Day == today).Sum(s => s.Views), db.Stats.Where(s => s.Day == today).Sum(s => s.Downloads)), pending_withdrawals = pending.Count, pending_withdrawal_amount = pending.Sum(w => w.Amount),
            open_reports = db.Reports.Count(r => r.Status == "open"),
        });
    }
});

api.MapGet("/admin/settings", (HttpContext c) =>
{
    lock (gate) return Admin(c) is { Error: { } e } ? e : Results.Json(db.Settings);
});

api.MapPut("/admin/settings", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Admin(c) is { Error: { } e }) return e;
        foreach (var (key, value) in b)
            if (key != "_id" && value is not null) db.Settings[key] = value.DeepClone();
        Save();
        return Results.Json(db.Settings);
    }
});

api.MapGet("/admin/withdrawals", (HttpContext c, string? status) =>
{
    lock (gate)
        return Admin(c) is { Error: { } e } ? e : Ok(db.Withdrawals.Where(w => status is null || w.Status == status).OrderByDescending(w => w.CreatedAt).ToList());
});

IResult Process(HttpContext c, string id, string status, JsonObject b)
{
    lock (gate)
    {
        if (Admin(c) is { Error: { } e }) return e;
        if (db.Withdrawals.Find(w => w.Id == id) is not { } w) return Err(404, "not_found", "No such withdrawal");
        if (w.Status != "pending") return Err(409, "processed", "This withdrawal was already processed");
        w.Status = status;
        w.Note = Str(b, "note");
        w.ProcessedAt = DateTimeOffset.UtcNow;
        Save();
        return Ok(new { ok = true });
    }
}

api.MapPost("/admin/withdrawals/{id}/pay", async (HttpContext c, string id) => Process(c, id, "paid", await Body(c.Request)));
api.MapPost("/admin/withdrawals/{id}/reject", async (HttpContext c, string id) => Process(c, id, "rejected", await Body(c.Request)));

api.MapGet("/admin/reports", (HttpContext c, string? status) =>
{
    lock (gate)
        return Admin(c) is { Error: { } e } ? e : Ok(db.Reports.Where(r => status is null || r.Status == status).OrderByDescending(r => r.CreatedAt).ToList());
});

api.MapPost("/admin/reports/{id}/resolve", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Admin(c) is { Error: { } e }) return e;
        if (db.Reports.Find(r => r.Id == id) is not { } report) return Err(404, "not_found", "No such report");
        var action = Str(b, "action");
        if (action is not ("remove" or "remove_and_ban" or "dismiss")) return Err(400, "invalid_action", "Unknown action");
        report.Status = action == "dismiss" ? "dismissed" : "removed";
        if (action != "dismiss" && db.Nodes.GetValueOrDefault(report.NodeId) is { } node) node.Blocked = true;
        if (action == "remove_and_ban" && db.Users.GetValueOrDefault(report.OwnerId) is { } owner) owner.Banned = true;
        Save();
        return Ok(new { ok = true });
    }
});

api.MapGet("/admin/users", (HttpContext c, string? q) =>
{
    lock (gate)
    {
        if (Admin(c) is { Error: { } e }) return e;
        return Ok(db.Users.Values
            .Where(u => q is null || u.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || u.Email.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(u => u.CreatedAt)
            .Select(u => new
            {
                u.Id, u.Name, u.Email, u.Role, u.Banned, used_bytes = Used(u.Id), quota_bytes = u.Quota, premium = IsPremium(u),
                u.PremiumUntil, premium_source = u.PremiumSource ?? "", u.CreatedAt,
            }).ToList());
    }
});

api.MapPost("/admin/users/{id}/ban", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Admin(c) is { Error: { } e }) return e;
        if (db.Users.GetValueOrDefault(id) is not { } u) return Err(404, "not_found", "No such user");
        u.Banned = b["banned"]?.GetValue<bool>() ?? true;
        if (u.Banned && b["delete_files"]?.GetValue<bool>() == true)
            foreach (var n in db.Nodes.Values.Where(n => n.Owner == id && n.ParentId is null).ToList()) DeleteForever(n);
        Save();
        return Ok(new { ok = true });
    }
});

api.MapPost("/admin/users/{id}/premium", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (Admin(c) is { Error: { } e }) return e;
        if (db.Users.GetValueOrDefault(id) is not { } u) return Err(404, "not_found", "No such user");
        var until = Str(b, "until");
        u.PremiumUntil = until is null ? null : DateTimeOffset.Parse(until);
        u.PremiumSource = until is null ? null : "admin";
        Save();
        return Ok(UserOut(u));
    }
});

// ---- Storage (signed URLs) and web pages ----

app.MapPut("/storage/parts/{id}/{n:int}", async (HttpContext c, string id, int n) =>
{
    if (!ValidSignature(c)) return Err(403, "signature", "The link expired");
    UploadRec? up;
    lock (gate) up = db.Uploads.GetValueOrDefault(id);
    if (up is null) return Err(404, "not_found", "No such upload");
    var expected = n == up.PartCount ? up.Size - up.PartSize * (up.PartCount - 1) : up.PartSize;
    var dir = Directory.CreateDirectory(Path.Combine(dataDir, "parts", id)).FullName;
    var temp = Path.Combine(dir, n + "." + NewId());
    await using (var file = File.Create(temp)) await c.Request.Body.CopyToAsync(file);
    if (new FileInfo(temp).Length != expected)
    {
        File.Delete(temp);
        return Err(400, "bad_length", $"Part {n} must be {expected} bytes");
    }
    File.Move(temp, Path.Combine(dir, n.ToString()), true);
    lock (gate)
    {
        up.Parts[n] = expected;
        Save();
    }
    return Results.Ok();
});

app.MapGet("/storage/files/{id}", (HttpContext c, string id, string? dl) =>
{
    if (!ValidSignature(c)) return Err(403, "signature", "The link expired");
    NodeRec? n;
    lock (gate) n = db.Nodes.GetValueOrDefault(id);
    if (n is null || n.Blocked) return Err(410, "removed", "This file is no longer available");
    return Results.File(BlobPath(id), n.Mime ?? "application/octet-stream", dl == "1" ? n.Name : null, enableRangeProcessing: true);
});

app.MapGet("/storage/covers/{id}", (HttpContext c, string id) =>
    ValidSignature(c) && File.Exists(BlobPath(id + ".cover")) ? Results.File(BlobPath(id + ".cover"), "image/jpeg") : Err(404, "not_found", "No cover"));

app.MapGet("/storage/archives/{id}", (HttpContext c, string id) =>
    ValidSignature(c) && File.Exists(Path.Combine(dataDir, "archives", id))
        ? Results.File(Path.Combine(dataDir, "archives", id), "application/zip", "SeldaRia.zip", enableRangeProcessing: true)
        : Err(403, "signature", "The link expired"));

app.MapGet("/s/{token}", (HttpContext c, string token) =>
{
    lock (gate)
    {
        var root = db.Nodes.Values.FirstOrDefault(n => n.ShareToken == token && !InTrash(n));
        var title = root is null ? "This link doesn't exist" : System.Net.WebUtility.HtmlEncode(root.Name);
        return Results.Content($"<!doctype html><title>{title}</title><h1>{title}</h1><p>Open this link in the SeldaRia app.</p>", "text/html");
    }
});

app.Run();

sealed record AuthResult(object User, string Token);

sealed class Db
{
    public string Secret { get; set; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    public Dictionary<string, UserRec> Users { get; set; } = new();
    public Dictionary<string, string> Tokens { get; set; } = new();
    public Dictionary<string, NodeRec> Nodes { get; set; } = new();
    public Dictionary<string, UploadRec> Uploads { get; set; } = new();
    public Dictionary<string, GrantRec> Grants { get; set; } = new();
    public Dictionary<string, SessionRec> Sessions { get; set; } = new();
    public Dictionary<string, LinkCodeRec> TelegramCodes { get; set; } = new();
    public List<StatRec> Stats { get; set; } = [];
    public List<ReportRec> Reports { get; set; } = [];
    public List<WithdrawalRec> Withdrawals { get; set; } = [];
    public JsonObject Settings { get; set; } = new()
    {
        ["_id"] = "global", ["currency"] = "USD", ["rate_per_1000_views"] = 0, ["rate_per_1000_downloads"] = 0, ["min_withdrawal"] = 0,
        ["hold_days"] = 0, ["min_watch_seconds"] = 5, ["max_paid_events_per_ip_per_day"] = 0,
    };
}

sealed class UserRec
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Role { get; set; } = "user";
    public long Quota { get; set; }
    public bool Banned { get; set; }
    public DateTimeOffset? PremiumUntil { get; set; }
    public string? PremiumSource { get; set; }
    public string? TelegramUsername { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

sealed class NodeRec
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "file";
    public long Size { get; set; }
    public string? Mime { get; set; }
    public bool Starred { get; set; }
    public DateTimeOffset? TrashedAt { get; set; }
    public string? ShareToken { get; set; }
    public string? SharePassword { get; set; }
    public DateTimeOffset? ShareExpiresAt { get; set; }
    public long? ShareMaxDownloads { get; set; }
    public long ShareDownloadsUsed { get; set; }
    public long Views { get; set; }
    public long Downloads { get; set; }
    public bool Blocked { get; set; }
    public bool HasCover { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

sealed class UploadRec
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string? ParentId { get; set; }
    public string? Mime { get; set; }
    public long PartSize { get; set; }
    public int PartCount { get; set; }
    public Dictionary<int, long> Parts { get; set; } = new();
}

sealed class GrantRec { public string Token { get; set; } = ""; public DateTimeOffset Expires { get; set; } }
sealed class SessionRec { public string Token { get; set; } = ""; public string NodeId { get; set; } = ""; public DateTimeOffset StartedAt { get; set; } public bool Counted { get; set; } }
sealed class LinkCodeRec { public string UserId { get; set; } = ""; public DateTimeOffset Expires { get; set; } public string? Username { get; set; } }
sealed class StatRec { public string Token { get; set; } = ""; public string Day { get; set; } = ""; public long Opens { get; set; } public long Plays { get; set; } public long Views { get; set; } public long Downloads { get; set; } }

sealed class ReportRec
{
    public string Id { get; set; } = "";
    public string Ticket { get; set; } = "";
    public string Claimant { get; set; } = "";
    public string OriginalUrl { get; set; } = "";
    public string Source { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Details { get; set; } = "";
    public string ReporterEmail { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string NodeId { get; set; } = "";
    public string NodeName { get; set; } = "";
    public string NodeMime { get; set; } = "";
    public string ShareToken { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string OwnerEmail { get; set; } = "";
}

sealed class WithdrawalRec
{
    public string Id { get; set; } = "";
    public long Amount { get; set; }
    public string Status { get; set; } = "pending";
    public JsonObject? Payout { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ProcessedAt { get; set; }
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string UserEmail { get; set; } = "";
}
