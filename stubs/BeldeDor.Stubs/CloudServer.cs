// Stand-in for the cloud server (the REST API that CloudService, TokenRefreshHandler,
// AppUpdateService and FirmwareUpdateService call). Plain stand-in for sign-in: the accounts in
// DIR/accounts.json, bearer tokens it issues itself, refresh. It keeps what the terminal sends
// (records, images, telemetry, device registrations, usage logs) under DIR/received and in the
// public queues below, and serves only what DIR holds: a missing file is 404 or an empty list.
// /api/v1/license/sync always refuses (403).
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace BeldeDor.Stubs;

public sealed class CloudServer : StubHttpServer
{
    public string DataDir { get; }

    // What the terminal sent, in arrival order (also appended to DIR/received/<kind>.jsonl).
    public ConcurrentQueue<JsonElement> Records { get; } = new();
    public ConcurrentQueue<JsonElement> Telemetry { get; } = new();
    public ConcurrentQueue<JsonElement> Registrations { get; } = new();
    public ConcurrentQueue<JsonElement> UsageSyncs { get; } = new();
    /// <summary>Paths of the uploaded image files under DIR/received/images/{recordId}/.</summary>
    public ConcurrentQueue<string> Images { get; } = new();

    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, string> _recordIdByHash = new();
    private readonly object _writeLock = new();
    private int _nextId;

