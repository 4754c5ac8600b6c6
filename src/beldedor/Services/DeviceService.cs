/*
 * Talks to the reader device over HTTP through an HttpTransport: status polling with connection
 * tracking, lamp and lens commands, image capture with lot headers, lease delivery, firmware info
 * and OTA upload. Request paths get an optional "v1/" prefix chosen once in the constructor from
 * the OEM profile. Write calls get the pairing token from DeviceAuthService when paired.
 * GetStatusAsync is the only place that sets IsConnected; it debounces disconnects with a failure
 * counter and, on each switch to connected, starts a background repair of the device's strip_check
 * gate. Capture, the strip_check command and that repair work together so that skipping the gate
 * works on both newer and older firmware.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Services.Transports;
using Serilog;

namespace beldedor.Services;

/// <summary>
/// ESP32-S3 设备服务
/// </summary>
public class DeviceService : IDeviceService
{
    private readonly OemProfileService _oemProfile;
    private readonly DeviceAuthService _authService;
    private readonly TelemetryService _telemetry;
    // ESP32 HTTP 服务的网络 I/O 统一经 HttpTransport
    private HttpTransport _transport;
    private string _host;
    private string _apiPrefix;
    // 连续探测失败轮数（断开去抖）
    private int _consecutiveProbeFailures;

    public string Host
    {
        get => _host;
        set
        {
            _host = value;
            _log.Information("设备地址切换为 {Host}", _host);
            // The transport is pointed at the new address as well, so calls made after a host
            // change go there.
            _transport?.UpdateHost(_host);
        }
    }

    public bool IsConnected { get; private set; }
    /// <summary>
    /// The stream is served on port 81. The string fallback applies only if the transport field is
    /// null.
    /// </summary>
    public string StreamUrl => _transport?.GetStreamUrl(81) ?? $"http://{_host}:81/stream";

    /// <summary>
    /// 设备连接状态变化事件（连接/断开时触发，用于刷新 UI）
    /// </summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>
    /// The parameterless form passes no profile, auth service, telemetry or handler. As a result no
    /// pairing token is ever appended, no telemetry is sent, and OtaToken comes from the default
    /// profile.
    /// </summary>
    public DeviceService() : this(null, null, null, null) { }
    /// <summary>参考 OemProfile 创建设备服务</summary>
    public DeviceService(OemProfileService? oemProfile, DeviceAuthService? authService = null, TelemetryService? telemetry = null)
        : this(oemProfile, authService, telemetry, null) { }

    private readonly ILogger _log = Log.ForContext<DeviceService>();

    /// <summary>
    /// 带 HttpMessageHandler 的构造：readerHttpHandler 非 null 时注入 HttpTransport（便于抓包调试）。
    /// </summary>
    public DeviceService(OemProfileService? oemProfile, DeviceAuthService? authService, TelemetryService? telemetry,
        HttpMessageHandler? readerHttpHandler)
    {
        _oemProfile = oemProfile;
        _authService = authService;
        _telemetry = telemetry;

        _host = oemProfile?.Current.NetworkDefaults.DefaultDeviceIp ?? "192.168.4.100";
        // The prefix is fixed here from the profile's cached ApiVersion, so later profile changes
        // do not reach this instance.
        _apiPrefix = GetApiPrefix();
        // A non-null handler is passed to the transport, so every request of this service goes
        // through it.
        _transport = new HttpTransport(_host, readerHttpHandler, 5);
    }

    /// <summary>设备 OTA / strip_check 口令（OEM profile security.device_ota_token）。</summary>
    private string OtaToken => (_oemProfile?.Current ?? OemProfile.CreateDefault()).Security.DeviceOtaToken;

    private string GetApiPrefix()
    {
        // 直接读取缓存的 ApiVersion，不再重复探测
        var detectedVersion = _oemProfile?.Current.DeviceIdentity.ApiVersion ?? "v0";
        // Only the exact value "v1" selects the "v1/" prefix. "v0", any other value or a missing
        // profile give bare paths such as "status".
        return detectedVersion == "v1" ? "v1/" : "";
    }

    public async Task<DeviceStatus?> GetStatusAsync()
    {
        try
        {
            // A null body is turned into an exception so that it takes the same failure and
            // debounce path as a network error.
            var json = await _transport.GetStringAsync($"{_apiPrefix}status")
                ?? throw new Exception("No response");
            var status = JsonSerializer.Deserialize<DeviceStatus>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            var wasConnected = IsConnected;
            // 探测成功：立即恢复连接并清零失败计数
            IsConnected = true;
            _consecutiveProbeFailures = 0;
            // 状态转换时触发上报
            if (!wasConnected)
            {
                // This runs only on the switch from disconnected to connected, including the very
                // first successful poll. The event, telemetry and gate repair therefore fire once
                // per connection, not once per poll.
                _log.Information("设备已连接 {Host} (MAC: {Mac})", _host, status?.MacAddress);
                _telemetry?.CaptureEvent("device.connected", new { method = "http" });
                ConnectionChanged?.Invoke(true);
                // 首次连接后异步自愈设备 strip_check 闸门
                _ = HealStripCheckGateAsync();
            }
            return status;
        }
        catch
        {
            // 断开去抖：连续 2 轮探测失败才宣布断开；单次失败仅记 Information
            _consecutiveProbeFailures++;
            // Example while connected: the first failure sets the counter to 1 and only logs; a
            // second failure in a row reaches 2 and sets IsConnected to false with the event.
            // While already disconnected, failures keep counting silently, and any success resets
            // the counter to 0.
            var wasConnected = IsConnected;
            if (wasConnected && _consecutiveProbeFailures >= 2)
            {
                IsConnected = false;
                _log.Warning("设备连接断开 {Host}", _host);
                _telemetry?.CaptureEvent("device.disconnected", new { method = "http" });
                ConnectionChanged?.Invoke(false);
            }
            else if (wasConnected)
            {
                _log.Information("设备探测失败(第 {N} 轮,去抖中不计断开) {Host}", _consecutiveProbeFailures, _host);
            }
            return null;
        }
    }

    public async Task<DeviceControlResponse?> ControlAsync(string variable, int value)
    {
        // 写调用 URL 统一经 AppendToken 携带 token
        try
        {
            var path = $"{_apiPrefix}control?var={variable}&val={value}";
            path = AppendToken(path);
            var json = await _transport.GetStringAsync(path)
                ?? throw new Exception("No response");
            return JsonSerializer.Deserialize<DeviceControlResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch
        {
            // Any failure, including a null body, returns a response with Success false. A null
            // result is still possible when the body is JSON null, and the Set wrappers below
            // treat that as false.
            return new DeviceControlResponse { Success = false, Message = "通信失败" };
        }
    }

    public async Task<bool> SetWhiteLightAsync(bool on)
    {
        var result = await ControlAsync("white_light", on ? 1 : 0);
        return result?.Success ?? false;
    }

    public async Task<bool> SetUvLightAsync(int brightness)
    {
        // Brightness is clamped to 0–100 before sending: 150 becomes 100 and -5 becomes 0.
        brightness = Math.Clamp(brightness, 0, 100);
        var result = await ControlAsync("uv_light", brightness);
        return result?.Success ?? false;
    }

    public async Task<bool> SetFilterAsync(bool on)
    {
        var result = await ControlAsync("filter", on ? 1 : 0);
        return result?.Success ?? false;
    }

    public async Task<CaptureResult?> CaptureAsync(bool skipStripGate = false)
    {
        // 旧固件不识别 check=0 时返回 409 E_NO_STRIP：
        // 退路为关闭设备闸门（SET 0）→ 拍照 → 恢复闸门（SET 1）。
        var result = await CaptureCoreAsync(skipStripGate);
        // The fallback runs only when the gate was meant to be skipped and the device still
        // refused with E_NO_STRIP. Any other error, or a success, returns the first result as is.
        if (skipStripGate && result?.ErrorKey == "E_NO_STRIP")
        {
            _log.Information("旧固件不识别 check=0（409 E_NO_STRIP）——屏蔽态走按次闸门退路：SET 0 → 拍照 → 恢复 SET 1");
            // The result of turning the gate off is not checked, and the capture is tried either
            // way. The finally block restores the gate even if that capture throws.
            await SetStripCheckAsync(false);
            try { return await CaptureCoreAsync(false); }
            finally
            {
                // 恢复未确认时告警：设备闸门可能残留为 0
                if (await SetStripCheckAsync(enabled: true) != 1)
                    _log.Warning("屏蔽态退路收尾：恢复设备闸门 SET 1 未确认（下次连接自愈会补发 1）");
            }
        }
        return result;
    }

    private async Task<CaptureResult?> CaptureCoreAsync(bool skipStripGate)
    {
        var path = $"{_apiPrefix}capture";
        // check=0 is added before the token, so AppendToken joins with "&", as in
        // "capture?check=0&token=T".
        if (skipStripGate) path += "?check=0";
        path = AppendToken(path);
        CaptureResult? result = null;
        (HttpResponseMessage? resp, string body) = await _transport.SendGetWithErrorAsync(path);
        // A null response means the transport reported a failure. Only a JSON body with a
        // non-empty "err" string yields a result (empty image, ErrorKey set); otherwise null is
        // returned, and bodies that fail to parse are ignored.
        if (resp == null)
        {
            // 拍照失败时设备可能在响应体中以 JSON 返回错误键（如 E_NO_STRIP）
            if (!string.IsNullOrEmpty(body))
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var err = doc.RootElement.TryGetProperty("err", out var e) ? e.GetString() : null;
                    if (!string.IsNullOrEmpty(err)) result = new CaptureResult(Array.Empty<byte>(), null, null, null, null, null, null, null, null, err);
                }
                catch { }
            }
            return result;
        }
        try
        {
            var imageData = await resp.Content.ReadAsByteArrayAsync();
            // 读取 Lot 标记头（缺省=非 Lot 拍照；任一字段异常不影响图像，按缺失处理）
            var deviceIdHeader = ReadHdr(resp, "X-Device-ID");
            // Numeric headers that are missing or do not parse become null instead of failing the
            // capture, so the image is still returned.
            long? readerCounter = long.TryParse(ReadHdr(resp, "X-Reader-Counter"), out var rc) ? rc : (long?)null;
            var imageHashHeader = ReadHdr(resp, "X-Image-Hash");
            long? seqNonce = long.TryParse(ReadHdr(resp, "X-Seq-Nonce"), out var sn) ? sn : (long?)null;
            var sigHeader = ReadHdr(resp, "X-Reader-Sig");
            var detectionId = ReadHdr(resp, "X-Detection-Id");
            var newDetection = ParseBoolHdr(resp, "X-New-Detection");
            // 批次内序号（X-Shot-Index）
            int? shotIndex = int.TryParse(ReadHdr(resp, "X-Shot-Index"), out var si) ? si : (int?)null;
            result = new CaptureResult(imageData, deviceIdHeader, readerCounter, imageHashHeader, seqNonce, sigHeader,
                detectionId, newDetection, shotIndex);
        }
        finally
        {
            // The response is disposed after its body and headers are read, on success and on
            // exception alike.
            resp.Dispose();
        }
        return result;
    }

    public async Task<string?> GetHeartbeatJsonAsync()
    {
        // Requested without the API prefix; the transport's null result is passed through
        // unchanged.
        return await _transport.GetStringAsync("/heartbeat");
    }

    /// <summary>交付读取器租约：
    /// <c>POST /lease?token=esp32lease&amp;seq=&lt;n&gt;&amp;maxUses=&lt;n&gt;</c> + body=签名。
    /// seq/maxUses 取自租约 JSON 载荷（解析失败时为 0）。</summary>
    public async Task DeliverReaderLeaseAsync(string leaseJson, string sig)
    {
        // Both values default to 0 and stay 0 when the lease JSON is invalid or lacks integral seq
        // or maxUses. For example, {"seq":7,"maxUses":3} gives seq=7&maxUses=3, while malformed
        // JSON gives seq=0&maxUses=0.
        long seq = 0; int maxUses = 0;
        try
        {
            using var doc = JsonDocument.Parse(leaseJson);
            if (doc.RootElement.TryGetProperty("seq", out var s) && s.TryGetInt64(out var sv)) seq = sv;
            if (doc.RootElement.TryGetProperty("maxUses", out var m) && m.TryGetInt32(out var mv)) maxUses = mv;
        }
        catch { }
        var path = $"{_apiPrefix}lease?token=esp32lease&seq={seq}&maxUses={maxUses}";
        // A null signature is sent as an empty body. Errors from the post are not caught here and
        // reach the caller.
        await _transport.PostRawAsync(path, sig ?? string.Empty);
    }

    /// <summary>安全读取响应头（缺失返回 null）</summary>
    private static string? ReadHdr(HttpResponseMessage r, string name)
    {
        if (!r.Headers.TryGetValues(name, out var vals)) return null;
        // When a header appears more than once, only its first value is used.
        return Enumerable.FirstOrDefault(vals);
    }

    /// <summary>解析布尔头：1/true/TRUE → true，其余 → false（缺失返回 null）</summary>
    private static bool? ParseBoolHdr(HttpResponseMessage r, string name)
    {
        var v = ReadHdr(r, name);
        if (v == null) return null;
        // Only "1" or "true" in any letter case count as true; values such as "yes" or "0" give
        // false.
        return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> CaptureAndSaveAsync(string filePath)
    {
        _log.Debug("拍照保存到 {FilePath}", filePath);
        // Captures with the device's strip gate active. A null result or any error key, such as
        // E_NO_STRIP, means nothing is written.
        var result = await CaptureAsync();
        if (result == null || result.ErrorKey != null) return false;

        var dir = Path.GetDirectoryName(filePath);
        // The target folder is created first, so a new nested path works. A bare file name has no
        // directory part and skips this step.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        await File.WriteAllBytesAsync(filePath, result.Jpeg);
        return true;
    }

    public async Task<bool> WaitForStripInsertedAsync(int timeoutMs = 30000, CancellationToken ct = default)
    {
        var start = DateTime.UtcNow;
        while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            // Each poll goes through GetStatusAsync, so waiting also updates IsConnected and can
            // raise ConnectionChanged. Polls run every 500 ms until the strip is seen or the
            // timeout elapses; cancelling ct throws OperationCanceledException.
            var status = await GetStatusAsync();
            if (status?.StripDetected == true) return true;
            await Task.Delay(500, ct);
        }
        return false;
    }

    public async Task<string?> GetFirmwareVersionAsync()
    {
        try
        {
            var body = await _transport.GetStringAsync($"{_apiPrefix}info");
            if (body == null) return null;
            using var doc = JsonDocument.Parse(body);
            // A missing "fw" gives null. A non-string "fw" or invalid JSON throws, and the catch
            // turns that into null.
            return doc.RootElement.TryGetProperty("fw", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>设备自报序列号（GET /info → sn）；缺失或空白返回 null。</summary>
    public async Task<string?> GetDeviceSerialAsync()
    {
        try
        {
            var body = await _transport.GetStringAsync($"{_apiPrefix}info");
            if (body == null) return null;
            using var doc = JsonDocument.Parse(body);
            var sn = doc.RootElement.TryGetProperty("sn", out var v) ? v.GetString() : null;
            // The serial is trimmed, and a blank value counts as missing.
            return string.IsNullOrWhiteSpace(sn) ? null : sn.Trim();
        }
        catch { return null; }
    }

    public async Task<bool> PushFirmwareUpdateAsync(string firmwarePath, IProgress<(int percent, int speedKBps)>? progress = null, CancellationToken ct = default)
    {
        _log.Information("开始推送固件更新 {FirmwarePath}", firmwarePath);
        try
        {
            if (!File.Exists(firmwarePath))
            {
                return false;
            }

            var firmwareLen = new FileInfo(firmwarePath).Length;
            await using var fileStream = File.OpenRead(firmwarePath);
            // 固件文件流经 ProgressStream 包装，按实际读取量回报上传进度
            using var content = new StreamContent(new ProgressStream(fileStream, firmwareLen, progress));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The length is set explicitly, so the request carries a Content-Length equal to the
            // file size while ProgressStream reports progress.
            content.Headers.ContentLength = firmwareLen;

            // OTA 传输耗时长，使用单独放宽超时（3 分钟）的客户端
            var otaPath = $"{_apiPrefix}ota?token={OtaToken}";
            // The query carries the OTA token from the OEM profile, not the pairing token. The
            // dedicated client is disposed when the upload ends.
            using var otaClient = _transport.CreateOtaClient(TimeSpan.FromMinutes(3));
            using var otaResp = await otaClient.PostAsync(otaPath, content, ct);
            _log.Information("OTA 推送响应: HTTP {Status}", (int)otaResp.StatusCode);
            return otaResp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Cancellation through ct, timeouts and I/O errors all end here, so callers get false
            // instead of an exception.
            _log.Error(ex, "OTA 推送异常");
            return false;
        }
    }

    public async Task<OtaStatus?> GetOtaStatusAsync()
    {
        try
        {
            var path = $"{_apiPrefix}update/status";
            path = AppendToken(path);
            var json = await _transport.GetStringAsync(path);
            if (json == null) return null;
            return JsonSerializer.Deserialize<OtaStatus>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// 追加认证 Token（用于写接口）
    /// </summary>
    private string AppendToken(string path)
    {
        // Without an auth service or an active pairing the path is returned as is, so the request
        // goes out without a token.
        if (_authService == null || !_authService.IsPaired) return path;
        return _authService.AppendToken(path);
    }

    // ── ESP32 命令接口（照明/色环/镜头）──────────────

    public async Task<bool> CmdLightAsync(string ch, string state, int? pwm = null, int level = 0)
    {
        var path = $"{_apiPrefix}cmd/light?ch={ch}&state={state}";
        if (pwm.HasValue) path += $"&pwm={pwm.Value}";
        // level is sent only for the "uv" channel and defaults to 0: ch "uv", state "on" and no
        // pwm give "cmd/light?ch=uv&state=on&level=0".
        if (ch == "uv") path += $"&level={level}";
        return await GetOkAsync(path);
    }

    public async Task<bool> CmdLedAsync(string color, string? mode = null)
    {
        var path = $"{_apiPrefix}cmd/led?color={color}";
        if (!string.IsNullOrEmpty(mode)) path += $"&mode={mode}";
        return await GetOkAsync(path);
    }

    public async Task<bool> CmdLensAsync(int mode)
    {
        return await GetOkAsync($"{_apiPrefix}cmd/lens?mode={mode}");
    }

    public async Task<bool> CmdLightsOffAsync()
    {
        return await GetOkAsync($"{_apiPrefix}cmd/lights_off");
    }

    public async Task<DeviceState?> GetDeviceStateAsync()
    {
        try
        {
            var json = await _transport.GetStringAsync($"{_apiPrefix}state");
            if (json == null) return null;
            // Uses the shared case-insensitive options. A failed request or bad JSON gives null.
            return JsonSerializer.Deserialize<DeviceState>(json, _jsonOpts);
        }
        catch { return null; }
    }

    /// <summary>读设备闸门现值：0/1（读失败返回 null）。</summary>
    public async Task<int?> GetStripCheckAsync()
        => (await GetDeviceStateAsync())?.StripCheck;

    /// <summary>
    /// 设置设备 strip_check 闸门（true=1 检测 / false=0 屏蔽）。
    /// 设备回复 ok=true 时返回其回报的闸门值，否则（含通信失败）返回 null。
    /// </summary>
    public async Task<int?> SetStripCheckAsync(bool enabled)
    {
        // The gate command carries the OEM OTA token directly instead of going through
        // AppendToken.
        var path = $"{_apiPrefix}cmd/strip_check?enabled={(enabled ? 1 : 0)}&token={OtaToken}";
        try
        {
            var json = await _transport.GetStringAsync(path);
            if (json == null) return null;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or false "ok" gives null. A non-boolean "ok" or a non-integer strip_check
            // throws, and the catch turns that into null.
            if (!root.TryGetProperty("ok", out var okV) || !okV.GetBoolean()) return null;
            return root.TryGetProperty("strip_check", out var v) ? v.GetInt32() : (int?)null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 连接建立时自愈设备 strip_check 闸门：读到 0 时，若固件 ≥ 0.8 视为正常（不处理），
    /// 否则恢复为 1。失败静默，下次连接再试。
    /// </summary>
    private async Task HealStripCheckGateAsync()
    {
        try
        {
            var current = await GetStripCheckAsync();
            // Only a read of exactly 0 triggers the repair; a value of 1 or a failed read (null)
            // leaves the gate alone.
            if (current == 0)
            {
                var fw = await GetFirmwareVersionAsync();
                // Firmware 0.8 or newer keeps 0: "0.9.1" skips the repair. "0.7.3", a missing
                // version, or one Version.TryParse rejects all fall through and set the gate back
                // to 1.
                if (Version.TryParse(fw, out var v) && v >= new Version(0, 8))
                {
                    _log.Information("strip_check 自愈跳过：固件 {Fw} ≥ 0.8（到位检测已随硬件移除，/state 恒 0 属正常）", fw);
                    return;
                }
                _log.Information("strip_check 自愈：设备闸门=0（旧版 App 遗留），恢复为 1——App 侧开关已改本地偏好，不再屏蔽设备闸门");
                // The reply is not checked; if this fails, the next switch to connected tries
                // again.
                await SetStripCheckAsync(true);
            }
        }
        catch
        {
        }
    }

    private async Task<bool> GetOkAsync(string path)
    {
        try
        {
            var json = await _transport.GetStringAsync(path);
            if (json == null) return false;
            using var document = JsonDocument.Parse(json);
            // Success requires an "ok" property holding the boolean true. Anything else, including
            // a failed request, gives false.
            return document.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
        }
        catch { return false; }
    }

    private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>
/// OTA 推送状态
/// </summary>
public class OtaStatus
{
    /// <summary>
    /// Maps the device's lowercase status, progress and error JSON fields. Status defaults to an
    /// empty string when absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("progress")]
    public int Progress { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }
}
