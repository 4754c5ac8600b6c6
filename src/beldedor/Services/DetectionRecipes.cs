/*
 * Turns a cached product record into a Recipe and reads or merges the per-lot detection_params
 * carried in a lot envelope payload. BuildFromProduct parses the product's recipe JSON into steps
 * and parameter slots and copies the remaining product fields. InjectDetectionParams then
 * overwrites keys of the recipe's analyze step with the lot values, while LotParamInt and
 * LotDetectionParamsJson only read those lot values and leave the recipe alone. No state is kept
 * between calls.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using beldedor.Models;

namespace beldedor.Services;

/// <summary>
/// 检测配方构建与批次参数注入（纯函数集合）。
/// 抽自 MainViewModel：与其内部状态解耦，RecipeId 由商品 Id 与版本序号派生。
/// </summary>
internal static class DetectionRecipes
{
    /// <summary>
    /// 从云端商品契约构建检测配方
    /// </summary>
    public static Recipe BuildFromProduct(CachedProduct p)
    {
        // Both collections start empty, so an absent, empty, "[]" or "{}" RecipeJson gives a
        // recipe with no steps and no slots, and no parse is attempted.
        var steps = new ObservableCollection<RecipeStep>();
        var paramSlots = new ObservableCollection<ParamSlot>();

        // 优先从结构化 JSON 字段读取（steps / param_slots）
        if (!string.IsNullOrEmpty(p.RecipeJson) && p.RecipeJson != "[]" && p.RecipeJson != "{}")
        {
            try
            {
                using var doc = JsonDocument.Parse(p.RecipeJson);
                // An array root is read as the steps list only. A root of any other kind besides
                // an object, such as a bare string or number, leaves both collections empty.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    // 向后兼容：旧格式 recipe_json 直接是 steps 数组
                    steps = new ObservableCollection<RecipeStep>(
                        JsonSerializer.Deserialize<List<RecipeStep>>(doc.RootElement) ?? new());
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Each property is optional and read on its own: an object with "steps" but no
                    // "param_slots" gives the steps and an empty slot list.
                    if (doc.RootElement.TryGetProperty("steps", out var stepsEl))
                        steps = new ObservableCollection<RecipeStep>(
                            JsonSerializer.Deserialize<List<RecipeStep>>(stepsEl) ?? new());

                    if (doc.RootElement.TryGetProperty("param_slots", out var slotsEl))
                        paramSlots = new ObservableCollection<ParamSlot>(
                            JsonSerializer.Deserialize<List<ParamSlot>>(slotsEl) ?? new());
                }
            }
            catch (Exception ex)
            {
                // 坏配方不半用：步骤与槽位一并清空，设备检测由调用方以 NO_RECIPE_STEPS 拒绝
                Serilog.Log.Warning(ex, "商品 {ProductKey} 配方 JSON 解析失败", p.ProductKey);
                steps = new ObservableCollection<RecipeStep>();
                paramSlots = new ObservableCollection<ParamSlot>();
            }
        }

        // RecipeId combines the product Id and version sequence: Id 42 with VersionSeq 3 gives
        // "product_42_v3", so each product version gets its own id.
        return new Recipe
        {
            RecipeId = $"product_{p.Id}_v{p.VersionSeq}",
            RecipeName = p.ProductName,
            ProductKey = p.ProductKey,
            AlgorithmType = p.AlgorithmType,
            Version = p.Version,
            Steps = steps,
            ParamSlots = paramSlots,
            RecipeParamValues = p.RecipeParamValues,
            ProductId = p.Id,
            ProducerTenantId = p.ProducerTenantId,
            ProducerName = p.Producer,
            ProductVersionSeq = p.VersionSeq,
            CalibrationVersion = p.CalibrationVersion,
        };
    }

    /// <summary>批次运行态 detection_params 动态注入到 analyze 步骤参数（同名键覆盖配方原值）。
    /// 非对象 DetectionParams（旧数据 / JsonValueKind.Undefined）→ 按"无注入"处理，零副作用。
    /// </summary>
    public static void InjectDetectionParams(Recipe recipe, LotEnvelopePayload payload)
    {
        if (payload.DetectionParams.ValueKind != JsonValueKind.Object) return;  // undefined/null 均无注入
        // Only the first step whose Action is exactly "analyze" receives values, and a recipe
        // without one is left unchanged. Example: step Params {threshold: 0.5} with lot params
        // {threshold: 0.7, roi: [...]} ends as {threshold: 0.7, roi: [...]}.
        var analyzeStep = recipe.Steps.FirstOrDefault(s => s.Action == "analyze");
        if (analyzeStep == null) return;
        foreach (var prop in payload.DetectionParams.EnumerateObject())
            analyzeStep.Params[prop.Name] = prop.Value.Clone();  // 深拷贝：与 envelope 的 JsonDocument 生命周期解耦
    }

    /// <summary>detection_params 的 int 取值；键缺失 / 非对象 / 非 int → fallback。
    /// 本方法只做取值+类型过滤。</summary>
    public static int LotParamInt(LotEnvelopePayload payload, string key, int fallback)
    {
        if (payload == null || payload.DetectionParams.ValueKind != JsonValueKind.Object) return fallback;
        // Only integral JSON numbers within Int32 range are returned: {"shots": 3} gives 3, while
        // 3.5, "3" or a missing key all give the fallback.
        if (payload.DetectionParams.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i))
            return i;
        return fallback;
    }

    /// <summary>批次 detection_params 的原始 JSON 文本。
    /// 字段缺失 / 非对象 → null。</summary>
    public static string? LotDetectionParamsJson(LotEnvelopePayload payload)
    {
        if (payload == null || payload.DetectionParams.ValueKind != JsonValueKind.Object) return null;
        return payload.DetectionParams.GetRawText();
    }
}
