/*
 * Shows one stored test record. The constructor loads the record's analysis result and images
 * through the database service, then fills the info fields and the image. It then shows either a
 * dot list or, for grid results, an allergen grid that is built once the window has loaded.
 * Clicking a labelled grid cell opens a grade-revision dialog; an accepted revision is stored and
 * the grid is rebuilt from the store. The export button passes the window's patient and hospital
 * properties to ReportExport, and ReportSnapshotResolver merges a record's own snapshot values
 * with defaults.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Services;
using beldedor.Resources;

namespace beldedor.Views;

/// <summary>
/// 記録詳細ウィンドウー go-development/main.go の showDetailDialog に相当
/// beldeDorに記録した検査結果の詳細を表示
/// </summary>
public partial class RecordDetailWindow : Window
{
    /// <summary>
    /// Null when the database has no analysis for the record; in that case the dot list is shown
    /// and grid clicks do nothing.
    /// </summary>
    private readonly AnalysisResult? _analysis;
    private readonly TestRecord _record;
    /// <summary>
    /// Replaced with the stored review state on each grid build; its Revision value is what the
    /// next cell click passes to ApplyRevision.
    /// </summary>
    private A7ReviewState _review = new A7ReviewState();

    // レポート書出時に使う患者/動物病院情報
    public bool IsCatReport { get; set; } = true;
    /// <summary>
    /// Callers set these before export; ExportReport_Click reads them as they are at click time.
    /// </summary>
    public string PetName { get; set; } = "";
    public string PetDescription { get; set; } = "";
    public string HospitalName { get; set; } = "";
    public string DoctorName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";

    public RecordDetailWindow(TestRecord record)
    {
        InitializeComponent();
        _record = record;

        // DatabaseServiceから検査結果を取得して表示する
        var db = App.Services.GetRequiredService<IDatabaseService>();
        _analysis = db.GetAnalysisResult(record.Id);
        var images = db.GetImagesForRecord(record.Id);

        // タイトル + 詳細情報表示
        DetailTitleText.Text = $"{beldedor.Resources.Views.RecordDetail_Title} — {record.SampleId}";
        // ExportReport_Click reads the record back from this Tag, so the cast there depends on
        // this assignment.
        DetailTitleText.Tag = record; // 書出時に記録を取得
        Title = DetailTitleText.Text;
        InfoSampleId.Text = record.SampleId;
        InfoProduct.Text = record.ProductKey;
        InfoOperator.Text = record.OperatorName ?? "-";
        InfoCreatedAt.Text = record.CreatedAt;
        InfoStatus.Text = record.StatusDisplay;
        InfoDotCount.Text = _analysis != null ? _analysis.NumDotsDetected.ToString() : "-";

        // 解析結果の画像パスを優先し、無い場合は最初の画像レコードにフォールバックする。
        var imagePath = _analysis?.ImageFilePath;
        // Only null falls back to the first image; an empty analysis path stays empty, and the
        // check below then skips loading any image.
        if (imagePath == null)
            imagePath = images.Count > 0 ? images[0].FilePath : null;
        if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
        {
            // Any failure while decoding is swallowed and leaves the image area empty without a
            // message.
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not kept open after
                // loading.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(imagePath);
                bitmap.EndInit();
                DetailImage.Source = bitmap;
            }
            catch (Exception) { }
        }

        // グリッド結果の記録のみ 10×10 のアレルゲングリッドを表示し、それ以外は従来のドット一覧を表示する。
        if (_analysis == null || !_analysis.IsGridResult)
        {
            // 従来の一覧
            AllergenPanel.Visibility = Visibility.Collapsed;
            DetailDotsGrid.Visibility = Visibility.Visible;
            DetailDotsGrid.ItemsSource = _analysis?.Dots;
            // Returning here skips the Loaded subscription, so BuildAllergenView never runs for
            // non-grid records.
            return;
        }

        // アレルゲングリッドはウィンドウ読込後に構築する
        Loaded += (_, _) => BuildAllergenView();
    }

    /// <summary>アレルゲングリッドを構築する（修正記録を反映）</summary>
    private void BuildAllergenView()
    {
        if (_analysis == null) return;
        // Allergen names are applied for the resolved species before any cells are built from the
        // analysis.
        AllergenMaps.ApplyNames(_analysis, ResolveIsCat());

        // 保存済みの修正記録を読み込み、グリッド表示に反映する
        var db = App.Services.GetRequiredService<IDatabaseService>();
        // Reloading from the store on every build makes the grid show stored overrides, not
        // unsaved local state.
        _review = A7ReviewStore.Load(db, _record.Id);
        AllergenCells.ItemsSource = AllergenMaps.BuildCells(
            _analysis, A7ReviewStore.OverridesOrNull(_review));
        // The labels are fixed at columns 1–10 and rows A–J.
        ColLabels.ItemsSource = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };
        RowLabels.ItemsSource = new[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J" };

        // For example, 3 stored overrides give a legend showing 3 with its mark; 0 hides both the
        // mark and the text.
        var revised = _review.Overrides.Count;
        RevisedLegendText.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Messages.A7Rev_RevisedCount, revised);
        RevisedLegendMark.Visibility = RevisedLegendText.Visibility =
            revised > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>グリッドのセルをクリックしてグレードを修正する</summary>
    private void AllergenCell_Click(object sender, MouseButtonEventArgs e)
    {
        // Only a Border whose DataContext is a GridCell is handled; other senders are ignored.
        if (_analysis == null || sender is not Border { DataContext: GridCell cell })
            return;
        if (cell.CellLabel.Length == 0)
            return;  // ラベルの無いセルは修正の対象外

        // A null result means the dialog produced no revision, so nothing is stored.
        var result = A7GradeRevisionWindow.ShowRevision(
            this, cell.CellLabel, cell.AllergenName ?? "", cell.Au, cell.Grade, cell.EffectiveGrade);
        if (result == null)
            return;

        var db = App.Services.GetRequiredService<IDatabaseService>();
        // With no current user the worker name is an empty string.
        var worker = App.Services.GetRequiredService<AppSession>().CurrentUser?.Username ?? "";
        try
        {
            // Sends the cell's original grade, the chosen grade and reason, and the revision
            // number from the last load; the returned state replaces _review before the redraw.
            _review = A7ReviewStore.ApplyRevision(
                db, _record.Id, cell.CellLabel, cell.Grade,
                result.Value.Grade, result.Value.Reason, worker, _review.Revision);
            BuildAllergenView();
        }
        catch (A7ReportData.A7ReportException ex)
        {
            // エラーを表示し、最新の修正記録を読み直す
            FenrevelDialog.Show(ex.Message, Messages.A7Rev_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            // Rebuilding reloads the stored revision into _review and redraws the grid and legend
            // from it, so the next click sends the current revision.
            BuildAllergenView();
        }
    }
    /// <summary>
    /// The record's species wins: "dog" gives false even when IsCatReport is true. Any other value,
    /// including null, falls back to IsCatReport.
    /// </summary>
    private bool ResolveIsCat() => _record.Species switch
    {
        "dog" => false,
        "cat" => true,
        _ => IsCatReport,
    };

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>レポート書出ボタン：現在の患者/動物病院情報でレポートをファイルに書き出す</summary>
    private async void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        // The constructor always sets Tag to the record, so this cast matches.
        var record = (TestRecord)DetailTitleText.Tag;
        try
        {
            // The options are built directly from the window's current properties.
            await ReportExport.ExportToFileAsync(record, new ReportExportOptions
            {
                IsCat = IsCatReport,
                PetName = PetName,
                PetDescription = PetDescription,
                HospitalName = HospitalName,
                DoctorName = DoctorName,
                PhoneNumber = PhoneNumber,
            }, this);
        }
        catch (Exception ex)
        {
            // Any exception from the export is shown as a warning, with its message formatted into
            // the localized failure text.
            FenrevelDialog.Show(string.Format(Messages.Export_ReportFailed, ex.Message),
                beldedor.Resources.Views.RecordDetail_ExportReportButton, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

/// <summary>書出オプション</summary>
public class ReportExportOptions
{
    /// <summary>true=猫、false=犬</summary>
    public bool IsCat { get; set; } = true;
    /// <summary>ペット名</summary>
    public string PetName { get; set; } = "";
    public string PetDescription { get; set; } = "";
    /// <summary>病院名</summary>
    public string HospitalName { get; set; } = "";
    public string DoctorName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
}

/// <summary>書出時の患者情報を解決する。
/// 記録のスナップショットに値があればそれを優先し、空の場合は既定値を使う。</summary>
public static class ReportSnapshotResolver
{
    /// <summary>
    /// Species follows the same rule as ResolveIsCat, with prefDefaults.IsCat as the fallback. Each
    /// text field uses Pick: a PetName of "  " with a default of "Mike" gives "Mike".
    /// </summary>
    public static ReportExportOptions Resolve(TestRecord record, ReportExportOptions prefDefaults) => new()
    {
        IsCat = record.Species switch { "dog" => false, "cat" => true, _ => prefDefaults.IsCat },
        PetName = Pick(record.PetName, prefDefaults.PetName),
        PetDescription = Pick(record.PetDescription, prefDefaults.PetDescription),
        HospitalName = Pick(record.HospitalName, prefDefaults.HospitalName),
        DoctorName = Pick(record.DoctorName, prefDefaults.DoctorName),
        PhoneNumber = Pick(record.PhoneNumber, prefDefaults.PhoneNumber),
    };

    /// <summary>
    /// Null, empty or whitespace-only snapshots all count as missing; any other snapshot is
    /// returned unchanged, without trimming.
    /// </summary>
    private static string Pick(string? snapshot, string fallback)
        => string.IsNullOrWhiteSpace(snapshot) ? fallback : snapshot;
}
