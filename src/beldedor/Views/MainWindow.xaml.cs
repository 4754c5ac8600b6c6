/*
 * Code-behind for the main window. It resolves MainViewModel from App.Services, makes it the
 * DataContext and forwards control events to it, including radio choices, password text, tab
 * navigation and allergen grade revisions. It builds the 10-column allergen result grid in code,
 * with styles driven by each cell's grade, and rebuilds those styles when the IsCat theme flag
 * changes. Window_Loaded loads data, restores the records-grid column widths, auto-connects the
 * device and then starts a 5-second status timer. OnClosed saves the widths and stops the timers.
 * Settings are read and written through IDatabaseService under the keys "language" and
 * "records_col_widths".
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using beldedor.Interfaces;
using beldedor.ViewModels;
using System.ComponentModel;
using Serilog;

namespace beldedor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolved once in the constructor, after InitializeComponent. Handlers that can fire during
    /// InitializeComponent check it for null.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Created in Window_Loaded and null until then. OnClosed stops it with ?. so closing before
    /// Loaded does not throw.
    /// </summary>
    private DispatcherTimer? _statusTimer;
    /// <summary>
    /// Stays false until InitUiLanguageComboBox has set the items and the initial selection.
    /// </summary>
    private bool _langInitialized = false;
    /// <summary>
    /// Makes InitPasswordBoxes copy the stored cloud password into the PasswordBox only once, even
    /// if Loaded is raised again.
    /// </summary>
    private bool _pwInitialized = false;

    public MainWindow()
    {
        InitializeComponent();
        // Columns are built before DataContext is set. Their bindings are relative to each row
        // item, so they do not need the view model.
        BuildAllergenResultColumns();
        _vm = App.Services.GetRequiredService<MainViewModel>();
        DataContext = _vm;
        beldedor.Themes.FenrevelTheme.Apply(_vm.IsCat);
        // Grade colours are read from the theme only when the column styles are built. A theme
        // switch must therefore apply the theme and then rebuild the styles, or the grid keeps the
        // old palette.
        _vm.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(_vm.IsCat))
            {
                Log.Information("MW IsCat changed → {IsCat} tid={Tid}", _vm.IsCat, Environment.CurrentManagedThreadId);
                beldedor.Themes.FenrevelTheme.Apply(_vm.IsCat);
                RefreshAllergenGradeColors();
            }
        };
        // Starts on the General section, so only SetCardGeneral is visible at first.
        ApplySettingsSection("SetNavGeneral");
        // The selection made inside this call is ignored by ApplyUiLanguageChoice because
        // _langInitialized is still false.
        InitUiLanguageComboBox();
        // 检验页默认数值模式
        SegAllergenAu.IsChecked = true;
    }

    private void SettingsNavItem_Checked(object sender, RoutedEventArgs e)
    {
        // The radio button's x:Name is the key into SettingsSectionCards. A name that is not a key
        // leaves the cards unchanged.
        if (sender is RadioButton rb)
            ApplySettingsSection(rb.Name);
    }

    /// <summary>每个左侧条目管辖的一组内容卡（可重用，复合页如开发者管理含两组卡）。</summary>
    private static readonly Dictionary<string, string[]> SettingsSectionCards = new()
    {
        ["SetNavGeneral"] = ["SetCardGeneral"],
        ["SetNavDev"] = ["SetCardDev", "SetCardNetwork"],
        ["SetNavCloud"] = ["SetCardCloud"],
        ["SetNavAlgo"] = ["SetCardAlgo"],
        ["SetNavQuota"] = ["SetCardQuota"],
        ["SetNavStore"] = ["SetCardStore"],
        ["SetNavVer"] = ["SetCardVer"],
        ["SetNavAccount"] = ["SetCardAccount"],
    };

    /// <summary>左侧条目 → 右侧内容区切换。</summary>
    private void ApplySettingsSection(string navName)
    {
        if (SetCardGeneral is null || SetCardVer is null) return;  // InitializeComponent 期间早触发
        // An unknown nav name returns here without hiding anything.
        if (!SettingsSectionCards.TryGetValue(navName, out var visibleCards)) return;
        var visibleSet = new HashSet<string>(visibleCards);
        // Every card of every section is visited, so all cards outside the chosen set are
        // collapsed. For example, SetNavDev shows SetCardDev and SetCardNetwork and collapses the
        // other seven.
        foreach (var id in SettingsSectionCards.Values.SelectMany(ids => ids))
        {
            // A name not found in the window's namescope is skipped.
            if (FindName(id) is UIElement card)
                card.Visibility = visibleSet.Contains(id) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void RbLocal_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can be raised while InitializeComponent applies XAML defaults, before _vm is
        // assigned, hence the null check.
        if (_vm != null) _vm.IsLocalImage = true;
    }

    private void RbLocal_Unchecked(object sender, RoutedEventArgs e) { }

    private void RbDevice_Checked(object sender, RoutedEventArgs e)
    {
        // Also reached from Window_Loaded, which checks RbDevice; this writes back the same false
        // value it just read.
        if (_vm != null) _vm.IsLocalImage = false;
    }

    // ---- 界面语言选择 ----

    private void CbUiLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedValue 为语言代码
        if (CbUiLanguage.SelectedValue is string code)
            ApplyUiLanguageChoice(code);
    }

    private void ApplyUiLanguageChoice(string language)
    {
        // Setting ItemsSource and SelectedIndex in InitUiLanguageComboBox raises SelectionChanged.
        // This flag stops that startup selection from being saved or prompting for a restart.
        if (!_langInitialized) return;
        var db = App.Services.GetRequiredService<IDatabaseService>();
        // When the stored code already equals the selection, nothing is saved and no prompt is
        // shown.
        if (db.GetConfig("language") == language) return;
        // 直接落盘（用户已在控件上明确选择），仅相同值早退的防死循环守卫保留
        db.SetConfig("language", language);
        Log.Information("UI 语言切换已保存: {Language}（重启后生效）", language);
        if (FenrevelDialog.Show(this, beldedor.Resources.Messages.Language_SwitchSaved,
                beldedor.Resources.Messages.Caption_Info,
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            // On Yes, the same executable is started through the shell and the current application
            // shuts down, so the new language is applied by the fresh process.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
    }

    private void InitUiLanguageComboBox()
    {
        var db = App.Services.GetRequiredService<IDatabaseService>();
        // With no stored code, the OS UI culture name (for example "en-US") is the value to match.
        string current = db.GetConfig("language") ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
        // 列表来自 CultureResolver.UiLanguages，按当前语言定位选中项
        CbUiLanguage.ItemsSource = beldedor.Services.CultureResolver.UiLanguages;
        // Matching is an exact string comparison on Culture. If no entry matches, index 0 is
        // selected.
        int idx = Array.FindIndex(beldedor.Services.CultureResolver.UiLanguages,
            l => l.Culture == current);
        CbUiLanguage.SelectedIndex = idx >= 0 ? idx : 0;
        // Set last, so the SelectionChanged events raised by the two assignments above are
        // ignored.
        _langInitialized = true;
    }

    private void CloudPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password is not a bindable property, so the text is pushed to the view model
        // by hand. Setting Password in InitPasswordBoxes also lands here and writes the same value
        // back.
        if (_vm != null) _vm.CloudPassword = CloudPasswordBox.Password;
    }

    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vm != null) _vm.NewPassword = NewPasswordBox.Password;
    }

    private void InitPasswordBoxes()
    {
        // The flag is set before the copy, so a second call is a no-op even if the copy raises
        // events.
        if (_pwInitialized) return;
        _pwInitialized = true;
        if (!string.IsNullOrEmpty(_vm.CloudPassword))
            CloudPasswordBox.Password = _vm.CloudPassword;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs first; the password, radio and column-width steps below read state after this load.
        _vm.LoadInitialData();
        InitPasswordBoxes();
        RestoreRecordsColumnWidths();
        // Only the device case needs setting here. Checking RbDevice raises RbDevice_Checked.
        if (!_vm.IsLocalImage)
            RbDevice.IsChecked = true;
        // Awaited, so old-file cleanup and the status timer start only after auto-connect
        // finishes.
        await _vm.AutoConnectDeviceAsync();
        _vm.CleanupService.Cleanup();

        // Every 5 seconds on the UI thread, the tick awaits RefreshStatusAsync. Stopped in
        // OnClosed.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _statusTimer.Tick += async (s, args) => await _vm.RefreshStatusAsync();
        _statusTimer.Start();
    }

    /// <summary>导出当前检验记录为 CSV（Excel 友好 UTF-8 BOM 编码，含浓度统计）。</summary>
    private void ExportRecordsCsv_Click(object sender, RoutedEventArgs e)
    {
        var db = App.Services.GetRequiredService<IDatabaseService>();
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"records-{DateTime.Now:yyyyMMddHHmm}.csv",
            InitialDirectory = ReportExport.InitialExportDir(db),
            RestoreDirectory = true
        };
        // Cancelling the dialog exports nothing and remembers no folder.
        if (dialog.ShowDialog() != true) return;

        // The folder is remembered as soon as a path is chosen, even if the write below fails.
        ReportExport.RememberExportDir(db, dialog.FileName);
        var sb = new StringBuilder();
        // The header's eleven names must stay in the same order as the eleven values joined below.
        sb.AppendLine("sample_id,product,test_type,operator,created_at,completed_at,status,error,conc_points,conc_mean,unit");
        foreach (var r in _vm.AllRecords)
        {
            // One database query per record. Only results with a concentration value count toward
            // the point count and the mean.
            var concs = db.GetConcentrationResults(r.Id).Where(c => c.Concentration.HasValue).ToList();
            // The mean uses two decimals in the current culture, e.g. 1.0 and 2.5 give "1.75".
            // Quoting by Csv keeps a decimal comma inside one field.
            string mean = concs.Count > 0 ? concs.Average(c => c.Concentration!.Value).ToString("F2") : "";
            // The unit is taken from the first counted result only. With no counted results, both
            // mean and unit are empty.
            string unit = concs.Count > 0 ? concs[0].Unit : "";
            // Every value except the integer point count is quoted.
            sb.AppendLine(string.Join(",", new[]
            {
                Csv(r.SampleId), Csv(r.ProductKey), Csv(r.RecipeId ?? ""), Csv(r.OperatorName ?? ""),
                Csv(r.CreatedAt), Csv(r.CompletedAt ?? ""), Csv(r.StatusDisplay), Csv(r.ErrorDisplay ?? ""),
                concs.Count.ToString(), Csv(mean), Csv(unit)
            }));
        }
        try
        {
            // UTF8Encoding(true) writes a byte-order mark, which lets Excel detect UTF-8.
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            // A file held open by another program or a folder without write access ends here.
            FenrevelDialog.Show(ex.Message, beldedor.Resources.Views.MainWindow_ExportCsvButton,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reached only after a successful write. The records list is then reloaded and the file is
        // opened with the shell's default handler for .csv.
        _vm.Records.LoadRecords();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }

    /// <summary>
    /// Always wraps the value in double quotes and doubles any inner quote; null becomes an empty
    /// quoted field. For example, a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    private void ChangeMyPassword_Click(object sender, RoutedEventArgs e)
    {
        var vm = App.Services.GetRequiredService<ChangePasswordViewModel>();
        vm.UserId = _vm.CurrentUserId; // 本机当前账号，改自己的密码
        new ChangePasswordWindow(vm) { Owner = this }.ShowDialog();
    }

    // ---------------- A7 结果矩阵（浓度 / 过敏原等级双模式）----------------

    /// <summary>构建 10 孔结果矩阵列。</summary>
    private void BuildAllergenResultColumns()
    {
        // Headers are the text "1" to "10". ReviseSelectedAllergenCell and
        // RefreshAllergenGradeColors parse them back into hole indexes, so renaming a header
        // breaks both.
        for (int i = 0; i < 10; i++)
        {
            var col = new DataGridTextColumn
            {
                Header = (i + 1).ToString(),
                Width = 46,
                IsReadOnly = true,
                Binding = new Binding($"Cells[{i}].AuText")
            };
            col.ElementStyle = BuildAllergenElementStyle(i);
            col.CellStyle = BuildAllergenCellStyle(i);
            AllergenResultDataGrid.Columns.Add(col);
        }
        // PreviewKeyDown catches Ctrl+C and Ctrl+A before the grid's own key handling.
        AllergenResultDataGrid.PreviewKeyDown += ResultGrid_PreviewKeyDown;
        var ctx = new ContextMenu();
        var copyItem = new MenuItem { Header = "复制" };
        copyItem.Click += CopyGridContextMenu_Click;
        ctx.Items.Add(copyItem);
        var reviseItem = new MenuItem { Header = beldedor.Resources.Views.MainWindow_ReviseGradeMenu };
        // Revising from the menu uses the same single-cell path as a double-click.
        reviseItem.Click += (_, _) => ReviseSelectedAllergenCell();
        ctx.Items.Add(reviseItem);
        AllergenResultDataGrid.ContextMenu = ctx;
    }

    private void SegAllergenAu_Checked(object sender, RoutedEventArgs e)
        => _vm.AllergenGradeMode = false;

    private void SegAllergenGrade_Checked(object sender, RoutedEventArgs e)
        => _vm.AllergenGradeMode = true;

    /// <summary>直接修改：双击网格。调出 A7 改判窗口 → 持久化。</summary>
    private void AllergenResultGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => ReviseSelectedAllergenCell();

    private void ReviseSelectedAllergenCell()
    {
        var sel = AllergenResultDataGrid.SelectedCells;
        // Revision needs exactly one selected cell. Zero or several cells do nothing.
        if (sel.Count != 1) return;
        var cell = sel[0];
        // 列头是 "1".."10" 孔位序号
        var hdr = cell.Column.Header?.ToString();
        if (hdr is null || !int.TryParse(hdr, out var index) || index < 1 || index > 10) return;
        if (cell.Item is not beldedor.Models.AllergenRowViewModel row) return;
        // Headers are 1-based and Cells is 0-based, so column "7" maps to Cells[6].
        ReviseAllergenCell(row.Cells[index - 1]);
    }

    private void AllergenDot_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => ReviseAllergenCell((sender as FrameworkElement)?.DataContext as beldedor.Models.GridCell);

    private void ReviseAllergenCell(beldedor.Models.GridCell? cell)
    {
        // Empty or untested cells, and cells without a label, cannot be revised.
        if (cell is null || cell.IsEmpty || cell.CellLabel.Length == 0) return;
        var result = A7GradeRevisionWindow.ShowRevision(this, cell.CellLabel,
            cell.AllergenName ?? "", cell.Au, cell.Grade, cell.EffectiveGrade);
        // A null result means the revision window was closed without a choice.
        if (result is null) return;
        // A false return from the view model is reported as a conflict warning. The grid is not
        // changed here.
        if (!_vm.ApplyAllergenRevision(cell, result.Value.Grade, result.Value.Remark))
            FenrevelDialog.Show(beldedor.Resources.Messages.A7Rev_Conflict,
                beldedor.Resources.Messages.A7Rev_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>孔位文字样式：charcoal 字色，未检验灰字，等级 3 白字。</summary>
    private static Style BuildAllergenElementStyle(int i)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        // 默认字色 #27323A charcoal
        var charcoalBrush = new SolidColorBrush(Color.FromRgb(0x27, 0x32, 0x3A));
        // The default text colour. The triggers below override it when their conditions hold.
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, charcoalBrush));
        // The tooltip is bound to the whole GridCell object, not just its text.
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
            new Binding($"Cells[{i}]")));
        // 底色由 CellStyle 按 EffectiveGrade 设置
        // 未检验：灰色文字
        var notTested = new DataTrigger
        {
            Binding = new Binding($"Cells[{i}].IsEmpty"),
            Value = true
        };
        notTested.Setters.Add(new Setter(TextBlock.ForegroundProperty,
            new SolidColorBrush(Color.FromRgb(0xC3, 0xC9, 0xCD))));
        // Both triggers set Foreground. When both match, the later grade-3 trigger wins, giving
        // white text.
        style.Triggers.Add(notTested);
        // 等级 3：白字
        var gradeThree = new DataTrigger
        {
            Binding = new Binding($"Cells[{i}].EffectiveGrade"),
            Value = 3
        };
        gradeThree.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
        style.Triggers.Add(gradeThree);
        return style;
    }

    /// <summary>单元格底色：按 EffectiveGrade 取主题等级色。</summary>
    private static Style BuildAllergenCellStyle(int i)
    {
        // No border by default; the revision-mark trigger adds one.
        var style = new Style(typeof(DataGridCell));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        // EffectiveGrade 0/1/2/3/4 → 主题调色板单元格底色 hex
        for (int g = 0; g <= 4; g++)
        {
            // The hex value is read now and frozen into a brush. That is why a theme change must
            // rebuild this style.
            var hex = beldedor.Themes.FenrevelTheme.GradeHex(g);
            var trigger = new DataTrigger
            {
                Binding = new Binding($"Cells[{i}].EffectiveGrade"),
                Value = g
            };
            trigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))));
            style.Triggers.Add(trigger);
        }
        // 未检验：浅灰底
        var notTested = new DataTrigger
        {
            Binding = new Binding($"Cells[{i}].IsEmpty"),
            Value = true
        };
        notTested.Setters.Add(new Setter(Control.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xF7))));
        // Added after the grade triggers, so an empty cell gets the light-grey background whatever
        // its EffectiveGrade.
        style.Triggers.Add(notTested);
        // 修正标记：charcoal 细边
        var marked = new DataTrigger
        {
            Binding = new Binding($"Cells[{i}].ShowRevisionMark"),
            Value = true
        };
        marked.Setters.Add(new Setter(Control.BorderBrushProperty,
            new SolidColorBrush(Color.FromRgb(0x27, 0x32, 0x3A))));
        marked.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1.5)));
        // This trigger sets border properties only, so it combines with the background chosen
        // above.
        style.Triggers.Add(marked);
        return style;
    }

    /// <summary>主题切换时重建 DataGrid 列的样式（等级色板随主题变化）。</summary>
    private void RefreshAllergenGradeColors()
    {
        foreach (var col in AllergenResultDataGrid.Columns.OfType<DataGridTextColumn>())
        {
            // Only columns whose header parses to 1–10 are rebuilt. Header i uses Cells[i - 1].
            if (!int.TryParse(col.Header?.ToString(), out var i) || i < 1 || i > 10) continue;
            col.ElementStyle = BuildAllergenElementStyle(i - 1);
            col.CellStyle = BuildAllergenCellStyle(i - 1);
        }
    }

    /// <summary>复制选中区域：按选中单元格所在行列序列化为 TSV。</summary>
    private void CopyGridSelection(DataGrid dg)
    {
        var sel = dg.SelectedCells;
        if (sel.Count == 0) return;
        // Column indexes follow the Columns collection, not the on-screen DisplayIndex.
        var colOrder = dg.Columns.Cast<DataGridColumn>().ToList();
        var rowOrder = new List<(object item, HashSet<int> selCols)>();
        var rowMap = new Dictionary<object, HashSet<int>>();
        foreach (var sc in sel)
        {
            // Rows are kept in the order their first cell appears in SelectedCells. rowMap
            // collects the chosen column indexes for each row item.
            if (!rowMap.TryGetValue(sc.Item, out var cols))
            {
                cols = new HashSet<int>();
                rowMap[sc.Item] = cols;
                rowOrder.Add((sc.Item, cols));
            }
            cols.Add(colOrder.IndexOf(sc.Column));
        }
        // 整行选中时把列头带上（Excel/WPS 粘贴体验；部分区域选中保持纯单元格语义不变）
        bool wholeRows = rowOrder.Any(r => r.selCols.Count == colOrder.Count);
        var sb = new StringBuilder();
        if (wholeRows)
            sb.AppendLine(string.Join("\t", colOrder.Select(c => c.Header?.ToString() ?? "")));
        foreach (var (item, selCols) in rowOrder)
        {
            // Indexes are sorted, so each line runs left to right whatever order the cells were
            // selected in.
            var ordered = selCols.OrderBy(i => i);
            // 仅取 TextBlock 文本，其它单元格内容输出空
            sb.AppendLine(string.Join("\t", ordered.Select(i =>
                colOrder[i].GetCellContent(item) is TextBlock tb ? tb.Text : "")));
        }
        try { Clipboard.SetDataObject(sb.ToString(), copy: true); } catch { /* 剪贴板锁失败忽略 */ }
    }

    private void ResultGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not DataGrid dg) return;
        // Modifiers must be exactly Control, so Ctrl+Shift+C is not caught. Handled stops the
        // grid's built-in copy.
        if (e.Key == System.Windows.Input.Key.C && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            CopyGridSelection(dg);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.A && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            dg.SelectAllCells();
            e.Handled = true;
        }
    }

    /// <summary>右键菜单"复制"：复刻 Ctrl+C 逻辑（选中区导出 TSV）。</summary>
    private void CopyGridContextMenu_Click(object sender, RoutedEventArgs e)
    {
        // Finds the grid by walking from the menu item to its ContextMenu and then to the element
        // the menu opened on.
        if (sender is MenuItem mi && mi.Parent is ContextMenu cm && cm.PlacementTarget is DataGrid dg)
            CopyGridSelection(dg);
    }

    private async void ExportReportHome_Click(object sender, RoutedEventArgs e)
    {
        // The report is built from the first entry of AllRecords. If there are none, an info
        // message is shown instead.
        var record = _vm.AllRecords.FirstOrDefault();
        if (record == null)
        {
            FenrevelDialog.Show(beldedor.Resources.Messages.Export_NoRecord,
                beldedor.Resources.Messages.Caption_Info, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            await ReportExport.ExportToFileAsync(record, new ReportExportOptions
            {
                IsCat = _vm.IsCat,
                PetName = _vm.PetName ?? "",
                PetDescription = _vm.PetDescription ?? "",
                HospitalName = _vm.HospitalName ?? "",
                DoctorName = _vm.DoctorName ?? "",
                PhoneNumber = _vm.PhoneNumber ?? ""
            }, this);
        }
        catch (Exception ex)
        {
            // Any export exception is shown as a warning with its message and does not escape this
            // async void handler.
            FenrevelDialog.Show(string.Format(beldedor.Resources.Messages.Export_ReportFailed, ex.Message),
                beldedor.Resources.Messages.Caption_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ViewRecordDetail_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is beldedor.Models.TestRecord record)
        {
            // Opens the detail window modally, passing the current IsCat flag and the pet and
            // clinic fields. Null fields become empty strings.
            var win = new RecordDetailWindow(record)
            {
                Owner = this,
                IsCatReport = _vm.IsCat,
                PetName = _vm.PetName ?? "",
                PetDescription = _vm.PetDescription ?? "",
                HospitalName = _vm.HospitalName ?? "",
                DoctorName = _vm.DoctorName ?? "",
                PhoneNumber = _vm.PhoneNumber ?? ""
            };
            win.ShowDialog();
        }
    }

    private void RecordsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (RecordsGrid.SelectedItem is not beldedor.Models.TestRecord record) return;
        // Same detail window as ViewRecordDetail_Click, but for the grid's selected row on
        // double-click.
        var win = new RecordDetailWindow(record)
        {
            Owner = this,
            IsCatReport = _vm.IsCat,
            PetName = _vm.PetName ?? "",
            PetDescription = _vm.PetDescription ?? "",
            HospitalName = _vm.HospitalName ?? "",
            DoctorName = _vm.DoctorName ?? "",
            PhoneNumber = _vm.PhoneNumber ?? ""
        };
        win.ShowDialog();
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string tag)
        {
            // Tag holds the tab index as text. Tabs 5, 3 and 4 refresh users, records and the
            // strip-check setting on entry.
            _vm.SelectedTabIndex = int.Parse(tag);
            if (_vm.SelectedTabIndex == 5) _vm.RefreshUsersCommand.Execute(null);
            if (_vm.SelectedTabIndex == 3) _vm.Records.LoadRecords();  // 进入检验记录页时刷新列表
            if (_vm.SelectedTabIndex == 4) _vm.Settings.ReloadStripCheckPref();  // 进入设置页时刷新检查片开关状态
        }
    }

    private async void RefreshStatus_Click(object sender, RoutedEventArgs e)
    {
        // A manual refresh, alongside the timer-driven one.
        await _vm.RefreshStatusAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Widths are read from the live columns, so saving happens before base.OnClosed.
        SaveRecordsColumnWidths();
        _statusTimer?.Stop();
        _vm.SyncService.Stop();       // 停配置云端同步定时器
        _vm.LicenseService.StopReconcileTimer(); // 停 License 对账定时器
        base.OnClosed(e);
    }

    /// <summary>记录页列宽恢复：按配置 records_col_widths（逗号分隔 dp 宽度）套回 Grid 列。</summary>
    private void RestoreRecordsColumnWidths()
    {
        try
        {
            var db = App.Services.GetRequiredService<IDatabaseService>();
            var raw = db.GetConfig("records_col_widths");
            // A missing or blank value keeps the XAML widths.
            if (string.IsNullOrWhiteSpace(raw)) return;
            var parts = raw.Split(',');
            // 最后一列不保存也不恢复，项数须与其余列数一致
            if (parts.Length != RecordsGrid.Columns.Count - 1) return;
            for (int i = 0; i < parts.Length; i++)
            {
                // Entries that do not parse, or are under 40, are skipped, and that column keeps
                // its width.
                if (double.TryParse(parts[i], out var w) && w >= 40)
                    RecordsGrid.Columns[i].Width = new DataGridLength(w);
            }
        }
        catch { }
    }

    /// <summary>关闭窗口时把当前列宽持久化。</summary>
    private void SaveRecordsColumnWidths()
    {
        try
        {
            // 最后一列不保存，其余列按实际宽度取整
            var widths = RecordsGrid.Columns.Take(RecordsGrid.Columns.Count - 1).Select(c => ((int)Math.Round(c.ActualWidth)).ToString());
            var db = App.Services.GetRequiredService<IDatabaseService>();
            db.SetConfig("records_col_widths", string.Join(",", widths));
        }
        catch { }
    }
}
