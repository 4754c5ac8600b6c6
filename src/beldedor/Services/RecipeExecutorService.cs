/*
 * Runs a recipe's steps one by one against the device, turning each step into a device command, a
 * photo capture, a wait or an analysis, and records the outcome on a single test record.
 * ExecuteAsync resets the per-run fields, creates the record, fills `${slot}` parameter
 * references, then loops over the steps and calls ExecuteStep for each; ExecuteStep reads and
 * writes the shared per-run fields (last kept image, captured frames, barcode, first-capture
 * billing data). The first decoded barcode that matches a record already completed that day
 * switches the run into duplicate mode: analysis is skipped and, at the end, the earlier record's
 * results are copied and the run is marked not to deduct. Pause, Resume and Stop are meant to be
 * called from another caller while ExecuteAsync is awaiting.
 */
using System.Globalization;
using System.Text.Json;
using beldedor.Interfaces;
using beldedor.Models;

namespace beldedor.Services;

/// <summary>
/// 配方执行引擎：逐步骤驱动设备、拍照、分析并落库。
/// </summary>
public class RecipeExecutorService
{
    private readonly IDeviceService _device;
    private readonly IDatabaseService _database;
    private readonly IAnalysisService _analysis;
    private readonly CalibrationService _calibration;
    /// <summary>
    /// Default image root under the app data folder, created in the constructor; ExecuteAsync
    /// passes it to AppPaths.EffectiveImageBase as the fallback location.
    /// </summary>
    private readonly string _imageBasePath;

    /// <summary>
    /// Replaced at the start of each ExecuteAsync call; Stop cancels it, and every delay inside a
    /// run observes its token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Path of the most recent kept (non-temporary) photo; single-frame analysis reads it and the
    /// analysis result is saved against it.
    /// </summary>
    private string? _lastCapturedPath;
    /// <summary>
    /// Mirrors the local recordId so ExecuteStep can write reader fields and analysis results to
    /// the same record.
    /// </summary>
    private int? _currentRecordId;
    /// <summary>本次执行是否已处理首帧拍照（首帧决定是否扣费，后续拍照不再改变决定）。</summary>
    private bool _firstCaptureProcessed;
    /// <summary>
    /// Billing and detection id taken from the first successful capture only; null until then, and
    /// null billing later defaults to deducting.
    /// </summary>
    private bool? _firstNewDetection;
    private string? _firstDetectionId;

    /// <summary>配方的分析算法类型（透传给分析服务）。</summary>
    private string? _currentAlgorithmType;

    /// <summary>本次检测的 ProductKey，用于按测试类型计算浓度。</summary>
    private string? _currentProductKey;

    /// <summary>capture 步骤识别到的包装条码。首次识别到非空值即采纳，
    /// 整次检测后续照片改用 SampleID+条码 文件名前缀。</summary>
    private string? _barcode;

    /// <summary>
    /// Both may be null when set from outside; every use goes through a null-conditional call, so a
    /// missing service only skips thumbnails or sync.
    /// </summary>
    public ThumbnailService? Thumbnail { get; set; }
    public SyncService? Sync { get; set; }

    /// <summary>Lot 级检测类型与参数（透传给分析服务）。</summary>
    public string? LotDetectionType { get; set; }
    public string? LotDetectionParamsJson { get; set; }

    private readonly Serilog.ILogger _log = Serilog.Log.ForContext<RecipeExecutorService>();

    /// <summary>条码重复判定：当前记录是否已确定为"当天重复检测"。一旦确认，条码
    /// 分析步骤跳过真实算法，整次检测以当天首记录结果收尾（客户无感，仅不扣次）。</summary>
    private bool _dupPending;

    /// <summary>本次执行拍下的全部检测图（按时间序），供多帧融合分析使用。</summary>
    private readonly List<string> _capturedFramePaths = new();

    /// <summary>本次执行的临时帧（keep=false，不入库），执行结束即删除。</summary>
    private readonly List<string> _tempFramePaths = new();

    /// <summary>
    /// CurrentStep is incremented before each step runs, so it is 1-based while a step executes and
    /// equals TotalSteps after the last one.
    /// </summary>
    public int CurrentStep { get; private set; }
    public int TotalSteps { get; private set; }
    public bool IsRunning { get; private set; }
    public bool IsPaused { get; private set; }

    /// <summary>
    /// Raised on the thread running ExecuteAsync; subscribers that touch UI must marshal
    /// themselves.
    /// </summary>
    public event Action<int, int, string>? ProgressChanged;  // step, total, step name
    public event Action<string>? LogMessage;                  // msg
    public event Action<string>? ImageCaptured;               // file path
    public event Action<AnalysisResult>? AnalysisCompleted;
    public event Action<List<ConcentrationResult>>? ConcentrationCalculated;

    /// <summary>
    /// Exposes the record of the current or last run; it is cleared only when a new run starts.
    /// </summary>
    public int? CurrentRecordId => _currentRecordId;

    public RecipeExecutorService(IDeviceService device, IDatabaseService database,
        IAnalysisService analysis, CalibrationService calibration,
        ThumbnailService thumbnail, SyncService sync)
    {
        _device = device;
        _database = database;
        _analysis = analysis;
        _calibration = calibration;
        Thumbnail = thumbnail;
        Sync = sync;

        // Created here so later captures can rely on the folder existing even before a per-run
        // directory is made.
        _imageBasePath = Path.Combine(AppPaths.GetBaseDataPath(), "images");
        Directory.CreateDirectory(_imageBasePath);
    }

