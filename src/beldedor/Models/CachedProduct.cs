using System.Text.Json.Serialization;

namespace beldedor.Models;

/// <summary>
/// 平台缓存的产品（ABP Products 实体的终端读模型）。
/// 写入只走 IProductsCacheStore，UI / Engine 只读这个 DTO。
///
/// 缓存层语义：一个 ProductKey 在缓存表里只存一行（最新版本）。
/// ProducerTenantId + ProductKey 复合主键（跨 producer 用 key 隔离）。
/// VersionSeq 单调递增：UPSERT 时仅在新值 &gt; 旧值时覆盖。
/// </summary>
public class CachedProduct
{
    /// <summary>
    /// Id is the local row key. ProducerTenantId plus ProductKey identify the product, so two
    /// producers can use the same key.
    /// </summary>
    public int Id { get; set; }
    public int ProducerTenantId { get; set; }
    /// <summary>
    /// VersionSeq is kept as an int so "newer" is a numeric comparison. Version holds the same
    /// number as text.
    /// </summary>
    public int VersionSeq { get; set; }
    public string Producer { get; set; } = "";
    public string ProductKey { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string AlgorithmType { get; set; } = "";

    /// <summary>平台快照版本号（字符串化，e.g. "4"）。Recipe.ProductVersionSeq 用 int 镜像此值。</summary>
    public string Version { get; set; } = "";

    /// <summary>配方 JSON（数组，每项 = ParamSlot 序列化结果）。</summary>
    public string RecipeJson { get; set; } = "[]";

    /// <summary>标定参数 JSON（terminal 端关注的子集 = fitParams 数组）。</summary>
    [JsonPropertyName("calibration")]
    public string CalibrationJson { get; set; } = "";
    public string CalibrationId { get; set; } = "";
    public string CalibrationVersion { get; set; } = "";

    /// <summary>用户填值 JSON（运维当前会话的输入值，可空）。</summary>
    [JsonPropertyName("recipeParamValues")]
    public string RecipeParamValues { get; set; } = "";

    /// <summary>
    /// SyncedAt is parsed invariantly with RoundtripKind, so a trailing Z or offset is honoured. A
    /// value with no zone is treated as UTC by ToLocalTime. Empty or unparseable text shows "—".
    /// </summary>
    public string SyncedAt { get; set; } = "";

    /// <summary>UI 显示用：本地时区的同步时间，格式 yyyy-MM-dd HH:mm。解析失败则返回 "—"。</summary>
    public string SyncedAtDisplay =>
        DateTime.TryParse(SyncedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var d)
            ? d.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "—";
}

/// <summary>当前设备绑定的厂商信息（中心端 DeviceTerminalBinding 表的只读镜像）。</summary>
public class AuthorizedProducer
{
    public int ProducerTenantId { get; set; }
    public string ProducerName { get; set; } = "";
}