    public CloudServer(string dataDir, string url = "http://127.0.0.1:5100/") : base(url)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(Path.Combine(DataDir, "received"));
    }

    private string Data(params string[] parts) => Path.Combine(new[] { DataDir }.Concat(parts.Select(p => Path.GetFileName(p))).ToArray());

    private JsonElement? ReadData(params string[] parts)
    {
        var path = Data(parts);
        if (!File.Exists(path)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        return doc.RootElement.Clone();
    }

    private void Keep(ConcurrentQueue<JsonElement> queue, string kind, JsonElement item)
    {
        queue.Enqueue(item);
        lock (_writeLock)
            File.AppendAllText(Path.Combine(DataDir, "received", kind + ".jsonl"), item.GetRawText() + "\n");
    }

    private string NextId() => Interlocked.Increment(ref _nextId).ToString();

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        var get = req.HttpMethod == "GET";
        var post = req.HttpMethod == "POST";
        string[] a;

        // ---- without sign-in ----
        if (get && path == "/api/v1/health")
        {
            await JsonAsync(ctx, 200, ReadData("health.json") ?? JsonSerializer.SerializeToElement(new { status = "ok" }));
            return;
        }
        if (get && path == "/api/v1/compat") { await FileAsync(ctx, Data("compat.json"), "application/json"); return; }
        if (get && path == "/api/v1/app-version/latest") { await FileAsync(ctx, Data("app_version.json"), "application/json"); return; }
        if (get && Route(path, "/api/firmware/{}", out a))
        {
            await FileAsync(ctx, Data("firmware", a[0]), a[0].EndsWith(".json") ? "application/json" : "application/octet-stream");
            return;
        }
        if (post && path == "/api/v1/auth/login") { await LoginAsync(ctx); return; }
        if (post && path == "/api/v1/auth/refresh")
        {
            var body = await ReadJsonAsync(req);
            var refresh = body.TryGetProperty("refresh_token", out var r) ? r.GetString() ?? "" : "";
            if (!_refreshTokens.TryGetValue(refresh, out var who)) { await JsonAsync(ctx, 401, new { error = "invalid_refresh_token" }); return; }
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = who;
            await JsonAsync(ctx, 200, new { token });
            return;
        }

        // ---- signed-in ----
        var auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth["Bearer ".Length..], out var user))
        {
            await JsonAsync(ctx, 401, new { error = "unauthorized" });
            return;
        }

        if (get && path == "/api/v1/auth/me")
        {
            var account = FindAccount(user);
            await JsonAsync(ctx, 200, new { username = user, role = account is { } acc && acc.TryGetProperty("role", out var r) ? r.GetString() : null });
        }
        else if (post && path == "/api/v1/records")
        {
            var record = await ReadJsonAsync(req);
            Keep(Records, "records", record);
            await JsonAsync(ctx, 200, new { id = RecordId(record, out _) });
        }
        else if (post && path == "/api/v1/records/batch")
        {
            var body = await ReadJsonAsync(req);
            var results = new List<object>();
            foreach (var record in body.GetProperty("records").EnumerateArray())
            {
                Keep(Records, "records", record);
                var id = RecordId(record, out var duplicate);
                results.Add(new { ownHash = OwnHash(record), id, status = duplicate ? "duplicate" : "inserted" });
            }
            await JsonAsync(ctx, 200, new { results });
        }
        else if (post && (path == "/api/v1/images/batch"))
        {
            var parts = ParseMultipart(req.ContentType, await ReadBodyAsync(req));
            var recordId = parts.FirstOrDefault(p => p.Name == "record_id")?.Text ?? "0";
            var dir = Path.Combine(DataDir, "received", "images", Path.GetFileName(recordId));
            Directory.CreateDirectory(dir);
            var results = new List<object>();
            foreach (var part in parts.Where(p => p.Name == "file"))
            {
                var file = Path.Combine(dir, Path.GetFileName(part.FileName ?? "image-" + NextId()));
                File.WriteAllBytes(file, part.Data);
                Images.Enqueue(file);
                results.Add(new { url = $"/api/v1/images/{recordId}/{Path.GetFileName(file)}" });
            }
            await JsonAsync(ctx, 200, new { results });
        }
        else if (post && path == "/api/v1/telemetry/batch")
        {
            var body = await ReadJsonAsync(req);
            var results = new List<object>();
            foreach (var ev in body.GetProperty("events").EnumerateArray())
            {
                Keep(Telemetry, "telemetry", ev);
                results.Add(new { eventId = ev.GetProperty("eventId").GetString(), accepted = true });
            }
            await JsonAsync(ctx, 200, new { results });
        }
        else if (get && Route(path, "/api/v1/products/{}", out a))
        {
            await FileAsync(ctx, Data("products", a[0] + ".json"), "application/json", "product_not_found");
        }
        else if (get && Route(path, "/api/v1/products/{}/lots", out a))
        {
            if (!File.Exists(Data("products", a[0] + ".json"))) { await JsonAsync(ctx, 404, new { error = "product_not_found" }); return; }
            // Active lots only, as the terminal syncs them.
            await JsonAsync(ctx, 200, Lots(a[0]).Where(l => Status(l) == "active").ToList());
        }
        else if (get && Route(path, "/api/v1/devices/{}/products", out a))
        {
            // An unknown serial is 403, as the terminal reads it.
            var device = Data("devices", a[0] + ".json");
            if (File.Exists(device)) await FileAsync(ctx, device, "application/json");
            else await JsonAsync(ctx, 403, new { error = "device_unknown" });
        }
        else if (get && Route(path, "/api/v1/lots/{}/{}", out a))
        {
            var lot = Lots(a[0]).Cast<JsonElement?>()
                .FirstOrDefault(l => l!.Value.TryGetProperty("lotNo", out var n) && n.GetString() == a[1]);
            if (lot == null) await JsonAsync(ctx, 404, new { error = "lot_not_found" });
            else if (Status(lot.Value) == "recalled") await JsonAsync(ctx, 403, new { error = "lot_recalled" });
            else await JsonAsync(ctx, 200, lot.Value);
        }
        else if (post && path == "/api/v1/lots/validate")
        {
            var body = await ReadJsonAsync(req);
            var wanted = body.GetProperty("lotIds").EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
            var dir = Data("lots");
            var all = Directory.Exists(dir) ? Directory.GetDirectories(dir).SelectMany(d => Lots(Path.GetFileName(d))) : Enumerable.Empty<JsonElement>();
            var results = all.Where(l => wanted.Contains(l.GetProperty("id").GetInt32()))
                .Select(l => new { lotId = l.GetProperty("id").GetInt32(), status = Status(l) }).ToList();
            await JsonAsync(ctx, 200, new { results });
        }
        else if (get && path == "/api/v1/producers")
        {
            await JsonAsync(ctx, 200, ReadData("producers.json") ?? JsonSerializer.SerializeToElement(Array.Empty<object>()));
        }
        else if (get && Route(path, "/api/v1/calibration/pubkey/{}", out a))
        {
            await FileAsync(ctx, Data("producer_keys", a[0] + ".pem"), "text/plain", "producer_unknown");
        }
        else if (get && path == "/api/v1/calibration/producer-pubkey-manifest")
        {
            await FileAsync(ctx, Data("producer_key_manifest.json"), "application/json");
        }
        else if (post && Route(path, "/api/v1/readers/{}/heartbeat", out a))
        {
            await JsonAsync(ctx, 200, new { ok = true });
        }
        else if (post && Route(path, "/api/v1/readers/{}/lease", out a))
        {
            await FileAsync(ctx, Data("leases", a[0] + ".json"), "application/json", "lease_unavailable");
        }
        else if (post && path == "/api/v1/license/sync")
        {
            // Kept, then refused: this stand-in never grants detections.
            Keep(UsageSyncs, "usage_syncs", await ReadJsonAsync(req));
            await JsonAsync(ctx, 403, new { error = "license_refused" });
        }
        else if (post && path == "/api/v1/devices/register")
        {
            Keep(Registrations, "registrations", await ReadJsonAsync(req));
            await JsonAsync(ctx, 200, new { ok = true });
        }
        else if (post && path == "/api/v1/devices/activate")
        {
            await ActivateAsync(ctx);
        }
        else if (get && path == "/api/v1/algorithm-packages")
        {
            await JsonAsync(ctx, 200, ReadData("algorithm_packages.json") ?? JsonSerializer.SerializeToElement(Array.Empty<object>()));
        }
        else if (get && Route(path, "/api/v1/algorithm-packages/{}", out a))
        {
            await FileAsync(ctx, Data("algorithm_packages", a[0] + ".json"), "application/json", "package_not_found");
        }
        else
        {
            await JsonAsync(ctx, 404, new { error = "not_found" });
        }
    }

    private JsonElement? FindAccount(string username)
    {
        var accounts = ReadData("accounts.json");
        if (accounts == null) return null;
        foreach (var acc in accounts.Value.EnumerateArray())
            if (acc.GetProperty("username").GetString() == username) return acc;
        return null;
    }

    private async Task LoginAsync(HttpListenerContext ctx)
    {
        var body = await ReadJsonAsync(ctx.Request);
        var username = body.TryGetProperty("username", out var u) ? u.GetString() ?? "" : "";
        var password = body.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
        var account = FindAccount(username);
        if (account == null || account.Value.GetProperty("password").GetString() != password)
        {
            await JsonAsync(ctx, 401, new { error = "invalid_credentials" });
            return;
        }
        string token = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N");
        _tokens[token] = username;
        _refreshTokens[refreshToken] = username;
        var role = account.Value.TryGetProperty("role", out var r) ? r.GetString() : null;
        await JsonAsync(ctx, 200, new { token, refreshToken, role });
    }

    /// <summary>Codes from DIR/activation_codes.json; a code whose status is not "active" answers 400 with that status.</summary>
    private async Task ActivateAsync(HttpListenerContext ctx)
    {
        var body = await ReadJsonAsync(ctx.Request);
        var code = body.TryGetProperty("activationCode", out var c) ? c.GetString() : null;
        var entry = ReadData("activation_codes.json")?.EnumerateArray()
            .Cast<JsonElement?>().FirstOrDefault(e => e!.Value.GetProperty("code").GetString() == code);
        if (entry == null) { await JsonAsync(ctx, 400, new { error = "not_found" }); return; }
        var status = Status(entry.Value);
        if (status != "active") { await JsonAsync(ctx, 400, new { error = status }); return; }
        await JsonAsync(ctx, 200, new
        {
            deviceSerial = entry.Value.GetProperty("deviceSerial").GetString(),
            claimToken = entry.Value.TryGetProperty("claimToken", out var t) ? t.GetString() : "",
        });
    }

    private IEnumerable<JsonElement> Lots(string productId)
    {
        var dir = Data("lots", productId);
        if (!Directory.Exists(dir)) return Enumerable.Empty<JsonElement>();
        return Directory.GetFiles(dir, "*.json").OrderBy(f => f).Select(f => ReadData("lots", productId, Path.GetFileName(f))!.Value).ToList();
    }

    private static string Status(JsonElement e) =>
        e.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "active";

    private static string OwnHash(JsonElement record) =>
        record.TryGetProperty("ownHash", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString()! : "";

    /// <summary>One cloud id per ownHash: a record sent again is a duplicate with its first id.</summary>
    private string RecordId(JsonElement record, out bool duplicate)
    {
        var hash = OwnHash(record);
        if (hash.Length > 0 && _recordIdByHash.TryGetValue(hash, out var id)) { duplicate = true; return id; }
        duplicate = false;
        id = NextId();
        if (hash.Length > 0) _recordIdByHash[hash] = id;
        return id;
    }
}
