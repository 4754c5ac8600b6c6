using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beldedor.Models;

/// <summary>设备标定 / 光源 / 镜头状态快照。</summary>
public class DeviceState
{
    /// <summary>
    /// Names follow the device's snake_case JSON. A missing field keeps the CLR default (false, 0),
    /// so 0 cannot be told apart from absent.
    /// </summary>
    [JsonPropertyName("ok")]           public bool        Ok          { get; set; }
    [JsonPropertyName("strip_check")]  public int         StripCheck  { get; set; }
    [JsonPropertyName("calib_ver")]    public int         CalibVer    { get; set; }
    [JsonPropertyName("white_offset")] public int         WhiteOffset { get; set; }
    /// <summary>
    /// Lights stays raw. If the field is missing, its ValueKind is Undefined and property access
    /// throws, so check ValueKind before reading.
    /// </summary>
    [JsonPropertyName("lights")]       public JsonElement Lights      { get; set; }
    [JsonPropertyName("lens")]         public int         Lens        { get; set; }
    /// <summary>
    /// Proto defaults to "" rather than null when the device omits it.
    /// </summary>
    [JsonPropertyName("proto")]        public string      Proto       { get; set; } = "";
    /// <summary>
    /// This list defaults to empty. An explicit JSON null still sets it to null.
    /// </summary>
    [JsonPropertyName("uv_offset")]    public List<int>   UvOffset    { get; set; } = new();
}

/// <summary>设备完整运行状态（嵌套结构，对应设备 /api/v0/status 响应）。</summary>
public class DeviceStatus
{
    /// <summary>状态机枚举值（舱体/具体见固件定义）。</summary>
    [JsonPropertyName("state")]      public int    State         { get; set; }

    /// <summary>人类可读状态名（如 "IDLE" / "OFFLINE"）。</summary>
    [JsonPropertyName("state_name")] public string StateName     { get; set; } = "IDLE";

    /// <summary>读卡仓是否检测到试剂条。</summary>
    [JsonPropertyName("strip_detected")]    public bool   StripDetected   { get; set; }

    /// <summary>试剂条上次插入时间（ISO 字符串；未插入则为 null）。</summary>
    [JsonPropertyName("strip_insert_time")] public string? StripInsertTime { get; set; }

    /// <summary>设备错误码（0 表示正常，非 0 表示固件报错）。</summary>
    [JsonPropertyName("error_code")]     public int     ErrorCode    { get; set; }

    /// <summary>错误描述（与 error_code 配套，UI 显示用）。</summary>
    [JsonPropertyName("error_message")]  public string? ErrorMessage { get; set; }

    /// <summary>设备固件版本号（如 "1.2.0"）。</summary>
    [JsonPropertyName("firmware_version")] public string FirmwareVersion { get; set; } = "unknown";

    /// <summary>设备 MAC 地址（IEEE 802 格式）。</summary>
    [JsonPropertyName("mac_address")]    public string? MacAddress    { get; set; }

    /// <summary>硬件附属子状态（光源功率、滤片等）。</summary>
    [JsonPropertyName("hardware")]       public HardwareStatus? Hardware { get; set; }

    /// <summary>Wi-Fi / IP 子状态。</summary>
    [JsonPropertyName("network")]        public NetworkStatus?  Network  { get; set; }
}

/// <summary>设备硬件子系统当前档位（白光 / UV 光源 / 滤片轮）。</summary>
public class HardwareStatus
{
    /// <summary>白光光源档位。</summary>
    [JsonPropertyName("white_light")] public int WhiteLight { get; set; }
    /// <summary>UV 光源档位。</summary>
    [JsonPropertyName("uv_light")]    public int UvLight    { get; set; }
    /// <summary>滤片轮位置（具体编号见固件协议）。</summary>
    [JsonPropertyName("filter")]      public int Filter     { get; set; }
}

/// <summary>设备 Wi-Fi / IP 子状态。</summary>
public class NetworkStatus
{
    /// <summary>Wi-Fi RSSI（dBm 负值，越大越强）；未连接时为 0 或 -100 量级。</summary>
    [JsonPropertyName("wifi_rssi")]   public int    WifiRssi     { get; set; }
    /// <summary>Wi-Fi 质量等级（"excellent" / "good" / "fair" / "weak" / "poor"）。</summary>
    [JsonPropertyName("wifi_quality")] public string WifiQuality { get; set; } = "";
    /// <summary>Wi-Fi SSID（已连接时才有意义）。</summary>
    [JsonPropertyName("wifi_ssid")]    public string WifiSsid    { get; set; } = "";
    /// <summary>设备 IP 地址（IPv4 文本形式）。</summary>
    [JsonPropertyName("ip_address")]   public string IpAddress   { get; set; } = "";
}

/// <summary>设备控制命令响应（进样 / 进卡后返回结果）。</summary>
public class DeviceControlResponse
{
    /// <summary>是否执行成功（协议 success 字段）。</summary>
    [JsonPropertyName("success")]    public bool Success   { get; set; }
    /// <summary>结果描述文本（协议 message 字段，UI 提示用）。</summary>
    [JsonPropertyName("message")]    public string? Message { get; set; }
    /// <summary>错误码（仅 success=false 时有意义；0 视为成功）。</summary>
    [JsonPropertyName("error_code")] public int    ErrorCode { get; set; }
}
