using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace beldedor.Models;

/// <summary>
/// 配方数据模型，终端本地序列化。
/// 平台派生字段（ProductId / ProducerTenantId / ProductVersionSeq / RecipeParamValues /
/// RecipeData / ProducerName / CalibrationVersion）是本地状态，不参与 JSON 序列化。
/// </summary>
public class Recipe
{
    public int Id { get; set; }
    public bool IsSystem { get; set; }
    public int CreatedBy { get; set; }
    /// <summary>
    /// RecipeId is the string identifier. Id is the local integer key.
    /// </summary>
    public string RecipeId { get; set; } = "";
    public string RecipeName { get; set; } = "";
    /// <summary>平台完整 int32 产品 id。</summary>
    [JsonIgnore]
    public int ProductId { get; set; }
    /// <summary>平台完整 int32 厂商 tenant id（多厂商隔离）。</summary>
    [JsonIgnore]
    public int ProducerTenantId { get; set; }
    /// <summary>
    /// 平台定义的产品 key（e.g. "ebi-*"），产品级唯一标识，派生引擎 (Dictionary&lt;string, IEngine&gt;) 用该 key。
    /// </summary>
    public string ProductKey { get; set; } = "";
    public string AlgorithmType { get; set; } = "";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";
    /// <summary>
    /// This is the recipe's own version text. The platform's ProductVersionSeq is not serialized.
    /// </summary>
    public string Version { get; set; } = "1.0";
    /// <summary>平台产品版本序列号（单调递增）。</summary>
    [JsonIgnore]
    public int ProductVersionSeq { get; set; }
    public string CreatedAt { get; set; } = "";
    /// <summary>
    /// The collections notify on add and remove. Recipe itself does not notify, so swapping in a
    /// new collection does not refresh bound UI.
    /// </summary>
    public ObservableCollection<RecipeStep> Steps { get; set; } = new();
    public ObservableCollection<ParamSlot> ParamSlots { get; set; } = new();
    /// <summary>运维当前会话的用户填值 JSON。</summary>
    [JsonIgnore]
    public string RecipeParamValues { get; set; } = "";

    /// <summary>
    /// 平台独有 blob 字符串（模板原始数据）。终端不消费此属性。
    /// </summary>
    [JsonIgnore]
    public string RecipeData { get; set; } = "";

    /// <summary>
    /// 厂商展示名（UI 展示用）。
    /// </summary>
    [JsonIgnore]
    // 厂商展示名 = 展示型本地状态（NOT_WIRE）：UI 展示用，不在线协议传输
    public string ProducerName { get; set; } = "";

    /// <summary>
    /// 标定号（string 副本）。本地状态，非 wire 一部分。
    /// </summary>
    [JsonIgnore]
    public string CalibrationVersion { get; set; } = "";
}
