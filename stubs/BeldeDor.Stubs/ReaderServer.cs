// Stand-in for the strip reader (the device's HTTP API that DeviceService, HttpTransport,
// MdnsDiscoveryService and FirmwareUpdateService call): a plain device keeping its state (control
// values, lights, lens, counter, OTA image) in memory and serving the JPEG file it was given as
// the captured frame, with the X-* headers the client reads. Paths answer with and without the
// "v1/" prefix. No MJPEG stream (:81).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using BeldeDor.Abstractions.Security;

namespace BeldeDor.Stubs;

public sealed class ReaderServer : StubHttpServer
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly DateTime _bootedAt = DateTime.UtcNow;
    private readonly object _gate = new();
    private string? _detectionId;
    private int _shotIndex;

    /// <summary>The JPEG served by capture (read at each capture).</summary>
    public string ImagePath { get; set; }
    public string Serial { get; }
    public string Firmware { get; set; }
    public long Counter { get; private set; }
    public int WhiteLight { get; private set; }
    public int UvLight { get; private set; }
    public int Filter { get; private set; }
    public Dictionary<string, Dictionary<string, object?>> Lights { get; } = new();
    public int Lens { get; private set; }
    public byte[]? OtaImage { get; private set; }

    public ReaderServer(string imagePath, string url = "http://127.0.42.1:80/", string serial = "OV-STUB-0001", string firmware = "0.9.0")
        : base(url)
    {
        ImagePath = imagePath;
        Serial = serial;
        Firmware = firmware;
    }

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath.Trim('/');
        if (path.StartsWith("v1/")) path = path[3..];
        var q = req.QueryString;
        int Int(string name) => int.TryParse(q[name], out var v) ? v : 0;

        switch (req.HttpMethod, path)
        {
            case ("GET", "info"):
                await JsonAsync(ctx, 200, new { device_id = Serial, sn = Serial, fw = Firmware, model = "ESP-S3-READER", proto = "v1" });
                break;
            case ("GET", "status"):
                await JsonAsync(ctx, 200, new
                {
                    state = 0, state_name = "IDLE", strip_detected = true, error_code = 0,
                    firmware_version = Firmware, mac_address = "02:00:00:00:00:01",
                    hardware = new { white_light = WhiteLight, uv_light = UvLight, filter = Filter },
                    network = new { ip_address = req.LocalEndPoint.Address.ToString() },
                });
                break;
            case ("GET", "control"):
                var val = Int("val");
                switch (q["var"])
                {
                    case "white_light": WhiteLight = val; break;
                    case "uv_light": UvLight = val; break;
                    case "filter": Filter = val; break;
                    default: await JsonAsync(ctx, 200, new { success = false, message = "unknown var", error_code = 1 }); return;
                }
                await JsonAsync(ctx, 200, new { success = true, message = "ok", error_code = 0 });
                break;
            case ("GET", "capture"):
                await CaptureAsync(ctx);
                break;
            case ("GET", "state"):
                await JsonAsync(ctx, 200, new { ok = true, strip_check = 1, calib_ver = 0, white_offset = 0, lights = Lights, lens = Lens, proto = "v1", uv_offset = Array.Empty<int>() });
                break;
            case ("GET", "cmd/light"):
                lock (_gate) Lights[q["ch"] ?? ""] = new() { ["state"] = q["state"], ["pwm"] = q["pwm"] == null ? null : Int("pwm"), ["level"] = Int("level") };
                await JsonAsync(ctx, 200, new { ok = true });
                break;
            case ("GET", "cmd/led"):
                await JsonAsync(ctx, 200, new { ok = true });
                break;
            case ("GET", "cmd/lens"):
                Lens = Int("mode");
                await JsonAsync(ctx, 200, new { ok = true });
                break;
            case ("GET", "cmd/lights_off"):
                lock (_gate) Lights.Clear();
                WhiteLight = UvLight = 0;
                await JsonAsync(ctx, 200, new { ok = true });
                break;
            case ("GET", "heartbeat"):
                await JsonAsync(ctx, 200, new { device_id = Serial, sn = Serial, fw = Firmware, counter = Counter, strip_check = 1, uptime_s = (long)(DateTime.UtcNow - _bootedAt).TotalSeconds });
                break;
            case ("POST", "lease"):
                await JsonAsync(ctx, 200, new { ok = true });
                break;
            case ("POST", "ota"):
                OtaImage = await ReadBodyAsync(req);
                await JsonAsync(ctx, 200, new { ok = true, size = OtaImage.Length });
                break;
            default:
                await JsonAsync(ctx, 404, new { err = "E_NOT_FOUND" });
                break;
        }
    }

    private async Task CaptureAsync(HttpListenerContext ctx)
    {
        if (!File.Exists(ImagePath))
        {
            await JsonAsync(ctx, 500, new { err = "E_CAMERA" });
            return;
        }
        var jpeg = await File.ReadAllBytesAsync(ImagePath);
        long counter, nonce = RandomNumberGenerator.GetInt32(int.MaxValue);
        bool newDetection;
        string detectionId;
        int shot;
        lock (_gate)
        {
            counter = ++Counter;
            newDetection = _detectionId == null;
            if (newDetection) { _detectionId = Guid.NewGuid().ToString("N"); _shotIndex = 0; }
            detectionId = _detectionId!;
            shot = ++_shotIndex;
        }
        var hash = Convert.ToHexString(SHA256.HashData(jpeg)).ToLowerInvariant();
        var h = ctx.Response.Headers;
        h["X-Device-ID"] = Serial;
        h["X-Reader-Counter"] = counter.ToString();
        h["X-Image-Hash"] = hash;
        h["X-Seq-Nonce"] = nonce.ToString();
        h["X-Reader-Sig"] = ReaderSignatureVerifier.Sign(_key, Serial, counter, hash, nonce);
        h["X-Detection-Id"] = detectionId;
        h["X-New-Detection"] = newDetection ? "1" : "0";
        h["X-Shot-Index"] = shot.ToString();
        await BytesAsync(ctx, 200, jpeg, "image/jpeg");
    }
}