    /// <summary>
    /// 执行配方（阻塞直到完成或失败）
    /// </summary>
    /// <param name="recipe">配方</param>
    /// <param name="userId">执行用户ID</param>
    /// <param name="sampleId">样本编号（测试记录的样本ID）</param>
    /// <param name="lotNo">批次号（可为空）</param>
    /// <returns>执行结果</returns>
    public async Task<RecipeResult> ExecuteAsync(Recipe recipe, int userId, string sampleId, string? lotNo = null)
    {
        _log.Information("开始执行配方 {RecipeName} ({RecipeId}), 样本 {SampleId}",
            recipe.RecipeName, recipe.RecipeId, sampleId);

        // Each run gets a fresh token source, so a Stop from a previous run does not cancel this
        // one.
        _cts = new CancellationTokenSource();
        IsRunning = true;
        IsPaused = false;
        TotalSteps = recipe.Steps.Count;
        CurrentStep = 0;
        _lastCapturedPath = null;
        // All per-run state is cleared before the record is created; leftovers from a previous run
        // would otherwise leak into fusion, billing or duplicate detection.
        _capturedFramePaths.Clear();
        _tempFramePaths.Clear();
        _currentRecordId = null;
        _firstCaptureProcessed = false;
        _firstNewDetection = null;
        _firstDetectionId = null;
        _currentAlgorithmType = recipe.AlgorithmType;  // 分析请求带此类型
        _currentProductKey = recipe.ProductKey;         // 浓度计算按测试类型查标定
        _barcode = null;                                // 每次检测重新识别
        _dupPending = false;
        // Start time in UTC, used only to measure how long the duplicate run has already taken.
        var startedAtUtc = DateTime.UtcNow;
        if (string.IsNullOrEmpty(_currentAlgorithmType))
            LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_NoAlgorithmType, recipe.RecipeName));

        // Shared with the local settle function, which fills and returns this same object.
        var result = new RecipeResult();
        int? recordId = null;
        // Ensures the same-day barcode lookup is done once per run, right after the first step
        // that sets the barcode.
        bool barcodeDupChecked = false;
        // 条码重复检测时的当天首记录
        TestRecord? dupFirst = null;

        // 条码重复检测收尾：对齐首记录耗时后复制首记录结果，按正常完成收尾且不扣次
        async Task<RecipeResult> SettleBarcodeDuplicateAsync()
        {
            try
            {
                // Both timestamps are parsed as round-trip strings; if either fails to parse, no
                // padding is done and settling continues.
                if (DateTime.TryParse(dupFirst!.CreatedAt, null, DateTimeStyles.RoundtripKind, out var firstStarted)
                    && DateTime.TryParse(dupFirst.CompletedAt, null, DateTimeStyles.RoundtripKind, out var firstCompleted))
                {
                    // Target wait is the first record's duration clamped to 3–120 s. Example:
                    // first record took 40 s and this run has taken 15 s, so it waits 25 s; a
                    // first record of 1 s becomes 3 s.
                    var target = firstCompleted - firstStarted;
                    if (target < TimeSpan.FromSeconds(3)) target = TimeSpan.FromSeconds(3);
                    if (target > TimeSpan.FromSeconds(120)) target = TimeSpan.FromSeconds(120);
                    var remaining = target - (DateTime.UtcNow - startedAtUtc);
                    if (remaining > TimeSpan.Zero)
                    {
                        _log.Information("条码重复检测时长对齐：补 {Ms}ms（对齐首记录耗时 {Sec}s）",
                            (int)remaining.TotalMilliseconds, target.TotalSeconds);
                        // Cancellable delay: Stop during padding throws
                        // OperationCanceledException, which ExecuteAsync's outer catch turns into
                        // a Cancelled record.
                        await Task.Delay(remaining, _cts.Token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation must escape so the run is recorded as cancelled rather than
                // swallowed by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "条码重复检测时长对齐失败（不影响去重收尾）");
            }

            // Results are copied only when the first record has an analysis; otherwise the new
            // record is still completed with no analysis attached.
            var firstAnalysis = _database.GetAnalysisResult(dupFirst.Id);
            if (firstAnalysis != null)
            {
                // Saves the first record's analysis under the new record, pointing at this run's
                // last kept photo when there is one, else the first record's image path.
                _database.SaveAnalysisResult(recordId!.Value, _lastCapturedPath ?? firstAnalysis.ImageFilePath ?? "", firstAnalysis);
                firstAnalysis.TestRecordId = recordId.Value;
                AnalysisCompleted?.Invoke(firstAnalysis);
                var firstConcentrations = _database.GetConcentrationResults(dupFirst.Id);
                foreach (var conc in firstConcentrations)
                    _database.SaveConcentrationResult(recordId.Value, conc);
                if (firstConcentrations.Count > 0)
                    ConcentrationCalculated?.Invoke(firstConcentrations);
            }

            // A duplicate run always ends as Completed and is queued for sync like a normal run,
            // but ShouldDeduct is forced to false below.
            _database.CompleteTestRecord(recordId!.Value, TestCompletionStatus.Completed);
            Sync?.EnqueueRecord(recordId.Value);
            result.IsSuccess = true;
            result.RecordId = recordId.Value;
            result.ShouldDeduct = false;
            result.BarcodeDuplicate = true;
            LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Recipe_CaptureAllComplete);
            return result;
        }

        // Any exception after this point, including ones from ResolveSlotValues, is mapped to a
        // Failed or Cancelled record by the catches below.
        try
        {
            // 1. 创建测试记录
            recordId = _database.CreateTestRecord(userId, sampleId, recipe.ProductId, recipe.ProductKey,
                recipe.ProducerTenantId, recipe.ProducerName, recipe.ProductVersionSeq,
                recipe.CalibrationVersion, recipe.RecipeId, lotNo);
            // Set before any step runs so captures can attach reader fields to this record.
            _currentRecordId = recordId;
            result.RecordId = recordId;

            // 2. 解析图像目录
            var imageBase = AppPaths.EffectiveImageBase(_database, _imageBasePath);
            // Images go under the effective base, then a local-date subpath, then a folder named
            // sample_productKey_recordId, e.g. S1_PK_42.
            var dateDir = DateTime.Now.ToString("yyyy/MM/dd");
            var imageDir = Path.Combine(imageBase, dateDir, $"{sampleId}_{recipe.ProductKey}_{recordId}");
            Directory.CreateDirectory(imageDir);

            // Rewrites step parameters in place before the loop, so every GetInt/GetStr call below
            // sees resolved values.
            ResolveSlotValues(recipe);
            // 3. 逐步骤执行
            foreach (var step in recipe.Steps)
            {
                // Cancellation and pause are checked only between steps; a running step is
                // interrupted only by its own cancellable awaits. The pause loop polls every 100
                // ms with the run token, so Stop also ends a pause.
                _cts.Token.ThrowIfCancellationRequested();

                // 暂停检查
                while (IsPaused)
                    await Task.Delay(100, _cts.Token);

                CurrentStep++;
                ProgressChanged?.Invoke(CurrentStep, TotalSteps, step.StepName);
                LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_StepProgress, CurrentStep, TotalSteps, step.StepName));

                // 执行步骤
                var stepResult = await ExecuteStep(step, imageDir, sampleId);
                // Failed step results are kept too, so the caller sees every step up to the one
                // that stopped the run.
                result.StepResults.Add(stepResult);

                if (!stepResult.IsSuccess)
                {
                    // Once a same-day duplicate is known, a later step failure does not fail the
                    // run; it settles with the first record's results instead.
                    if (_dupPending && dupFirst != null)
                        return await SettleBarcodeDuplicateAsync();  // 重复检测场景：忽略此步骤错误，按首记录结果收尾
                    LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_StepFailed, stepResult.Error));
                    // The step's error key is stored on the record; the run stops at the first
                    // failing step.
                    _database.CompleteTestRecord(recordId.Value, TestCompletionStatus.Failed, stepResult.ErrorKey);
                    Sync?.EnqueueRecord(recordId.Value);
                    result.IsSuccess = false;
                    result.Error = string.Format(beldedor.Resources.Errors.Recipe_StepFailed, step.StepName, stepResult.Error);
                    result.ErrorKey = "Recipe_StepFailed";
                    return result;
                }

                // 临时帧：capture 步骤带 "keep":"false" 标记（融合用）。
                // 不保存记录、不计入 _lastCapturedPath。
                bool isTempFrame = stepResult.CapturedFilePath?.EndsWith("|temp") == true;
                // Removes the "|temp" suffix that ExecuteStep appends, e.g.
                // ".../S1_step3.jpg|temp" becomes ".../S1_step3.jpg".
                if (isTempFrame)
                    stepResult.CapturedFilePath = stepResult.CapturedFilePath![..^"|temp".Length];

                // 条码识别：首次识别到即采纳，并将本张照片按条码重命名
                if (_barcode == null && stepResult.CapturedFilePath != null && !isTempFrame)
                {
                    // Only kept photos are scanned, and only until the first non-empty barcode is
                    // found; later photos use the barcode prefix from SampleFilePrefix instead.
                    var barcode = BarcodeService.Decode(stepResult.CapturedFilePath);
                    if (!string.IsNullOrEmpty(barcode))
                    {
                        _barcode = barcode;
                        result.Barcode = barcode;
                        LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_BarcodeFound, barcode));
                        _database.SetRecordBarcode(recordId.Value, barcode);
                        var renamed = RenameWithBarcode(stepResult.CapturedFilePath, sampleId, step.StepId);
                        // The renamed path replaces the last entry of the frame list, which is
                        // this same photo because ExecuteStep appended it during this step.
                        if (renamed != null) stepResult.CapturedFilePath = _capturedFramePaths[^1] = renamed;  // 融合帧列表同步新路径
                    }
                }

                // 如果步骤产生了图像文件 → 保存到记录
                if (stepResult.CapturedFilePath != null && !isTempFrame)
                {
                    // Runs after any rename, so the database, thumbnail and ImageCaptured
                    // listeners all see the final file name.
                    _lastCapturedPath = stepResult.CapturedFilePath;
                    var fileName = Path.GetFileName(stepResult.CapturedFilePath);
                    // 白光拍照 = white 图，其余按步骤 action 记录
                    _database.AddImage(recordId.Value, fileName, stepResult.CapturedFilePath,
                        step.Action == "capture" ? "white" : step.Action, step.StepId);

                    // 缩略图生成 + 触发推送
                    Thumbnail?.EnsureThumbnail(stepResult.CapturedFilePath);
                    ImageCaptured?.Invoke(stepResult.CapturedFilePath);
                    LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_CaptureComplete, fileName));
                }
                else if (isTempFrame)
                {
                    _log.Information("临时帧(融合用,不保留): {File}", Path.GetFileName(stepResult.CapturedFilePath));
                }

                // 条码当天重复检测判定（每次执行只判一次）
                if (_barcode != null && !barcodeDupChecked)
                {
                    // Checked even if the barcode came from an earlier step, but only once; the
                    // barcode itself never changes after being set.
                    barcodeDupChecked = true;
                    // A match sets duplicate mode; the remaining steps still run (so the device
                    // goes through its usual sequence), but analyze is skipped.
                    var firstDup = _database.FindCompletedRecordByBarcodeToday(_barcode);
                    if (firstDup != null)
                    {
                        dupFirst = firstDup;
                        _dupPending = true;
                        LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_BarcodeDuplicate, _barcode, firstDup.SampleId));
                        _log.Information("条码 {Barcode} 当天已检测（首记录 {FirstId}），继续跑完剩余步骤后复制首记录结果按正常完成收尾（客户无感，仅不扣次），新记录 {NewId}", _barcode, firstDup.Id, recordId.Value);
                    }
                }
            }

            // 4. 标记记录完成
            if (_dupPending && dupFirst != null)
                return await SettleBarcodeDuplicateAsync();  // 条码重复检测场景收尾
            // Normal completion path; reached only if every step succeeded or a failing analyze
            // had continue_on_error set.
            _database.CompleteTestRecord(recordId.Value, TestCompletionStatus.Completed);
            Sync?.EnqueueRecord(recordId.Value);

            result.IsSuccess = true;
            result.Error = beldedor.Resources.Errors.Recipe_CaptureComplete;

            // The detection id from the first capture is written only on this path; it may be null
            // if no capture ran.
            if (_currentRecordId.HasValue)
                _database.UpdateDetectionId(_currentRecordId.Value, _firstDetectionId);

            // 首帧未给出 new_detection 时默认扣费
            result.ShouldDeduct = _firstNewDetection ?? true;

            LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Recipe_CaptureAllComplete);
            _log.Information("配方执行完成 {RecipeName}", recipe.RecipeName);
        }
        catch (OperationCanceledException)
        {
            // recordId is null only if CreateTestRecord itself threw, in which case there is no
            // record to close.
            if (recordId.HasValue)
            {
                _database.CompleteTestRecord(recordId.Value, TestCompletionStatus.Cancelled);
                Sync?.EnqueueRecord(recordId.Value);
            }
            result.IsSuccess = false;
            result.Error = beldedor.Resources.Errors.Recipe_UserCancelled;
            result.ErrorKey = "Recipe_UserCancelled";
            LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Recipe_UserCancelled);
            _log.Warning("配方执行被取消 {RecipeName}", recipe.RecipeName);
        }
        catch (Exception ex)
        {
            // Unexpected exceptions close the record as Failed with a generic key; step-level
            // exceptions are already caught inside ExecuteStep and arrive as failed step results
            // instead.
            if (recordId.HasValue)
            {
                _database.CompleteTestRecord(recordId.Value, TestCompletionStatus.Failed, "Generic_OperationFailed");
                Sync?.EnqueueRecord(recordId.Value);
            }
            result.IsSuccess = false;
            result.Error = string.Format(beldedor.Resources.Errors.Recipe_Exception, ex.Message);
            result.ErrorKey = "Recipe_Exception";
            result.Exception = ex;
            LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_Exception, ex.Message));
            _log.Error(ex, "配方执行异常 {RecipeName}", recipe.RecipeName);
        }
        finally
        {
            // Runs on every exit path, including the duplicate settle returns; temp-frame deletion
            // ignores files already removed during analysis.
            IsRunning = false;
            // 临时帧只供本次分析：无论是否融合、成功或取消，收尾一律清理
            foreach (var tmpFrame in _tempFramePaths)
            {
                try { if (File.Exists(tmpFrame)) File.Delete(tmpFrame); } catch (Exception ex) { _log.Warning(ex, "临时帧清理失败: {File}", tmpFrame); }
            }
            // The result LED is fire-and-forget and skipped for user cancellation; failures and
            // duplicate settles still show red or green.
            if (result.ErrorKey != "Recipe_UserCancelled")
                _ = SendResultLedAsync(result.IsSuccess);
        }

        return result;
    }

    /// <summary>检测结束后下发结果指示灯（成功绿/失败红）。固件低于 0.8 或未连接时跳过；失败不影响收尾。</summary>
    private async Task SendResultLedAsync(bool success)
    {
        try
        {
            // Skips silently when the device is not connected; any exception from the firmware
            // query or LED command only reaches a debug log.
            if (_device?.IsConnected != true) return;
            var fw = await _device.GetFirmwareVersionAsync();
            // Compares with System.Version: "0.8" and "1.2.3" pass, "0.7.9" is below 0.8, and a
            // string that does not parse (e.g. with a prefix letter) skips the LED.
            if (!Version.TryParse(fw, out var version) || version < new Version(0, 8)) return;
            var color = success ? "green" : "red";
            await _device.CmdLedAsync(color, null);
            _log.Information("结果指示灯已下发 {Color}（fw {Fw}，~5s 自动回绿呼吸）", color, fw);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "结果指示灯下发失败（best-effort，不阻断检测收尾）");
        }
    }

    #region params helpers

    /// <summary>
    /// Returns the fallback both when the key is missing and when the value cannot be read as an
    /// int.
    /// </summary>
    private static int GetInt(RecipeStep step, string key, int fallback = 0)
        => TryGetInt(step, key, out var v) ? v : fallback;

    /// <summary>
    /// Accepts a JSON number that fits in Int32, a JSON string holding an int (e.g. "7"), or any
    /// boxed value Convert.ToInt32 handles, such as the strings written by ResolveSlotValues.
    /// </summary>
    private static bool TryGetInt(RecipeStep step, string key, out int value)
    {
        value = 0;
        if (!step.Params.TryGetValue(key, out var raw) || raw == null) return false;
        if (raw is JsonElement el)
        {
            // A non-integral JSON number like 3.5 fails TryGetInt32, so the caller gets its
            // fallback.
            if (el.ValueKind == JsonValueKind.Number) return el.TryGetInt32(out value);
            return el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out value);
        }
        // Only conversion errors are swallowed; other exception types propagate to ExecuteStep's
        // catch.
        try { value = Convert.ToInt32(raw); return true; }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        { return false; }
    }

    /// <summary>
    /// JSON strings return their content; other JSON kinds return the element's text form; plain
    /// objects use ToString.
    /// </summary>
    private static string GetStr(RecipeStep step, string key, string fallback = "")
    {
        if (!step.Params.TryGetValue(key, out var raw) || raw == null) return fallback;
        if (raw is JsonElement el)
            return el.ValueKind == JsonValueKind.String ? el.GetString() ?? fallback : el.ToString();
        return raw.ToString() ?? fallback;
    }

    /// <summary>照片文件名前缀：无条码时为 SampleID，有条码时为 SampleID_条码。</summary>
    private string SampleFilePrefix(string sampleId)
    {
        // Empty segment means no prefix change, e.g. "S1"; with a segment "ABC" the prefix becomes
        // "S1_ABC".
        var seg = BarcodeService.SafeBarcodeSegment(_barcode);
        return seg.Length == 0 ? sampleId : sampleId + "_" + seg;
    }

    /// <summary>条码确定后将已落盘照片改为 SampleID+条码 前缀（发生在 AddImage
    /// 之前，DB 记录的是新路径）。目标冲突/IO 失败返回 null（保留原名，不阻塞检测）。</summary>
    private string? RenameWithBarcode(string capturedPath, string sampleId, int stepId)
    {
        // Any failure returns null so the photo keeps its original name and the run continues.
        try
        {
            var seg = BarcodeService.SafeBarcodeSegment(_barcode);
            if (seg.Length == 0) return null;
            // New name follows the default capture pattern, e.g. S1_step2.jpg becomes
            // S1_ABC_step2.jpg in the same folder.
            var newName = $"{sampleId}_{seg}_step{stepId}{Path.GetExtension(capturedPath)}";
            var newPath = Path.Combine(Path.GetDirectoryName(capturedPath)!, newName);
            // An existing target is never overwritten; the original name is kept instead.
            if (File.Exists(newPath)) return null;
            File.Move(capturedPath, newPath);
            return newPath;
        }
        catch (Exception e)
        {
            _log.Warning(e, "条码照片重命名失败（保留原名）: {Path}", capturedPath);
            return null;
        }
    }

    /// <summary>
    /// Numbers count as true when nonzero int32; a JSON string is true only if bool.TryParse gives
    /// true, so an unparseable string yields false, not the fallback.
    /// </summary>
    private static bool GetBool(RecipeStep step, string key, bool fallback = false)
    {
        if (!step.Params.TryGetValue(key, out var raw) || raw == null) return fallback;
        if (raw is JsonElement el)
            return el.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => el.TryGetInt32(out var i) && i != 0,
                JsonValueKind.String => bool.TryParse(el.GetString(), out var b) && b,
                _ => fallback
            };
        // Non-JSON values go through Convert.ToBoolean; only cast and format errors return the
        // fallback.
        try { return Convert.ToBoolean(raw); } catch (Exception ex) when (ex is InvalidCastException or FormatException) { return fallback; }
    }

    #endregion

    #region Step Execution

    /// <summary>
    /// Maps one step's Action to a device or analysis call and reports success, a localized error
    /// and an error key; it never throws except for cancellation.
    /// </summary>
    private async Task<StepResult> ExecuteStep(RecipeStep step, string imageDir, string sampleId)
    {
        // IsSuccess starts false, so any branch that breaks without setting it reports failure.
        var result = new StepResult { StepId = step.StepId, StepName = step.StepName };

        try
        {
            // Action names are matched exactly and case-sensitively; an unrecognized one fails the
            // step.
            switch (step.Action)
            {
                case "set_white_light":
                {
                    var value = GetInt(step, "value", 0);
                    // Only value 1 turns the white light on; any other value, including a missing
                    // key (0), turns it off. set_filter below uses the same rule.
                    var ok = await _device.SetWhiteLightAsync(value == 1);
                    result.IsSuccess = ok;
                    if (!ok) { result.Error = beldedor.Resources.Errors.Recipe_WhiteLightFailed; result.ErrorKey = "Recipe_WhiteLightFailed"; }
                    break;
                }
                case "set_uv_light":
                {
                    var value = GetInt(step, "value", 0);
                    // The UV value is passed through as an integer level rather than reduced to
                    // on/off.
                    var ok = await _device.SetUvLightAsync(value);
                    result.IsSuccess = ok;
                    if (!ok) { result.Error = beldedor.Resources.Errors.Recipe_UvLightFailed; result.ErrorKey = "Recipe_UvLightFailed"; }
                    break;
                }
                case "set_filter":
                {
                    var value = GetInt(step, "value", 0);
                    var ok = await _device.SetFilterAsync(value == 1);
                    result.IsSuccess = ok;
                    if (!ok) { result.Error = beldedor.Resources.Errors.Recipe_FilterFailed; result.ErrorKey = "Recipe_FilterFailed"; }
                    break;
                }
                case "set_light":
                {
                    // 灯带通道/开关/PWM/档位；pwm 缺省为 null，由设备取默认值
                    var ch = GetStr(step, "ch", "white");
                    var state = GetStr(step, "state", "on");
                    // A pwm key that is missing or not readable as an int is sent as null rather
                    // than 0.
                    int? pwm = TryGetInt(step, "pwm", out var p) ? p : (int?)null;
                    var level = GetInt(step, "level", 0);
                    var ok = await _device.CmdLightAsync(ch, state, pwm, level);
                    result.IsSuccess = ok;
                    if (!ok) { result.Error = beldedor.Resources.Errors.Recipe_LightFailed; result.ErrorKey = "Recipe_LightFailed"; }
                    break;
                }
                case "set_led":
                {
                    // 呼吸灯（color/mode）；未配置 mode 时传 null
                    var color = GetStr(step, "color", "green");
                    // Mode is passed as null only when the key is absent; a present but empty mode
                    // is sent as an empty string.
                    string? mode = step.Params.ContainsKey("mode") ? GetStr(step, "mode", "") : null;
                    var ok = await _device.CmdLedAsync(color, mode);
                    result.IsSuccess = ok;
                    if (!ok) { result.Error = beldedor.Resources.Errors.Recipe_LedFailed; result.ErrorKey = "Recipe_LedFailed"; }
                    break;
                }
                case "lights_off":
                {
                    var ok = await _device.CmdLightsOffAsync();
                    result.IsSuccess = ok;
                    if (!ok) { result.Error = beldedor.Resources.Errors.Recipe_LightsOffFailed; result.ErrorKey = "Recipe_LightsOffFailed"; }
                    break;
                }
                case "set_lens":
                {
                    // Lens mode defaults to 1 when not configured.
                    var mode = GetInt(step, "mode", 1);
                    var ok = await _device.CmdLensAsync(mode);
                    result.IsSuccess = ok;
                    if (!ok) { result.Error = beldedor.Resources.Errors.Recipe_LensFailed; result.ErrorKey = "Recipe_LensFailed"; }
                    break;
                }
                case "capture":
                {
                    // The default name depends on the current barcode, e.g. S1_step4.jpg before a
                    // barcode is found and S1_ABC_step4.jpg after.
                    var fileName = GetStr(step, "filename", $"{SampleFilePrefix(sampleId)}_step{step.StepId}.jpg");
                    // {sample_id} 占位符展开
                    fileName = fileName.Replace("{sample_id}", sampleId);
                    // A filename that becomes blank after expansion falls back to the default
                    // pattern.
                    if (string.IsNullOrWhiteSpace(fileName))
                        fileName = $"{SampleFilePrefix(sampleId)}_step{step.StepId}.jpg";
                    var filePath = Path.Combine(imageDir, fileName);

                    // 未开启试纸检查配置时跳过设备端试纸闸门
                    var skipStripGate = _database.GetConfig("strip_check_pref") != "1";
                    // The strip gate is enforced only when config strip_check_pref is exactly "1";
                    // any other or missing value passes true to skip it.
                    var capture = await _device.CaptureAsync(skipStripGate);
                    // 报 E_LEASE 即读取器租约已过期 → 刷新租约后重试拍照一次；仍失败 → 步骤失败
                    bool leaseRefreshed = capture?.ErrorKey == "E_LEASE" && Sync != null
                        && await Sync.RefreshReaderLeaseNowAsync();
                    // The retry happens at most once and only if the lease refresh reported
                    // success; a failed refresh leaves the E_LEASE result in place.
                    if (leaseRefreshed)
                    {
                        _log.Information("E_LEASE：已补租约，重试拍照一次");
                        capture = await _device.CaptureAsync(skipStripGate);
                    }
                    // A null result, any error key or an empty JPEG all fail the step; the error
                    // key picks the message, with unknown keys reported as a generic capture
                    // failure.
                    if (capture == null || capture.ErrorKey != null || capture.Jpeg.Length == 0)
                    {
                        result.IsSuccess = false;
                        if (capture?.ErrorKey == "E_NO_STRIP")
                        {
                            result.Error = beldedor.Resources.Errors.Recipe_NoStrip;
                            result.ErrorKey = "Recipe_NoStrip";
                        }
                        else if (capture?.ErrorKey == "E_LEASE")
                        {
                            result.Error = beldedor.Resources.Errors.Recipe_LeaseExhausted;
                            result.ErrorKey = "Recipe_LeaseExhausted";
                        }
                        else
                        {
                            result.Error = beldedor.Resources.Errors.Recipe_CaptureFailed;
                            result.ErrorKey = "Recipe_CaptureFailed";
                        }
                        break;
                    }
                    // The image directory can differ from imageDir when the configured filename
                    // contains subfolders, so its folder is created here.
                    var jpeg = capture.Jpeg;
                    var effectiveDir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(effectiveDir)) Directory.CreateDirectory(effectiveDir);
                    await File.WriteAllBytesAsync(filePath, jpeg);
                    // reader 字段落库
                    if (_currentRecordId.HasValue)
                        _database.UpdateReaderFields(_currentRecordId.Value, capture.ReaderId,
                            capture.ReaderCounter, capture.ImageHash, capture.SeqNonce, capture.ReaderSig);

                    // 首帧决定是否扣费（后续拍照不改变）
                    if (!_firstCaptureProcessed)
                    {
                        // Only the first successful capture of the run sets billing and detection
                        // id; failed captures never reach here.
                        _firstNewDetection = capture.NewDetection;
                        _firstDetectionId = capture.DetectionId;
                        _firstCaptureProcessed = true;
                    }

                    // 拍摄成功
                    result.IsSuccess = true;
                    // Every successful capture, kept or temporary, is added to the fusion list;
                    // temporary ones are also tracked for deletion.
                    result.CapturedFilePath = filePath;
                    // 收集本次执行的全部帧（供融合分析）
                    _capturedFramePaths.Add(filePath);
                    // Only the exact string "false" marks a temporary frame; the suffix tells
                    // ExecuteAsync to skip saving it as a record image.
                    if (GetStr(step, "keep", "true") == "false")
                    {
                        result.CapturedFilePath += "|temp";  // 临时帧标记：融合后清理，不入库
                        _tempFramePaths.Add(filePath);
                    }
                    break;
                }
                case "delay":
                {
                    // A missing or unreadable ms value means no wait; the delay is cancelled by
                    // Stop.
                    var ms = GetInt(step, "ms", 0);
                    await Task.Delay(ms, _cts?.Token ?? CancellationToken.None);
                    result.IsSuccess = true;
                    break;
                }
                case "wait_state":
                {
                    // Timeout defaults to 10000 ms when the step has none; the status is polled
                    // about every 200 ms.
                    var timeout = step.Timeout > 0 ? step.Timeout : 10000;
                    var state = GetStr(step, "state", "IDLE");
                    var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                    // With a 1000 ms timeout this polls roughly five times plus the time each
                    // status call takes; a null status counts as not yet in the wanted state.
                    while (DateTime.UtcNow < deadline)
                    {
                        var status = await _device.GetStatusAsync();
                        // State names are compared exactly; the default target is IDLE.
                        if (status?.StateName == state)
                        {
                            result.IsSuccess = true;
                            break;
                        }
                        await Task.Delay(200, _cts?.Token ?? CancellationToken.None);
                    }
                    if (!result.IsSuccess)
                    {
                        result.Error = string.Format(beldedor.Resources.Errors.Recipe_WaitStateTimeout, state);
                        result.ErrorKey = "Recipe_WaitStateTimeout";
                    }
                    break;
                }
                case "analyze":
                {
                    // 条码重复检测场景：不再跑真实算法，结果改由当天首记录的
                    // 已完成结果复制而来（见 ExecuteAsync 收尾）。临时帧照常清理。
                    if (_dupPending)
                    {
                        // Duplicate mode: temporary frames are deleted now and the step reports
                        // success without analysis; kept frames stay because they are already
                        // record images.
                        _log.Information("条码重复检测：跳过算法分析（record={RecordId}，结果以当天首记录为准）", _currentRecordId);
                        foreach (var tmpFrame in _capturedFramePaths)
                        {
                            if (!_tempFramePaths.Contains(tmpFrame)) continue;  // 保留帧已作为记录图入库，不动
                            try { if (File.Exists(tmpFrame)) File.Delete(tmpFrame); } catch (Exception ex) { _log.Warning(ex, "临时帧清理失败: {File}", tmpFrame); }
                        }
                        return new StepResult { StepId = step.StepId, StepName = step.StepName, IsSuccess = true };
                    }
                    // Analysis needs at least one kept photo; a run with only temporary frames
                    // fails here.
                    if (_lastCapturedPath == null)
                    {
                        result.IsSuccess = false;
                        result.Error = beldedor.Resources.Errors.Recipe_NoImageToAnalyze;
                        result.ErrorKey = "Recipe_NoImageToAnalyze";
                        break;
                    }

                    // Detection parameters default to 4 dots and radii 20–80 when the step does
                    // not set them.
                    var numDots = GetInt(step, "num_dots", 4);
                    var minRadius = GetInt(step, "min_radius", 20);
                    var maxRadius = GetInt(step, "max_radius", 80);

                    // 步骤级 use_captured_frames="true" → 融合本次采集的所有帧;
                    // 默认("false"/缺省)→ 单张末帧
                    bool useCapturedFrames = step.Params.ContainsKey("use_captured_frames")
                        && GetStr(step, "use_captured_frames", "") == "true";
                    // Fusion is used only when use_captured_frames is "true" and more than one
                    // frame exists; otherwise the last kept photo is analyzed. Example: a kept
                    // frame plus two temp frames gives three fused frames.
                    var framesToAnalyze = (!useCapturedFrames || _capturedFramePaths.Count <= 1)
                        ? new List<string> { _lastCapturedPath }
                        : _capturedFramePaths.ToList();

                    LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_AnalyzingImage,
                        framesToAnalyze.Count > 1 ? $"{framesToAnalyze.Count} 帧(融合)" : Path.GetFileName(_lastCapturedPath)));

                    AnalysisResult analysisResult;
                    // Both calls pass the recipe's algorithm type and the lot-level detection type
                    // and parameters set on this service.
                    if (framesToAnalyze.Count > 1)
                    {
                        analysisResult = await _analysis.AnalyzeBatchWithGracefulDegradationAsync(
                            framesToAnalyze, numDots, minRadius, maxRadius, _currentAlgorithmType,
                            LotDetectionType, LotDetectionParamsJson);
                    }
                    else
                    {
                        analysisResult = await _analysis.AnalyzeWithGracefulDegradationAsync(
                            _lastCapturedPath, numDots, minRadius, maxRadius, _currentAlgorithmType,
                            LotDetectionType, LotDetectionParamsJson);
                    }

                    // 融合分析完成即清理临时帧（保留帧已作为记录图入库）
                    if (framesToAnalyze.Count > 1)
                    {
                        // Only frames listed as temporary are deleted; kept frames in the fused
                        // list remain on disk.
                        foreach (var tmpFrame in framesToAnalyze)
                        {
                            if (!_tempFramePaths.Contains(tmpFrame)) continue;
                            try { if (File.Exists(tmpFrame)) File.Delete(tmpFrame); } catch (Exception ex) { _log.Warning(ex, "临时帧清理失败: {File}", tmpFrame); }
                        }
                        LogMessage?.Invoke($"已融合 {framesToAnalyze.Count} 帧,临时帧已清理");
                    }

                    // 选型校验：标记数不符（空卡托/试纸型号不符）→ 不出结果不计费
                    string? matchErrorKey = null;
                    // A successful analysis whose mark count fails AllergenMaps.IsStripValid is
                    // turned into a failure so nothing is saved or billed from it.
                    if (analysisResult.Success && !AllergenMaps.IsStripValid(analysisResult))
                    {
                        int mark = AllergenMaps.MarkCount(analysisResult);
                        LogMessage?.Invoke($"选型校验失败: mark={mark}（应为 20/21，空卡托/试纸型号不符），本次不出结果不计费");
                        _log.Warning("分析选型校验失败: mark={MarkCount}/20（record={RecordId}）—— 空卡托/试纸型号不符", mark, _currentRecordId);
                        // The mismatch key is remembered so the step reports
                        // Detection_StripMismatch instead of the generic analysis failure.
                        analysisResult.Success = false;
                        analysisResult.Error = string.Format(beldedor.Resources.Messages.Detection_StripMismatch, mark);
                        matchErrorKey = "Detection_StripMismatch";
                    }

                    // Results are saved only on success; the analysis is stored against the last
                    // kept photo even when several frames were fused.
                    if (analysisResult.Success && _currentRecordId.HasValue)
                    {
                        _database.SaveAnalysisResult(_currentRecordId.Value, _lastCapturedPath, analysisResult);
                        analysisResult.TestRecordId = _currentRecordId.Value;
                        AnalysisCompleted?.Invoke(analysisResult);

                        // 按测试类型计算浓度
                        var concentrations = _calibration.ComputeForAnalysis(analysisResult, _currentProductKey ?? "");
                        // Concentrations come from the calibration for the current product key
                        // (empty when unset); an empty list means no calibration matched.
                        foreach (var conc in concentrations)
                            _database.SaveConcentrationResult(_currentRecordId.Value, conc);
                        if (concentrations.Count > 0)
                        {
                            ConcentrationCalculated?.Invoke(concentrations);
                            LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_ConcentrationDone,
                                concentrations.Count, concentrations[0].Concentration, concentrations[0].Unit));
                        }
                        else
                        {
                            LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Recipe_NoCalibration);
                        }
                        LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_AnalysisDone,
                            analysisResult.NumDotsDetected, analysisResult.ProcessingTimeMs));
                    }
                    else
                    {
                        LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Recipe_AnalysisFailed, analysisResult.Error));
                        _log.Warning("分析失败: {Error}（record={RecordId}）", analysisResult.Error, _currentRecordId);
                    }

                    // continue_on_error=false（默认）→ 分析失败即步骤失败
                    // continue_on_error=true → 分析失败不阻断
                    var continueOnError = GetBool(step, "continue_on_error", false);
                    // With continue_on_error true a failed analysis still lets the run continue,
                    // and the run can then complete with no analysis saved.
                    result.IsSuccess = analysisResult.Success || continueOnError;
                    if (!result.IsSuccess)
                    {
                        result.Error = analysisResult.Error ?? beldedor.Resources.Errors.Recipe_AnalysisFailed;
                        result.ErrorKey = matchErrorKey ?? "Recipe_AnalysisFailed";
                    }
                    break;
                }
                // Unknown actions fail the step, which fails the whole run unless duplicate mode
                // is active.
                default:
                    result.IsSuccess = false;
                    result.Error = string.Format(beldedor.Resources.Errors.Recipe_UnknownAction, step.Action);
                    result.ErrorKey = "Recipe_UnknownAction";
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so ExecuteAsync records the run as cancelled rather than as a failed step.
            throw;  // 向上传播取消
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failed step carrying the exception message and object.
            result.IsSuccess = false;
            result.Error = ex.Message;
            result.ErrorKey = "Generic_OperationFailed";
            result.Exception = ex;
        }

        return result;
    }

    #endregion

    #region ResolveSlotValues

    /// <summary>解析步骤参数中的 ${slot} 引用：优先取配方参数值表，
    /// 缺省时回落到槽位默认值。</summary>
    private static void ResolveSlotValues(Recipe recipe)
    {
        // Mutates the recipe's step parameters in place; a resolved value is a plain string, so a
        // later run with the same Recipe object no longer sees the slot reference.
        if (recipe.Steps.Count == 0) return;

        // Invalid JSON or a non-object root leaves this map empty, so only slot defaults apply.
        var paramValues = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(recipe.RecipeParamValues))
        {
            try
            {
                using var doc = JsonDocument.Parse(recipe.RecipeParamValues);
                // String values keep their text; numbers, booleans and objects keep their raw JSON
                // text, e.g. 5 becomes "5", which TryGetInt can still parse.
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (var el in doc.RootElement.EnumerateObject())
                        // String → 取值；其他类型 → 原始 JSON 文本
                        paramValues[el.Name] = el.Value.ValueKind == JsonValueKind.String
                            ? el.Value.GetString() ?? ""
                            : el.Value.GetRawText();
            }
            catch { /* 坏 JSON 视同空 */ }
        }

        // 槽位默认值
        var slotDefaults = recipe.ParamSlots?.ToDictionary(s => s.SlotId, s => s.DefaultValue, StringComparer.Ordinal)
            ?? new Dictionary<string, object?>(StringComparer.Ordinal);

        foreach (var step in recipe.Steps)
        {
            foreach (var key in step.Params.Keys.ToList())
            {
                // Recipe values win over defaults; a reference with neither a recipe value nor a
                // non-null default is left unchanged, e.g. "${uv}" stays as that literal text.
                if (ExtractSlotRef(step.Params[key]) is { } slotId)
                {
                    if (paramValues.TryGetValue(slotId, out var v))
                    {
                        // Duplicate SlotId values make the ToDictionary call above throw, which
                        // ExecuteAsync's outer catch records as a failed run.
                        step.Params[key] = v;
                    }
                    else if (slotDefaults.TryGetValue(slotId, out var def) && def != null)
                        step.Params[key] = def.ToString() ?? "";
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Accepts a plain string or a JSON string; "${uv}" gives "uv", while "${}" is too short and
    /// any other value gives null.
    /// </summary>
    private static string? ExtractSlotRef(object? raw)
    {
        string? s = raw switch
        {
            string str => str,
            JsonElement el when el.ValueKind == JsonValueKind.String => el.GetString(),
            _ => null
        };
        return s is { Length: >= 4 } && s.StartsWith("${") && s.EndsWith("}")
            ? s[2..^1] : null;
    }

    /// <summary>错误信息含"未检测到标记"类短语时，追加试纸匹配提示。</summary>
    public static string AppendStripMatchHint(string message)
    {
        // Null or empty input returns an empty string or the input unchanged, without a hint.
        if (string.IsNullOrEmpty(message)) return message ?? "";
        // The hint is appended once, on the first phrase found, using ordinal (exact) matching.
        foreach (var phrase in MarkerNotFoundPhrases)
        {
            if (message.Contains(phrase, StringComparison.Ordinal))
                return message + "\n" + beldedor.Resources.Errors.Recipe_MarkerNotFoundHint;
        }
        return message;
    }

    /// <summary>视为"未检测到标记"的错误短语。</summary>
    private static readonly string[] MarkerNotFoundPhrases =
    {
        "未检测到圆点",
        "未检测到斑点",
        "未检测到试纸",
        "未检测到标记",
        "mark 线等距性校验失败",
    };

    #region 控制方法

    /// <summary>
    /// Pause takes effect only before the next step starts; Resume lets the polling loop in
    /// ExecuteAsync continue within about 100 ms.
    /// </summary>
    public void Pause() => IsPaused = true;
    public void Resume() => IsPaused = false;
    /// <summary>
    /// Does nothing before the first run; otherwise it cancels the current run's token, ending
    /// delays, waits and the pause loop.
    /// </summary>
    public void Stop() => _cts?.Cancel();

    #endregion
}
