/*
 * Stores a record's A7 grade review state as JSON in config under a per-record key, using
 * optimistic concurrency. Callers pass the revision they loaded, and ApplyRevision refuses to save
 * once the stored revision has moved on. EffectiveGrades merges the stored overrides into the
 * analysis grades by allergen position.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;

namespace beldedor.Services;

/// <summary>一条 A7 分级复核条目。</summary>
public sealed class A7Revision
{
    public string Position { get; set; } = "";
    public int OriginalGrade { get; set; }
    public int FinalGrade { get; set; }
    public string Reason { get; set; } = "";
    public string Operator { get; set; } = "";
    /// <summary>UTC round-trip "O"。</summary>
    public string Time { get; set; } = "";
}

/// <summary>记录的 A7 复核状态：版本号（每条复核 +1）、复核条目与按 position 的最终分级覆盖。</summary>
public sealed class A7ReviewState
{
    public int Revision { get; set; }
    public List<A7Revision> Revisions { get; set; } = new();
    public Dictionary<string, int> Overrides { get; set; } = new();
}

/// <summary>
/// A7 复核存取：与临床建议（a7_advice:{id}）同样存于 config，键 a7_review:{id}，值为 A7ReviewState JSON。
/// </summary>
public static class A7ReviewStore
{
    /// <summary>
    /// Example: record 42 uses the key "a7_review:42".
    /// </summary>
    private static string Key(int recordId) => $"a7_review:{recordId}";

    /// <summary>无记录时返回 Revision 0 的空状态。</summary>
    public static A7ReviewState Load(IDatabaseService db, int recordId)
    {
        var json = db.GetConfig(Key(recordId));
        // A missing or empty value, or JSON that deserializes to null, yields a fresh state with
        // Revision 0 and no overrides.
        return string.IsNullOrEmpty(json)
            ? new A7ReviewState()
            : JsonSerializer.Deserialize<A7ReviewState>(json) ?? new A7ReviewState();
    }

    /// <summary>
    /// 追加一条复核并覆盖该 position 的最终分级，版本号 +1 后落盘。
    /// expectedRevision 与当前存储版本不同（他处已改）→ 抛 A7ReportException（A7Rev_Conflict）。
    /// </summary>
    public static A7ReviewState ApplyRevision(IDatabaseService db, int recordId, string position,
        int originalGrade, int finalGrade, string reason, string worker, int expectedRevision)
    {
        var state = Load(db, recordId);
        // Example: a caller that loaded revision 2 succeeds only while the stored revision is
        // still 2. Its save makes it 3, so a second caller still holding 2 gets the conflict error
        // instead of overwriting.
        if (state.Revision != expectedRevision)
            throw new A7ReportData.A7ReportException(Messages.A7Rev_Conflict);
        state.Revisions.Add(new A7Revision
        {
            Position = position,
            OriginalGrade = originalGrade,
            FinalGrade = finalGrade,
            Reason = reason,
            Operator = worker,
            Time = DateTimeOffset.UtcNow.ToString("O"),
        });
        // The indexer replaces any earlier override for the same position, while the revision list
        // keeps every entry in order.
        state.Overrides[position] = finalGrade;
        state.Revision++;
        db.SetConfig(Key(recordId), JsonSerializer.Serialize(state));
        return state;
    }

    /// <summary>覆盖为空时返回 null（报告/网格按原始分级）。</summary>
    public static Dictionary<string, int>? OverridesOrNull(A7ReviewState state) =>
        state.Overrides.Count > 0 ? state.Overrides : null;

    /// <summary>当前有效分级：分析所得分级按 allergens 顺序，再叠加复核覆盖。</summary>
    public static int[] EffectiveGrades(JsonArray allergens, AnalysisResult analysis, A7ReviewState state)
    {
        var grades = A7ReportData.BuildFinalGrades(allergens, analysis);
        for (int i = 0; i < allergens.Count; i++)
            if (state.Overrides.TryGetValue(allergens[i]!["position"]!.GetValue<string>(), out var g)) grades[i] = g;
        return grades;
    }
}
