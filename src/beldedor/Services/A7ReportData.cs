/*
 * Turns a species- and locale-specific terminology JSON file, a pet and clinic profile and dot
 * analysis results into one HTML string with its data, fonts and images embedded. BuildHtml drives
 * the flow. ValidateProfile checks the input, LoadTerminology reads the JSON and
 * ValidateTerminology checks it, and BuildFinalGrades maps dot brightness to per-allergen grades
 * that optional overrides can replace. MergeInput then writes everything into the JSON node, which
 * is Base64-encoded into the template next to data URLs for fonts and images. The class holds no
 * state and reads its files under the given base directory on each call.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using beldedor.Models;
using beldedor.Resources;

namespace beldedor.Services;

/// <summary>
/// A7 报告纯数据层:terminology + profile + final_grades → 自包含 HTML(字体、封面与
/// Wordmark 以 Base64 data URL 内嵌)。无 UI;PDF 由调用方渲染本类产物。
/// </summary>
public static class A7ReportData
{
    /// <summary>
    /// Used for validation failures and for a missing terminology or template file; other errors,
    /// such as a missing font or image file, surface as the framework's own exceptions.
    /// </summary>
    public class A7ReportException : Exception
    {
        public A7ReportException(string message) : base(message) { }
    }

    /// <summary>报告 Profile 输入。</summary>
    public sealed class A7ReportInput
    {
        /// <summary>
        /// Only the field lengths and the date form are checked, later, by ValidateProfile.
        /// </summary>
        public required string PetName { get; init; }
        public required string PetDescription { get; init; }
        public required string ClinicName { get; init; }
        public required string ClinicContact { get; init; }
        public required string VeterinarianName { get; init; }
        public required string ClinicalAdvice { get; init; }
        public required string ReportDate { get; init; }   // yyyy-MM-dd
    }

    /// <summary>terminology 过敏原格数。</summary>
    public const int GradeCount = 100;

    /// <summary>界面语言 → terminology locale 键(未知语言回落 zh)。</summary>
    public static string LocaleKey(string language) => language switch
    {
        "en-US" => "en",
        "es-ES" => "es",
        "pt-BR" => "pt",
        "fr-FR" => "fr",
        "de-DE" => "de",
        "ar-SA" => "ar",
        "ja-JP" => "ja",
        _ => "zh"
    };

    /// <summary>
    /// Forms the first part of the terminology file name, so true selects feline_{locale}.json.
    /// </summary>
    public static string SpeciesKey(bool isCat) => isCat ? "feline" : "canine";

    /// <summary>Profile 字段长度上限(field.id,最大字数),
    /// 计量为 Unicode text element(grapheme)数,非 UTF-16 code unit。</summary>
    public static readonly (string Field, int Max)[] ProfileFieldLimits =
    {
        ("pet_name", 60),
        ("clinic_name", 100),
        ("clinic_contact", 80),
        ("veterinarian_name", 80),
        ("pet_description", 1000),
    };

    /// <summary>输入校验:返回超出上限的 profile 字段(按 ProfileFieldLimits 顺序);
    /// 临床建议为空或超过 1500 字符、报告日期不是 yyyy-MM-dd 时抛 A7ReportException。</summary>
    public static List<(string Field, int Max)> ValidateProfile(A7ReportInput input)
    {
        // Maps each field id to its value so the limits table drives the check; every id in
        // ProfileFieldLimits needs an entry here or the lookup throws KeyNotFoundException.
        var values = new Dictionary<string, string>
        {
            ["pet_name"] = input.PetName,
            ["clinic_name"] = input.ClinicName,
            ["clinic_contact"] = input.ClinicContact,
            ["veterinarian_name"] = input.VeterinarianName,
            ["pet_description"] = input.PetDescription,
        };
        var over = new List<(string, int)>();
        // Counting text elements makes a letter with combining marks count as one; e.g. a
        // 61-element pet name is listed as ("pet_name", 60). Overruns are collected rather than
        // thrown, so the caller can name all of them at once.
        foreach (var (field, max) in ProfileFieldLimits)
            if (new StringInfo(values[field]).LengthInTextElements > max) over.Add((field, max));
        // Unlike the profile fields, the advice is measured with string.Length and throws instead
        // of being listed; whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(input.ClinicalAdvice) || input.ClinicalAdvice.Length > 1500)
            throw new A7ReportException(Messages.A7Advice_Invalid);
        // An exact invariant-culture parse needs four-digit year, two-digit month and day, and a
        // real calendar date, so day 31 of a 30-day month fails.
        if (!DateTime.TryParseExact(input.ReportDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new A7ReportException(Messages.A7BadDate);
        return over;
    }

    /// <summary>AU → 反应等级 0-4(阈值 10/20/40/80)。</summary>
    public static int GradeFromAu(double au)
    {
        // Lower bounds are inclusive: 39.9 gives 2 and 40.0 gives 3; anything under 10, including
        // negative values and NaN (every comparison with NaN is false), gives 0.
        if (au >= 80) return 4;
        if (au >= 40) return 3;
        if (au >= 20) return 2;
        if (au >= 10) return 1;
        return 0;
    }

    /// <summary>AU = GrayMean × 2,保留一位小数。</summary>
    public static double AuOfDot(DotResult d) => Math.Round(d.GrayMean * 2.0, 1);

    /// <summary>检测点 → 等级 0-4:同 position 多点取最高 AU,按 allergens 顺序换算等级。</summary>
    public static int[] BuildFinalGrades(JsonArray allergens, AnalysisResult analysis)
    {
        // Keyed by grid label such as "C7", holding the highest AU seen for that cell.
        var positionAu = new Dictionary<string, double>();
        foreach (var d in analysis.Dots)
        {
            // Dots outside the 10×10 grid are dropped, not clamped.
            if (d.GridRow < 1 || d.GridRow > 10 || d.GridCol < 1 || d.GridCol > 10) continue;
            // Row 1..10 becomes letter A..J and the column is unpadded, matching the canonical
            // form ValidateTerminology requires; row 3, column 7 gives "C7".
            var position = $"{(char)('A' + d.GridRow - 1)}{d.GridCol}";
            // e.g. GrayMean 21.26 doubles to 42.52 and rounds to 42.5, which GradeFromAu turns
            // into grade 3.
            var au = AuOfDot(d);
            // When several dots land on one cell the brightest wins, so an extra dot can raise but
            // never lower a grade.
            positionAu[position] = positionAu.TryGetValue(position, out var old)
                ? Math.Max(old, au)
                : au;
        }
        // Slots follow allergen order, so result[i] belongs to allergens[i].
        var result = new int[GradeCount];
        for (var i = 0; i < allergens.Count; i++)
        {
            var position = allergens[i]!["position"]!.GetValue<string>();
            // An allergen whose cell has no dot gets AU 0 and so grade 0.
            result[i] = GradeFromAu(positionAu.TryGetValue(position, out var au) ? au : 0d);
        }
        return result;
    }

    /// <summary>
    /// Passes only with exactly 100 allergens at distinct canonical positions, a 55 food / 45
    /// contact split, and both presentation flags present and false. Since every position is
    /// distinct and lies in A1..J10, a passing file covers each of the 100 grid cells exactly once.
    /// </summary>
    public static void ValidateTerminology(JsonNode data)
    {
        var allergens = data["allergens"]!.AsArray();
        if (allergens.Count != GradeCount)
            throw new A7ReportException($"terminology allergens count = {allergens.Count} (expect 100)");

        var positions = new HashSet<string>();
        int food = 0, contact = 0;
        foreach (var item in allergens)
        {
            var position = item!["position"]!.GetValue<string>();
            if (!TryParsePosition(position, out var row, out var col))
                throw new A7ReportException("terminology bad position: " + position);
            // TryParsePosition 会接受 "A01" 等变体;仅规范形式(A1..J10)且不重复才通过。
            var canonical = $"{(char)('A' + row - 1)}{col}";
            // Ordinal comparison with the rebuilt label rejects padded forms such as "A01", and
            // HashSet.Add returning false catches repeats.
            if (!string.Equals(position, canonical, StringComparison.Ordinal)
                || !positions.Add(position))
                throw new A7ReportException("terminology duplicate/invalid position: " + position);
            // category 必须是已知值(food|contact)。
            var category = item["category"]!.GetValue<string>();
            switch (category)
            {
                case "food": food++; break;
                case "contact": contact++; break;
                default:
                    throw new A7ReportException("terminology bad category at " + position);
            }
        }
        // The split is checked after the loop, so a bad position or category is reported first.
        if (food != 55 || contact != 45)
            throw new A7ReportException($"terminology category split {food}/{contact} (expect 55/45)");

        // 显示契约:draft_markers_visible 与 clinical_release 必须显式为 false。
        if ((data["draft_markers_visible"]?.GetValue<bool>() ?? true)
            || (data["clinical_release"]?.GetValue<bool>() ?? true))
            throw new A7ReportException("terminology presentation contract (draft_markers_visible/clinical_release must be false)");
    }

    /// <summary>
    /// Accepts a letter A..J followed by digits forming 1..10; NumberStyles.None forbids signs and
    /// spaces, so "J10" gives row 10, column 10, while "K1", "A0", "A+1" and "A11" fail.
    /// </summary>
    private static bool TryParsePosition(string pos, out int row, out int col)
    {
        row = col = 0;
        // The length test runs first, so pos[0] and pos[1..] are never read from a string shorter
        // than two characters.
        if (pos.Length is < 2 or > 3 || pos[0] < 'A' || pos[0] > 'J') return false;
        if (!int.TryParse(pos[1..], NumberStyles.None, CultureInfo.InvariantCulture, out col)
            || col < 1 || col > 10) return false;
        row = pos[0] - 'A' + 1;
        return true;
    }

    /// <summary>terminology JSON 路径 Reports/a7/data/{canine|feline}_{locale}.json。
    /// 文件缺失或校验失败 → 抛 A7ReportException。</summary>
    public static JsonNode LoadTerminology(string baseDir, bool isCat, string localeKey)
    {
        // e.g. isCat false and localeKey "es" give Reports/a7/data/canine_es.json under baseDir.
        var path = Path.Combine(baseDir, "Reports", "a7", "data", SpeciesKey(isCat) + "_" + localeKey + ".json");
        if (!File.Exists(path))
            throw new A7ReportException("A7 terminology missing: " + path);
        // Malformed JSON throws the parser's JsonException here, not A7ReportException.
        var node = JsonNode.Parse(File.ReadAllText(path))!;
        ValidateTerminology(node);
        return node;
    }

    /// <summary>把 profile、报告日期、临床建议与最终等级写入 terminology,返回同一节点。</summary>
    public static JsonNode MergeInput(JsonNode terminology, A7ReportInput input, int[] finalGrades)
    {
        // Replaces any existing "profile" object; the node passed in is changed in place.
        terminology["profile"] = new JsonObject
        {
            ["pet_name"] = input.PetName,
            ["pet_description"] = input.PetDescription,
            ["clinic_name"] = input.ClinicName,
            ["clinic_contact"] = input.ClinicContact,
            ["veterinarian_name"] = input.VeterinarianName
        };
        terminology["report_date"] = input.ReportDate;
        terminology["clinical_advice"] = input.ClinicalAdvice;
        terminology["final_grades"] = new JsonArray(finalGrades.Select(g => (JsonNode)g).ToArray());
        return terminology;
    }

    /// <summary>最终数据 + 输入 + locale → 自包含报告 HTML。
    /// gradeOverrides 按 position 覆盖计算所得等级。</summary>
    public static string BuildHtml(string baseDir, bool isCat, string localeKey,
        A7ReportInput input, AnalysisResult analysis,
        Dictionary<string, int>? gradeOverrides = null)
    {
        // Profile checks run before any file access, so bad input fails without reading disk.
        var invalid = ValidateProfile(input);
        if (invalid.Count > 0)
            throw new A7ReportException(string.Format(CultureInfo.CurrentCulture,
                Messages.A7Field_TooLong, string.Join(", ", invalid.Select(o => o.Field))));
        var terminology = LoadTerminology(baseDir, isCat, localeKey);
        var allergens = terminology["allergens"]!.AsArray();
        var grades = BuildFinalGrades(allergens, analysis);
        // Overrides are matched by position label; labels not in the allergen list are ignored.
        if (gradeOverrides is not null)
            for (var i = 0; i < allergens.Count; i++)
                if (gradeOverrides.TryGetValue(allergens[i]!["position"]!.GetValue<string>(), out var g)) grades[i] = g;
        MergeInput(terminology, input, grades);
        terminology["locale_key"] = localeKey;
        var templatePath = Path.Combine(baseDir, "Reports", "a7", "a7-template.html");
        if (!File.Exists(templatePath))
            throw new A7ReportException("A7 template missing: " + templatePath);
        var html = File.ReadAllText(templatePath);
        var dir = Path.Combine(baseDir, "Reports", "a7");
        // zh uses cjk-sc, ja cjk-jp, ar arabic, and every other locale latin.
        var fontSlug = localeKey switch { "zh" => "cjk-sc", "ja" => "cjk-jp", "ar" => "arabic", _ => "latin" };
        // CJK fonts are OpenType and the rest TrueType, so "ja" loads fonts/cjk-jp.otf and
        // cjk-jp-bold.otf with MIME type font/otf.
        var fontExt = fontSlug.StartsWith("cjk") ? "otf" : "ttf";
        var fontMime = fontExt == "otf" ? "font/otf" : "font/ttf";
        string FontDataUrl(string name) => "data:" + fontMime + ";base64," +
            Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "fonts", name + "." + fontExt)));
        string PngDataUrl(string name) => "data:image/png;base64," +
            Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "assets", name + ".png")));
        // Relaxed escaping leaves non-ASCII text unescaped in the UTF-8 bytes, which reach the
        // template only as Base64 characters.
        var json = JsonSerializer.SerializeToUtf8Bytes(terminology, new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        // string.Replace swaps every occurrence of each placeholder; both cover images are
        // embedded whatever the species.
        html = html.Replace("__A7_REPORT_DATA_BASE64__", Convert.ToBase64String(json))
            .Replace("__A7_FONT_DATA_URL__", FontDataUrl(fontSlug))
            .Replace("__A7_BOLD_FONT_DATA_URL__", FontDataUrl(fontSlug + "-bold"))
            .Replace("__A7_WORDMARK_DATA_URL__", PngDataUrl("fenrevel-wordmark-transparent"))
            .Replace("__A7_FELINE_COVER_DATA_URL__", PngDataUrl("feline-cover-source"))
            .Replace("__A7_CANINE_COVER_DATA_URL__", PngDataUrl("canine-cover-source"));
        return html;
    }

    /// <summary>
    /// Prefers CompletedAt, then CreatedAt, and keeps the first ten characters; a missing or
    /// shorter timestamp gives "", which ValidateProfile rejects as a bad date.
    /// </summary>
    public static string ReportDateOf(TestRecord record)
    {
        var date = record.CompletedAt ?? record.CreatedAt ?? "";
        return date.Length >= 10 ? date[..10] : "";
    }
}
