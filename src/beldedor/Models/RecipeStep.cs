/*
 * Defines a JSON-mapped recipe step and a parameter slot. A step's display name comes from its
 * action. For the white light and filter actions it also depends on whether the "value" parameter
 * reads as "1".
 */
using System.Text.Json.Serialization;
using beldedor.Resources;

namespace beldedor.Models;

/// <summary>配方步骤：Action 决定执行的动作，Params 为其参数（JSON 值或槽位代入后的字符串）。</summary>
public class RecipeStep
{
    [JsonPropertyName("step_id")] public int StepId { get; set; }
    [JsonPropertyName("step_name")] public string StepName { get; set; } = "";
    [JsonPropertyName("action")] public string Action { get; set; } = "";
    [JsonPropertyName("params")] public Dictionary<string, object?> Params { get; set; } = new();
    /// <summary>毫秒；0 表示用动作的默认超时。</summary>
    [JsonPropertyName("timeout")] public int Timeout { get; set; }

    /// <summary>无步骤名时显示的动作名称（本地化）；未知动作返回 Action 本身。</summary>
    public string GetActionDisplayName()
    {
        // Params values may be parsed JSON values or substituted strings, so the check compares
        // ToString() output. A missing key, a null value or any text other than "1" counts as off,
        // and off picks the "off" label.
        bool on = Params.TryGetValue("value", out var v) && v?.ToString() == "1";
        return Action switch
        {
            "set_white_light" => on ? Common.RecipeStep_WhiteLightOn : Common.RecipeStep_WhiteLightOff,
            "set_uv_light" => Common.RecipeStep_UvLight,
            "set_filter" => on ? Common.RecipeStep_FilterOn : Common.RecipeStep_FilterOff,
            "capture" => Common.RecipeStep_Capture,
            "delay" => Common.RecipeStep_Delay,
            "wait_state" => Common.RecipeStep_WaitState,
            "analyze" => Common.RecipeStep_Analyze,
            _ => Action,
        };
    }
}

/// <summary>配方参数槽位：步骤参数写 "${slot_id}" 引用，运行时代入用户填值或 DefaultValue。</summary>
public class ParamSlot
{
    [JsonPropertyName("slot_id")] public string SlotId { get; set; } = "";
    [JsonPropertyName("default_value")] public object? DefaultValue { get; set; }
}
