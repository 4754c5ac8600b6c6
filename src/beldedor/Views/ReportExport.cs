/*
 * Builds a report for one test record and writes it to a file, as a PDF when the stored analysis
 * holds a valid grid strip and as HTML otherwise. ExportToFileAsync reloads the record, resolves
 * the export options, collects the clinical advice and target path, builds the A7 HTML and prints
 * it to PDF; when the strip test fails it hands off to ExportToFile. ExportToFile picks the cat
 * template, the dog template or a generic table, then writes the HTML. Both paths skip every
 * dialog and the final file opening when OV_TEST_EXPORT_PATH is set. Both share the last export
 * folder through the "export_last_dir" config key.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Services;

namespace beldedor.Views;

public static class ReportExport
{
    /// <summary>导出对话框初始目录：上次导出目录 → 「我的文档\BeldeDor Reports」（不与系统桌面混）。</summary>
    public static string InitialExportDir(IDatabaseService db)
    {
        // A null database, a missing key or a throwing config read all fall through to the default
        // folder.
        try
        {
            var last = db?.GetConfig("export_last_dir") ?? "";
            // A remembered folder that has since been deleted is ignored rather than handed to the
            // dialog.
            if (last.Length > 0 && Directory.Exists(last)) return last;
        }
        catch { }
        var def = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BeldeDor Reports");
        // CreateDirectory does nothing if the folder already exists; it sits outside the try, so a
        // failure here reaches the caller.
        Directory.CreateDirectory(def);
        return def;
    }

    /// <summary>记住本次导出目录（成功导出后调用）。</summary>
    public static void RememberExportDir(IDatabaseService db, string filePath)
    {
        try
        {
            // GetFullPath turns a relative name into an absolute one first; for a drive root
            // GetDirectoryName gives null and nothing is saved.
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(dir) && db != null) db.SetConfig("export_last_dir", dir);
        }
        catch { }
    }

    /// <summary>
    /// Returns false when the advice prompt or the save dialog is cancelled and true once the PDF
    /// has been printed; without a valid grid strip the result of the HTML export is returned
    /// instead.
    /// </summary>
    public static async Task<bool> ExportToFileAsync(TestRecord record, ReportExportOptions options, System.Windows.Window owner)
    {
        var db = App.Services.GetRequiredService<IDatabaseService>();
        // The stored copy of the record is preferred so the report reflects its latest saved
        // fields; the passed record is used only when the lookup finds nothing.
        var current = db.GetTestRecord(record.Id) ?? record;
        options = ReportSnapshotResolver.Resolve(current, options);
        var analysis = db.GetAnalysisResult(record.Id);

        // 有有效条带数据走 PDF；否则降级即时 HTML
        if (analysis == null || !analysis.IsGridResult || !AllergenMaps.IsStripValid(analysis))
            return ExportToFile(current, options); // 降级即时 HTML

        // A7 医嘱（按受检记录分开缓存）：
        //  - 自动导出：沿用已录入的医嘱；没录过就用默认占位，绝不弹窗；
        //  - 现场导出：弹医嘱框，取消则中止导出。
        var envPath = Environment.GetEnvironmentVariable("OV_TEST_EXPORT_PATH");
        // Advice is cached per record, for example record 42 uses the key "a7_advice:42".
        var advKey = $"a7_advice:{record.Id}";
        var savedAdvice = db.GetConfig(advKey);
        string advice;
        // In automatic mode no prompt is shown: saved advice is reused if it has any non-blank
        // text, otherwise the fixed placeholder goes into the report.
        if (!string.IsNullOrEmpty(envPath))
            advice = !string.IsNullOrWhiteSpace(savedAdvice)
                ? savedAdvice!
                : "测试环境自动导出（未录入医嘱）";
        else
        {
            var win = owner ?? System.Windows.Application.Current?.MainWindow;
            // A null result from the prompt becomes an empty string, so cancelling and confirming
            // empty advice both stop the export before any save dialog.
            advice = A7AdviceWindow.ShowAdvice(win, savedAdvice ?? "") ?? "";
            if (advice.Length == 0) return false;      // 取消 → 不弹保存框、不导出
            // Stored only after a confirmed entry, so the next export of this record opens the
            // prompt prefilled with it.
            db.SetConfig(advKey, advice);
        }

        string filePath;
        if (!string.IsNullOrEmpty(envPath))
            filePath = envPath;
        else
        {
            var dlg = new SaveFileDialog
            {
                Filter = Common.SaveDialog_PdfFilter,
                FileName = "report-" + record.SampleId + ".pdf",
                // 上次导出目录 → 文档\BeldeDor Reports
                InitialDirectory = InitialExportDir(db),
                RestoreDirectory = true,
            };
            // Any dialog result other than true aborts, and in that case the folder is not
            // remembered.
            if (dlg.ShowDialog(owner) != true) return false;
            filePath = dlg.FileName;
            RememberExportDir(db, filePath); // 记住本次目录，下次导出直接沿用
        }

        // Option fields that are null become empty strings so the report data never carries nulls;
        // the report date comes from the record as reloaded from the database.
        var reportInput = new A7ReportData.A7ReportInput
        {
            PetName = options.PetName ?? "",
            PetDescription = options.PetDescription ?? "",
            ClinicName = options.HospitalName ?? "",
            ClinicContact = options.PhoneNumber ?? "",
            VeterinarianName = options.DoctorName ?? "",
            ClinicalAdvice = advice,
            ReportDate = A7ReportData.ReportDateOf(current),   // 检测日
        };
        // The UI language setting picks the report locale, which is passed to BuildHtml and also
        // logged.
        var locale = A7ReportData.LocaleKey(db.GetConfig("language"));
        // Review overrides saved for this record are passed to BuildHtml along with the analysis.
        var overrides = A7ReviewStore.OverridesOrNull(A7ReviewStore.Load(db, record.Id));
        var html = A7ReportData.BuildHtml(AppContext.BaseDirectory, options.IsCat, locale, reportInput, analysis, overrides);

        // PDF 渲染可能数秒 → 光标忙碌，避免「点了没反应」
        var prevCursor = Mouse.OverrideCursor;
        try
        {
        // The wait cursor is set inside the try so the finally restores the previous cursor even
        // when PDF printing throws.
        Mouse.OverrideCursor = Cursors.Wait;
        await A7ReportPdfService.PrintAsync(html, filePath, null, 90000);
        }
        finally
        {
            // Puts back whatever override was active before, including none.
            Mouse.OverrideCursor = prevCursor;
        }
        // Logged only after PrintAsync has completed, so a failed print leaves no success entry.
        Serilog.Log.Information("A7 报告导出成功 record={RecordId} species={Species} locale={Locale} path={Path}",
            record.Id, A7ReportData.SpeciesKey(options.IsCat), locale, filePath);

        // 非自动导出：落盘后打开文件
        if (string.IsNullOrEmpty(envPath))
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        return true;
    }

    /// <summary>导出 HTML 报告到用户选择的文件；成功返回 true 并打开文件。</summary>
    public static bool ExportToFile(TestRecord record, ReportExportOptions options)
    {
        // Used both directly and as the fallback of the PDF path, so options are resolved here
        // again against the given record.
        options = ReportSnapshotResolver.Resolve(record, options);
        var db = App.Services.GetRequiredService<IDatabaseService>();
        var analysis = db.GetAnalysisResult(record.Id);
        var concentrations = db.GetConcentrationResults(record.Id);
        var images = db.GetImagesForRecord(record.Id);

        // Built before the template choice; the cat and generic reports embed it, the dog report
        // does not use it.
        var imgTag = BuildImageTag(analysis, images);

        // 有 grid_result → 区分物种走各自模板（无数据走兜底表，不选模板）
        string html;
        // Uses the same strip test as the PDF path; a valid strip picks the cat or the dog
        // template from options.IsCat.
        if (analysis != null && analysis.IsGridResult && AllergenMaps.IsStripValid(analysis))
            html = options.IsCat
                ? BuildAllergenReport(record, analysis, imgTag)
                : BuildDogReportEn(record, analysis, options);
        else
            html = BuildGenericReport(record, analysis, concentrations, imgTag);

        var envPath = Environment.GetEnvironmentVariable("OV_TEST_EXPORT_PATH");
        string filePath;
        if (!string.IsNullOrEmpty(envPath))
            filePath = envPath;
        else
        {
            var dlg = new SaveFileDialog
            {
                Filter = Common.SaveDialog_HtmlFilter,
                FileName = "report-" + record.SampleId + ".html",
                // 上次导出目录 → 文档\BeldeDor Reports
                InitialDirectory = InitialExportDir(db),
                RestoreDirectory = true,
            };
            // Here the dialog is shown without an owner window.
            if (dlg.ShowDialog() != true) return false;
            filePath = dlg.FileName;
            RememberExportDir(db, filePath); // 记住本次目录
        }

        // UTF-8 without a byte order mark.
        File.WriteAllText(filePath, html, new UTF8Encoding(false));

        // Only in interactive mode is the saved file opened with the shell's default program.
        if (string.IsNullOrEmpty(envPath))
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        return true;
    }

    // ---------- 独立报告模板 ----------

    /// <summary>
    /// 犬版报告：读 Reports/report_dog_en.html，注入 DOG_REPORT_DATA（window 全局）+ Reports/assets 底图（base64）。
    /// 值 = 强度(平均灰度)×2；无点位时强度全 0。
    /// </summary>
    private static string BuildDogReportEn(TestRecord record, AnalysisResult analysis,
        ReportExportOptions options)
    {
        var root = AppContext.BaseDirectory;
        var tpl = Path.Combine(root, "Reports", "report_dog_en.html");
        // A missing template raises FileNotFoundException instead of producing an empty report.
        if (!File.Exists(tpl))
            throw new FileNotFoundException(string.Format(Messages.DogReport_TemplateMissing, tpl));
        var html = File.ReadAllText(tpl);

        var intensity = new Dictionary<string, double>();
        // All 100 cells are seeded with 0 so the JSON always has every key, even when no dots were
        // detected.
        for (int r = 1; r <= 10; r++) for (int c = 1; c <= 10; c++) intensity[AllergenMaps.CellKey(r, c)] = 0.0;
        // Dots outside rows and columns 1 to 10 are skipped, and a later dot for the same cell
        // overwrites an earlier one. Example: GrayMean 37.26 gives 74.52, stored as 74.5.
        foreach (var d in analysis.Dots)
            if (d.GridRow >= 1 && d.GridRow <= 10 && d.GridCol >= 1 && d.GridCol <= 10)
                intensity[AllergenMaps.CellKey(d.GridRow, d.GridCol)] = Math.Round(d.GrayMean * 2.0, 1);

        var date = record.CompletedAt ?? record.CreatedAt ?? "";
        // Only the first ten characters of the timestamp are kept.
        if (date.Length > 10) date = date[..10];
        // The encoder allowing all Unicode ranges keeps non-ASCII text such as Chinese names
        // unescaped in the JSON.
        var data = JsonSerializer.Serialize(new
        {
            petName = options.PetName ?? "", petType = options.PetDescription ?? "",
            hospital = options.HospitalName ?? "", phone = options.PhoneNumber ?? "",
            petDate = date, doctor = options.DoctorName ?? "",
            intensity,
        }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) });

        // The data script goes before the template's first script so window.DOG_REPORT_DATA
        // already exists when the template code runs.
        var scriptIdx = html.IndexOf("<script>", StringComparison.Ordinal);
        if (scriptIdx < 0)
            throw new InvalidDataException("犬版模板缺少 <script>（模板版本不符）");
        html = html.Insert(scriptIdx, "<script>window.DOG_REPORT_DATA = " + data + ";</script>\n    ");

        // 底图内嵌 base64
        var assetsDir = Path.Combine(root, "Reports", "assets");
        // Builds an inline script holding a map M from page number 1 to 7 to a PNG data URI; a
        // missing page file leaves that entry with no image bytes.
        var sb = new StringBuilder("<script>\n(function(){var M={");
        for (int p = 1; p <= 7; p++)
        {
            var fp = Path.Combine(assetsDir, $"page-{p}.png");
            // A comma goes before every entry except the first, keeping the object literal valid.
            if (p > 1) sb.Append(',');
            sb.Append($"{p}:\"data:image/png;base64,");
            if (File.Exists(fp)) sb.Append(Convert.ToBase64String(File.ReadAllBytes(fp)));
            sb.Append('"');
        }
        sb.Append("};var imgs=document.querySelectorAll('img.page-art');");
        // The regex takes the page number from each page-art image's current src, for example
        // "page-3.png" gives "3", and swaps in M[3]; the doubled backslash becomes a single one in
        // the emitted JavaScript.
        sb.Append("for(var i=0;i<imgs.length;i++){var m=(imgs[i].getAttribute('src')||'').match(/page-(\\d+)/);");
        sb.Append("if(m&&M[m[1]])imgs[i].src=M[m[1]];}})();\n</script>");
        // The script is inserted before every "</body>" found; a template without one gets no
        // embedded images.
        html = html.Replace("</body>", sb + "\n</body>");
        return html;
    }

    /// <summary>过敏原专用报告 HTML（猫版）：10×10 测量值表 + 阳性过敏原明细。</summary>
    private static string BuildAllergenReport(TestRecord record, AnalysisResult analysis, string imgTag)
    {
        AllergenMaps.ApplyNames(analysis, true);
        var cells = AllergenMaps.BuildCells(analysis, null);

        // 格位表（A-J 行 × 1-10 列）
        var sb = new StringBuilder();
        // Header row: an empty corner cell followed by columns 1 to 10.
        sb.Append("<table class=\"grid\"><tr><th class=\"axis\"></th>");
        for (int c = 1; c <= 10; c++)
            sb.Append($"<th class=\"axis\">{c}</th>");
        sb.Append("</tr>");
        for (int r = 1; r <= 10; r++)
        {
            // Row numbers map to letters: 1 gives 'A', 10 gives 'J'.
            sb.Append($"<tr><th class=\"axis\">{(char)('A' + r - 1)}</th>");
            // Each table row gets one cell per entry with that Row, in column order.
            foreach (var c in cells.Where(x => x.Row == r).OrderBy(x => x.Col))
            {
                // An empty cell gets class "gempty" and shows "-"; a grade 2 cell gets class "g2"
                // and its AU to one decimal.
                var cls = c.IsEmpty ? "gempty" : $"g{c.Grade}";
                var val = c.IsEmpty ? "-" : c.Au.ToString("F1");
                var title = $"{c.CellLabel} · {System.Net.WebUtility.HtmlEncode(c.AllergenName ?? "")} · AU {c.Au:F1} · {c.Grade}级";
                sb.Append($"<td class=\"{cls}\" title=\"{title}\">{val}</td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</table>");
        var gridHtml = sb.ToString();

        // 阳性明细（按 AU 降序）
        var positive = cells.Where(x => !x.IsEmpty && x.Grade >= 1)
            .OrderByDescending(x => x.Au).ToList();
        var posHtml = positive.Count > 0
            ? "<table class=\"positive\"><tr><th>格位</th><th>过敏原</th><th>AU</th><th>等级</th></tr>" +
              string.Join("", positive.Select(x =>
                  $"<tr><td>{x.CellLabel}</td><td>{System.Net.WebUtility.HtmlEncode(x.AllergenName ?? "")}</td>" +
                  $"<td>{x.Au:F1}</td><td>{x.Grade}</td></tr>")) +
              "</table>"
            : "<p style='color:#999'>（未检出阳性项目：全部格位 AU &lt; 10）</p>";

        // 模板外化：Reports/report_cat.html
        var root = AppContext.BaseDirectory;
        var tpl = Path.Combine(root, "Reports", "report_cat.html");
        if (!File.Exists(tpl))
            throw new FileNotFoundException(
                "报告模板缺失: " + tpl + "（安装包不完整，请重新安装）");
        // Record text is HTML-encoded before substitution, while the grid, positive list and image
        // tag are inserted as built markup.
        return File.ReadAllText(tpl)
            .Replace("{{SAMPLE_ID}}", System.Net.WebUtility.HtmlEncode(record.SampleId))
            .Replace("{{PRODUCT}}", System.Net.WebUtility.HtmlEncode(record.ProductKey))
            .Replace("{{OPERATOR}}", System.Net.WebUtility.HtmlEncode(record.OperatorName ?? ""))
            .Replace("{{STATUS}}", System.Net.WebUtility.HtmlEncode(record.StatusDisplay))
            .Replace("{{TEST_TIME}}", System.Net.WebUtility.HtmlEncode(record.CompletedAt ?? record.CreatedAt))
            .Replace("{{DOT_COUNT}}", analysis.NumDotsDetected.ToString())
            .Replace("{{POSITIVE_HTML}}", posHtml)
            .Replace("{{GRID_HTML}}", gridHtml)
            .Replace("{{IMAGE_TAG}}", imgTag)
            .Replace("{{GENERATED_AT}}", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .Replace("{{RECORD_ID}}", record.Id.ToString());
    }

    /// <summary>通用报告 HTML（无条带数据时的兜底）。</summary>
    internal static string BuildGenericReport(
        TestRecord record, AnalysisResult? analysis,
        List<ConcentrationResult> concentrations, string imgTag)
    {
        // Only entries with a concentration value become rows; the unit is HTML-encoded and
        // abnormal rows get a warning mark.
        var rows = string.Join("", concentrations
            .Where(c => c.Concentration.HasValue)
            .Select(c =>
                $"<tr><td>{c.DotIndex}</td><td>{c.GridRow}</td><td>{c.GridCol}</td>" +
                $"<td>{c.Signal:F1}</td><td>{c.Concentration:F2}</td><td>{System.Net.WebUtility.HtmlEncode(c.Unit)}</td>" +
                $"<td>{(c.IsAbnormal ? "⚠" : "")}</td></tr>"));

        // Whether the table is shown depends on the full list, so entries without any value still
        // give a table with just its header.
        var tableSection = concentrations.Count > 0
            ? $"<h2>浓度结果</h2><table><tr><th>#</th><th>行</th><th>列</th><th>信号</th><th>浓度</th><th>单位</th><th>异常</th></tr>{rows}</table>"
            : "<p style='color:#999'>（无浓度数据）</p>";

        // The $$ raw string makes single braces, as in the CSS, literal text, while double-brace
        // holes take expressions.
        return $$"""
<!DOCTYPE html>
<html lang="zh"><head><meta charset="utf-8"><title>检测报告 {{System.Net.WebUtility.HtmlEncode(record.SampleId)}}</title>
<style>
body{font-family:'Microsoft YaHei',sans-serif;margin:32px;color:#333}
h1{font-size:20px;border-bottom:2px solid #1890ff;padding-bottom:8px}
h2{font-size:15px;margin-top:24px;color:#1890ff}
table{border-collapse:collapse;width:100%;font-size:13px}
td,th{border:1px solid #ddd;padding:4px 8px;text-align:center}
th{background:#f5f5f5}
.meta{display:grid;grid-template-columns:auto auto;gap:4px 24px;font-size:13px;margin:12px 0}
.meta b{color:#666;font-weight:normal}
footer{margin-top:32px;color:#999;font-size:11px;border-top:1px solid #eee;padding-top:8px}
</style></head><body>
<h1>检 测 报 告</h1>
<div class="meta">
<b>样品编号</b><span>{{System.Net.WebUtility.HtmlEncode(record.SampleId)}}</span>
<b>产品</b><span>{{System.Net.WebUtility.HtmlEncode(record.ProductKey)}}</span>
<b>操作员</b><span>{{System.Net.WebUtility.HtmlEncode(record.OperatorName ?? "")}}</span>
<b>检测时间</b><span>{{System.Net.WebUtility.HtmlEncode(record.CompletedAt ?? record.CreatedAt)}}</span>
<b>状态</b><span>{{System.Net.WebUtility.HtmlEncode(record.StatusDisplay)}}</span>
<b>检测点数</b><span>{{analysis?.NumDotsDetected.ToString() ?? "-"}}</span>
</div>
<h2>检测照片</h2>{{imgTag}}
{{tableSection}}
<footer>BeldeDor 检测系统 · 报告生成于 {{DateTime.Now:yyyy-MM-dd HH:mm:ss}} · 本地记录 #{{record.Id}}</footer>
</body></html>
""";
    }

    /// <summary>检测照片内嵌 base64：优先分析结果图片，否则用记录的第一张图片。</summary>
    internal static string BuildImageTag(AnalysisResult? analysis, List<ImageRecord> images)
    {
        // The analysis image wins; without one the record's first image is used, and with neither
        // the tag is empty.
        var imagePath = analysis?.ImageFilePath ?? (images.Count > 0 ? images[0].FilePath : null);
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return "";
        // A failed read also yields an empty tag; the data URI is always labelled as JPEG whatever
        // the file holds.
        try
        {
            return "<img class=\"photo\" src=\"data:image/jpeg;base64," +
                   Convert.ToBase64String(File.ReadAllBytes(imagePath)) +
                   "\" style=\"max-width:100%;border:1px solid #ddd\">";
        }
        catch { return ""; }
    }
}
