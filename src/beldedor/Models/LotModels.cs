using System.Text.Json;
using System.Text.Json.Serialization;

namespace beldedor.Models;

/// <summary>
/// GET /api/v1/lots/{lot_no}/envelope 回应。
/// 每个批号对应一个产品版本（payload），由签名信封承载。
/// </summary>
public class LotPullResp
{
    public int Id { get; set; }
    public string LotNo { get; set; } = "";
    public string DetectionType { get; set; } = "";
    /// <summary>完整签名信封 JSON。</summary>
    public string Envelope { get; set; } = "";
    /// <summary>离线次数上限（拉取时把当时的 lot 配额 copy 到本地）。</summary>
    public int MaxOfflineUses { get; set; } = 10;
    /// <summary>离线天数上限（拉取时把当时的 lot 配额 copy 到本地）。</summary>
    public int MaxOfflineDays { get; set; } = 7;
    /// <summary>批号状态 active / pending / revoked / exhausted（服务端实时回）。</summary>
    public string Status { get; set; } = "active";
    public string? PublishedAt { get; set; }
}

/// <summary>
/// 信封内的 payload（取自 LotPullResp.Envelope 的 JSON 反序列化）。
///
/// 字段 whitelist 双向映射 AlgorithmCore engine.py _load_lot_envelope_params 的
/// _LOT_ENVELOPE_PARAM_WHITELIST。<b>别加字段</b>除非算法侧先同步 —— 否则
/// engine 会忽略多余 key 但浪费带宽。
/// </summary>
public sealed class LotEnvelopePayload
{
    /// <summary>顶层 lot 标识，与 LotPullResp.LotNo 一致。</summary>
    [JsonPropertyName("lot_no")]
    public string LotNo { get; set; } = "";

    /// <summary>产品 key（e.g. "happy-independence"）。
    /// 设备端按 (lot.product_key, session.product_key) 比对过滤，
    /// 确保产品切换的过渡窗口不会用旧产品触发检测。</summary>
    [JsonPropertyName("product_key")]
    public string ProductKey { get; set; } = "";

    /// <summary>本批号锁定的 OEM 厂商 ID。
    /// 终端绑定的厂商须等于 lot.producer_id，否则拒绝拉取与检测。
    /// 旧信封无此字段则 = 0（老 lot）。</summary>
    [JsonPropertyName("producer_id")]
    public int ProducerId { get; set; }

    /// <summary>检测类型 canonical name（CRP / CCT / CortisolCRP），与 envelope 顶层一致。
    /// _cleanup_stale_cached_params 据此判定 matching_names。</summary>
    [JsonPropertyName("detection_type")]
    public string DetectionType { get; set; } = "";

    /// <summary>每项点位 detection_params（短名 + ROI 矩形参数）。直接 dict 覆盖 _DEFAULT_PARAMS。</summary>
    [JsonPropertyName("detection_params")]
    public JsonElement DetectionParams { get; set; }

    /// <summary>标定参数（基线 / 曲线拟合 / 浓度转换）。允许 null：厂商只发检测参数不绑标定曲线。</summary>
    [JsonPropertyName("calibration")]
    public JsonElement Calibration { get; set; }

    /// <summary>信封签发时间 UTC ISO，诊断用。</summary>
    [JsonPropertyName("issued_at")]
    public string? IssuedAt { get; set; }

    /// <summary>离线次数上限。</summary>
    [JsonPropertyName("max_offline_uses")]
    public int MaxOfflineUses { get; set; } = 10;

    /// <summary>离线天数上限。</summary>
    [JsonPropertyName("max_offline_days")]
    public int MaxOfflineDays { get; set; } = 7;

    /// <summary>Set 查询: 是否包含某 param（白名单过滤用）。</summary>
    public bool HasParam(string key) =>
        DetectionParams.ValueKind == JsonValueKind.Object && DetectionParams.TryGetProperty(key, out _);

    /// <summary>
    /// The options are shared so the serializer reuses its metadata cache. Case-insensitive
    /// matching also accepts keys like "LOT_NO".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>从 payload JSON 串反序列化。失败返 null。</summary>
    public static LotEnvelopePayload? Parse(string payloadJson)
    {
        try
        {
            // Absent fields keep their initializers: producer_id 0, 10 uses and 7 days. A missing
            // detection_params makes HasParam return false. The JSON literal null returns null.
            return JsonSerializer.Deserialize<LotEnvelopePayload>(payloadJson, JsonOpts);
        }
        catch
        {
            // Every failure collapses to null: malformed JSON, a type mismatch such as a string
            // producer_id, or a null input. Callers cannot tell which one happened.
            return null;
        }
    }
}
