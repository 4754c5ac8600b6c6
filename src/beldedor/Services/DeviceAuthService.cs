/*
 * Keeps the pairing credentials for the reader device and resolves the device's serial number.
 * DeviceAuthService posts a pair request to the device, caches the returned token and MAC in
 * fields, and persists them under database config keys; it loads them lazily on first read.
 * DeviceService uses its AppendToken to add the token to write URLs. DeviceSerialProvider takes
 * the serial from an environment variable, else from device_serial.txt under the data path, else
 * generates and stores one. CorrectFromDevice can later replace that file with the serial the
 * device reports.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using beldedor.Interfaces;
using Serilog;

namespace beldedor.Services;

/// <summary>
/// 设备认证服务 — 管理配对和 Token
/// </summary>
public class DeviceAuthService
{
    private readonly ILogger _log = Log.ForContext<DeviceAuthService>();
    private readonly IDatabaseService _database;
    private string? _cachedToken;
    private string? _cachedMacAddress;

    public DeviceAuthService(IDatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// 当前 Token（内存缓存 / 数据库）
    /// </summary>
    public string? Token
    {
        get
        {
            // The config lookup runs only while the cache is null. Once a value is cached, later
            // database changes are not seen until PairAsync or ClearToken resets the field.
            _cachedToken ??= _database.GetConfig("device_auth_token");
            return _cachedToken;
        }
    }

    /// <summary>
    /// 当前 MAC 地址
    /// </summary>
    public string? MacAddress
    {
        get
        {
            _cachedMacAddress ??= _database.GetConfig("device_mac_address");
            return _cachedMacAddress;
        }
    }

    /// <summary>
    /// 设备序列号（ESP32S3_MAC）
    /// </summary>
    public string? DeviceSerial => !string.IsNullOrEmpty(MacAddress) ? $"ESP32S3_{MacAddress}" : null;

    /// <summary>
    /// Token 是否有效（非空即视为有效，过期由设备侧控制）
    /// </summary>
    public bool IsPaired => !string.IsNullOrEmpty(Token);

    /// <summary>
    /// 执行配对 — 请求设备生成 Token
    /// </summary>
    public async Task<bool> PairAsync(string deviceHost, string deviceName = "BeldeDor-001")
    {
        _log.Information("开始设备配对 {Host}", deviceHost);
        try
        {
            // Each pairing uses a fresh client with a 10-second timeout, separate from
            // DeviceService's transport. The pair endpoint is always under v1/, whatever API
            // version was detected.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.BaseAddress = new Uri($"http://{deviceHost}/");

            var payload = new { device_name = deviceName };
            var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json"
            );

            var pairResp = await client.PostAsync("v1/auth/pair", content);
            pairResp.EnsureSuccessStatusCode();

            var body = await pairResp.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<PairResponse>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Pairing counts as successful only with Success true and a non-empty token. A missing
            // MAC is stored as an empty string, which makes DeviceSerial null.
            if (result?.Success == true && !string.IsNullOrEmpty(result.Token))
            {
                _cachedToken = result.Token;
                _cachedMacAddress = result.MacAddress;

                _database.SetConfig("device_auth_token", result.Token);
                _database.SetConfig("device_mac_address", result.MacAddress ?? "");

                _log.Information("设备配对成功, MAC: {Mac}, Serial: {Serial}", result.MacAddress, DeviceSerial);
                return true;
            }

            _log.Warning("设备配对响应无效: {Json}", body);
            return false;
        }
        catch (Exception ex)
        {
            // Network errors, a non-success HTTP status (through EnsureSuccessStatusCode) and
            // malformed JSON all end here and report false. Any earlier cached token stays
            // untouched, because the fields are assigned only on success.
            _log.Error(ex, "设备配对失败 {Host}", deviceHost);
            return false;
        }
    }

    /// <summary>
    /// 获取当前 Token（用于构建请求参数）
    /// </summary>
    public string GetTokenParam()
    {
        return IsPaired ? $"?token={Token}" : "";
    }

    /// <summary>
    /// 追加 token 到现有 query 字符串
    /// </summary>
    public string AppendToken(string existingQuery)
    {
        // In effect the token is joined with "?" when the query has no "?" yet and with "&"
        // otherwise: "status" becomes "status?token=T" and "capture?check=0" becomes
        // "capture?check=0&token=T". When unpaired, the input is returned unchanged.
        if (!IsPaired) return existingQuery;
        var joiner = string.IsNullOrEmpty(existingQuery) || existingQuery.Contains('?') ? "&" : "?";
        if (!existingQuery.Contains("?")) joiner = "?";
        return existingQuery + joiner + $"token={Token}";
    }

    /// <summary>
    /// 清除 Token
    /// </summary>
    public void ClearToken()
    {
        _cachedToken = null;
        _cachedMacAddress = null;
        // Empty strings are written instead of removing the keys. If the database then returns
        // that empty string, IsPaired reports unpaired.
        _database.SetConfig("device_auth_token", "");
        _database.SetConfig("device_mac_address", "");
        _log.Information("设备 Token 已清除");
    }

    private class PairResponse
    {
        public bool Success { get; set; }
        public string? Token { get; set; }
        public string? MacAddress { get; set; }
    }
}

/// <summary>
/// 设备序列号来源。
/// 优先级：OV_DEVICE_SERIAL 环境变量 → 数据目录下 device_serial.txt →
/// 自动生成并落盘到 device_serial.txt。
/// </summary>
public class DeviceSerialProvider : IDeviceSerialProvider
{
    private readonly string _baseDataPath;
    public DeviceSerialProvider(string baseDataPath) => _baseDataPath = baseDataPath;

    /// <summary>
    /// Resolved on every read, so the environment variable and the file are checked again each time
    /// rather than cached.
    /// </summary>
    public string Serial => Resolve(_baseDataPath);

    internal static string Resolve(string baseDataPath)
    {
        // 1) 测试/运维注入（OV_DEVICE_SERIAL）
        var env = Environment.GetEnvironmentVariable("OV_DEVICE_SERIAL");
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

        // 2) 兼容：已写入的设备序列号文件
        var file = Path.Combine(baseDataPath, "device_serial.txt");
        if (File.Exists(file)) return File.ReadAllText(file).Trim();

        // 3) 自动生成并持久化（首次冷启无文件）
        var generated = "DEV-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllText(file, generated);
        return generated;
    }

    /// <summary>
    /// 以设备 /info 自报的序列号（OV- 开头）为准，写入 device_serial.txt。
    /// 环境变量 OV_DEVICE_SERIAL 已设置时不覆盖；已同值不写盘。
    /// 返回是否发生了改写。
    /// </summary>
    internal static bool CorrectFromDevice(string baseDataPath, string? deviceSerial)
    {
        if (string.IsNullOrWhiteSpace(deviceSerial)) return false;
        if (!deviceSerial.StartsWith("OV-", StringComparison.OrdinalIgnoreCase)) return false; // 格式非法→不覆盖
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OV_DEVICE_SERIAL"))) return false; // 环境注入优先：永不覆盖（Resolve 步骤 1）

        var file = Path.Combine(baseDataPath, "device_serial.txt");
        var existing = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        // The comparison ignores case, so a file holding the same serial in a different case is
        // not rewritten.
        if (string.Equals(existing, deviceSerial, StringComparison.OrdinalIgnoreCase)) return false;

        File.WriteAllText(file, deviceSerial);
        Log.Information("设备身份归位：device_serial.txt {Old} -> {New}（以设备烧录序列号为准）", existing, deviceSerial);
        return true;
    }
}
