/*
 * Loads the allergen map JSON once, on first use, into per-species dictionaries keyed by cell
 * label such as "A1". Helpers then use those dictionaries to name dots, build a fixed 10×10 cell
 * list and count valid mark dots. A missing or unparsable file leaves the dictionaries null, so
 * For and ForEnglish return null and ApplyNames does nothing. BuildCells and CellKey share the
 * same label scheme, so grade overrides must use keys like "C7".
 */
using System.IO;
using System.Text.Json;
using beldedor.Services;
using Serilog;

namespace beldedor.Models;

/// <summary>
/// 过敏原图谱（calibration/allergen_map.json）：按格位（如 A1）给出犬 / 猫的过敏原名。
/// </summary>
public static class AllergenMaps
{
    /// <summary>
    /// Serialises the one-time load so concurrent first callers cannot parse the file twice or read
    /// half-filled fields.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// Combined "zh (en)" names per species; they stay null if the map or that species entry is
    /// absent.
    /// </summary>
    private static Dictionary<string, string>? _cat, _dog;
    private static Dictionary<string, string>? _catEn, _dogEn;
    // 尝试过即不再重试：单次尝试、缺失/失败记一次日志。
    private static bool _loadAttempted;

    /// <summary>
    /// Checks the application directory before the data directory and returns the first path that
    /// exists, or null if neither does.
    /// </summary>
    public static string? ResolveMapPath()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "calibration", "allergen_map.json"),
            Path.Combine(AppPaths.GetBaseDataPath(), "calibration", "allergen_map.json"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>格位 → 过敏原名（自动填充兜底）；无图谱时 null。</summary>
    public static Dictionary<string, string>? For(bool isCat)
    {
        Load();
        return isCat ? _cat : _dog;
    }

    /// <summary>格位 → 英文过敏原名；无图谱时 null。</summary>
    public static Dictionary<string, string>? ForEnglish(bool isCat)
    {
        Load();
        return isCat ? _catEn : _dogEn;
    }

    private static void Load()
    {
        lock (_gate)
        {
            if (_loadAttempted) return;
            // Set before parsing, so a missing or broken file is logged once and never retried for
            // the life of the process.
            _loadAttempted = true;
            try
            {
                var path = ResolveMapPath();
                if (path == null)
                {
                    Log.Warning("allergen_map.json 未找到（calibration/ 目录），过敏原名留空降级");
                    return;
                }
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var species in doc.RootElement.EnumerateObject())
                {
                    // Keys ignore case, so "a1" and "A1" resolve to the same cell.
                    var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var namesEn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var cell in species.Value.EnumerateObject())
                    {
                        // A cell lacking either the zh or en property is skipped and gets no name.
                        if (cell.Value.TryGetProperty("zh", out var zh) && cell.Value.TryGetProperty("en", out var en))
                        {
                            names[cell.Name] = $"{zh.GetString()} ({en.GetString()})";
                            namesEn[cell.Name] = en.GetString() ?? "";
                        }
                    }
                    // Only these two top-level keys are used; any other species entry is ignored.
                    if (species.Name == "猫") { _cat = names; _catEn = namesEn; }
                    else if (species.Name == "犬") { _dog = names; _dogEn = namesEn; }
                }
                Log.Information("allergen_map.json 已加载：犬 {Dog} 项 / 猫 {Cat} 项（{Path}）",
                    _dog?.Count ?? 0, _cat?.Count ?? 0, path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "allergen_map.json 解析失败，过敏原名留空降级");
            }
        }
    }

    /// <summary>
    /// 空条检测：有效标记点（IsMark && GrayMean >= 40 && Intensity >= 0.08）不少于 15 个为有效条；
    /// 非格位结果不做检测，直接视为有效。
    /// </summary>
    public static bool IsStripValid(AnalysisResult result)
    {
        // Non-grid results skip the check. For example, 14 mark dots meeting both thresholds give
        // false, and 15 give true.
        if (!result.IsGridResult) return true;
        var c = result.Dots.Count(d => d.IsMark && d.GrayMean >= EmptyStripGrayThreshold && d.Intensity >= EmptyStripIntensityThreshold);
        return c >= 15;
    }
    public const double EmptyStripGrayThreshold = 40.0;
    /// <summary>空条检测的强度下限。</summary>
    public const double EmptyStripIntensityThreshold = 0.08;

    /// <summary>
    /// 有效标记点计数（判定条件同 IsStripValid）。
    /// </summary>
    public static int MarkCount(AnalysisResult result)
        => result.Dots.Count(d => d.IsMark && d.GrayMean >= EmptyStripGrayThreshold && d.Intensity >= EmptyStripIntensityThreshold);

    public static void ApplyNames(AnalysisResult result, bool isCat)
    {
        var map = For(isCat);
        if (map == null) return;

        foreach (var dot in result.Dots)
        {
            // Only cells in rows and columns 1 to 10 are named; dots without a map entry keep
            // their existing name.
            if (dot.GridRow >= 1 && dot.GridRow <= 10 && dot.GridCol >= 1 && dot.GridCol <= 10
                && map.TryGetValue(CellKey(dot.GridRow, dot.GridCol), out var name))
            {
                dot.AllergenName = name;
            }
        }
    }

    public static List<GridCell> BuildCells(AnalysisResult? analysis,
        Dictionary<string, int>? gradeOverrides = null)
    {
        // ToDictionary needs each in-range (row, col) once, and a repeated position throws. A null
        // analysis yields an empty lookup.
        var byPos = analysis?.Dots
            .Where(d => d.GridRow >= 1 && d.GridRow <= 10 && d.GridCol >= 1 && d.GridCol <= 10)
            .ToDictionary(d => (d.GridRow, d.GridCol))
            ?? new Dictionary<(int, int), DotResult>();

        var cells = new List<GridCell>(100);
        for (var r = 1; r <= 10; r++)
            for (var c = 1; c <= 10; c++)
            {
                // Positions with no dot get GrayMean and Radius 0, so the cell reports IsEmpty.
                byPos.TryGetValue((r, c), out var d);
                var key = CellKey(r, c);
                cells.Add(new GridCell
                {
                    Row = r, Col = c,
                    GrayMean = d?.GrayMean ?? 0,
                    Radius = d?.Radius ?? 0,
                    AllergenName = d?.AllergenName,
                    GradeOverride = gradeOverrides != null && gradeOverrides.TryGetValue(key, out var g)
                        ? g : (int?)null
                });
            }
        return cells;
    }

    /// <summary>
    /// Row 1 maps to 'A'; for example, (2, 5) gives "B5" and (10, 10) gives "J10".
    /// </summary>
    public static string CellKey(int row, int col) => $"{(char)('A' + row - 1)}{col}";
}
