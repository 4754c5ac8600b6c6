using System.Net;
using System.Text.Json;

namespace beldedor.Models;

/// <summary>
/// 设备端 /api/v0/compat-check 与 core GET /api/system/compat_check 两级都返回这套字段。
/// 解析逻辑也复用此类。
/// </summary>
public class CompatCheckResult
{
    /// <summary>
    /// The default is CheckFailed, so every early return from Decode (non-200, no body, no status
    /// field) reports failure rather than support.
    /// </summary>
    public CompatOutcome Outcome { get; set; } = CompatOutcome.CheckFailed;
    public string MinSupported { get; set; } = "";
    public string LatestKnown { get; set; } = "";
    public string Message { get; set; } = "";

    /// <summary>仅当 status 为 OK 且 body 带 status 字段时解析；否则视为检查失败。</summary>
    public static CompatCheckResult Decode(HttpStatusCode? status, JsonDocument? json)
    {
        var result = new CompatCheckResult();
        if (status != HttpStatusCode.OK || json == null
            || !json.RootElement.TryGetProperty("status", out var st))
            return result;

        // GetString returns null for a JSON null, which becomes "". A number or object here makes
        // GetString throw.
        result.MinSupported = json.RootElement.TryGetProperty("min_supported", out var min) ? min.GetString() ?? "" : "";
        result.LatestKnown = json.RootElement.TryGetProperty("latest_known", out var lt) ? lt.GetString() ?? "" : "";
        result.Message = json.RootElement.TryGetProperty("message", out var msg) ? msg.GetString() ?? "" : "";
        // Only the exact string "unsupported" maps to Unsupported. Any other status text,
        // including other casings, counts as Ok.
        result.Outcome = st.GetString() == "unsupported"
            ? CompatOutcome.Unsupported
            : CompatOutcome.Ok;
        return result;
    }
}
