/*
 * Runs one detection test at a time for the web frontend, either on a connected device through the
 * recipe executor or on an uploaded image analysed locally, and keeps every task in memory for
 * polling and events. Start checks the session, request id, product, lot gate and license, builds
 * a TaskState, registers it under the shared _gate lock and starts RunAsync without awaiting it.
 * The run methods change that state under the same lock and push snapshots through EventRaised.
 * Cancel marks the current task "cancelling", and the run method turns that into "cancelled" when
 * it next checks. Retry sends the stored request draft through Start with a new request id, and
 * each terminal path clears _current and publishes both a task update and a system update.
 */
using System.Globalization;
using System.Text.Json;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Services;
using Serilog;
using Fenrevel.Frontend;

namespace beldedor.WebUI;

public sealed class FenrevelTaskRunner
{
  /// <summary>
  /// Single lock for _requestIds, _tasks, _current, _starting and the TaskState fields written by
  /// the run methods; snapshots are taken under it so the frontend does not see a half-written
  /// state.
  /// </summary>
  private readonly object _gate = new();
  /// <summary>
  /// Maps a client requestId to the task id it produced, so a repeated Start with the same
  /// requestId returns that task instead of starting another test; entries are not removed anywhere
  /// here.
  /// </summary>
  private readonly Dictionary<string, string> _requestIds = [];
  /// <summary>
  /// Every task created by this runner, finished ones included, keyed by task id for Get, Retry and
  /// RecordIdOfTask.
  /// </summary>
  private readonly Dictionary<string, TaskState> _tasks = [];
  private readonly IDatabaseService _db;
  private readonly AppSession _session;
  private readonly LicenseService _license;
  private readonly IDeviceService _device;
  private readonly RecipeExecutorService _executor;
  private readonly LotGateService _lotGate;
  private readonly AppPaths _paths;
  private readonly IAnalysisService _analysis;
  private readonly CalibrationService _calibration;
  private readonly SyncService _sync;
  /// <summary>
  /// The task whose run is in progress; set by Start and reset to null by whichever run path
  /// finishes it.
  /// </summary>
  private TaskState? _current;
  /// <summary>Start 进行中（含 await 前的命中校验）；与 _current 同锁，防并发重复创建。</summary>
  private bool _starting;

  /// <summary>
  /// Raised with "task.updated" or "system.updated" and a snapshot dictionary, synchronously on the
  /// thread running the task and outside the lock.
  /// </summary>
  public event Action<string, object>? EventRaised;

  public FenrevelTaskRunner(IDatabaseService db, AppSession session, LicenseService license,
    IDeviceService device, RecipeExecutorService executor, LotGateService lotGate,
    AppPaths paths, IAnalysisService analysis, CalibrationService calibration, SyncService sync)
  {
    _db = db;
    _session = session;
    _license = license;
    _device = device;
    _executor = executor;
    _lotGate = lotGate;
    _paths = paths;
    _analysis = analysis;
    _calibration = calibration;
    _sync = sync;
  }

  /// <summary>
  /// Null both when no task is current and when the current one has already reached a terminal
  /// status.
  /// </summary>
  public Dictionary<string, object>? CurrentSnapshot()
  {
    lock (_gate)
    {
      return _current is { IsTerminal: false } task ? task.Snapshot() : null;
    }
  }

  /// <summary>由任务 id 换成 record id（"t-" + record id），供历史标记/报告分享/删除使用。</summary>
  public int? RecordIdOfTask(string? taskId)
  {
    // Task ids are always built as "t-" plus hex in Start, so other strings return null without
    // taking the lock; RecordId stays null until the run has created a record, for example while a
    // local image is still being analysed.
    if (string.IsNullOrEmpty(taskId) || !taskId.StartsWith("t-", StringComparison.Ordinal)) return null;
    lock (_gate)
    {
      return _tasks.TryGetValue(taskId, out var t) ? t.RecordId : null;
    }
  }

  public async Task<Dictionary<string, object>?> Start(JsonElement p)
  {
    if (_session.CurrentUser == null)
      throw new FrontendException("UNAUTHORIZED", "Please sign in first");
    string requestId = GetString(p, "requestId");
    if (requestId.Length == 0)
      throw new FrontendException("INVALID_INPUT", "requestId is required");
    lock (_gate)
    {
      // A repeated requestId returns its task even after it finished, and this check comes before
      // the running check, so a client resending the same request gets its own task back rather
      // than TASK_RUNNING.
      if (_requestIds.TryGetValue(requestId, out string? existing) && _tasks.TryGetValue(existing, out var task))
        return task.Snapshot();
      if ((_current is { IsTerminal: false }) || _starting)
        throw new FrontendException("TASK_RUNNING", "A test is already running");
      _starting = true;   // 命中校验与创建原子化（await 之前也要挡住并发）
    }
    // The finally clears _starting on every exit, including each validation exception, so a
    // rejected start does not block later ones; after registration, _current takes over the
    // blocking.
    try
    {
      string projectId = GetString(p, "projectId");
      string batch = GetString(p, "batch").Trim();
      string species = GetString(p, "species");
      string source = GetString(p, "source");
      string deviceId = GetString(p, "deviceId");
      string sampleIdRaw = GetString(p, "sampleId");

      // The project id must equal a cached product key exactly; there is no other lookup.
      var product = _db.GetCachedProducts().FirstOrDefault(x => x.ProductKey == projectId)
                    ?? throw new FrontendException("NOT_FOUND", "Unknown project");

      // The lot gate runs before the license check, so a rejected lot is reported as LOT_REJECTED
      // even if detection is also blocked; FreshPulled is kept for CountOfflineSuccess after a
      // successful run.
      var (lotResult, lotPayload) = await _lotGate.ResolveAsync(product, batch);
      if (!lotResult.CanProceed)
      {
        Log.Warning("Fenrevel tasks.start lot gate fail-closed: {ErrorKey}", lotResult.ErrorKey);
        throw new FrontendException("LOT_REJECTED", LotGateService.ErrorMessage(lotResult.ErrorKey));
      }
      // 检测锁定 → 阻断。
      string? blockReason = _license.GetDetectionBlockReason();
      if (blockReason != null)
      {
        Log.Warning("Fenrevel tasks.start 检测锁定：reason={Reason}", blockReason);
        throw new FrontendException("LICENSE_BLOCKED", LicenseService.BlockReasonMessage(blockReason));
      }
      var recipe = DetectionRecipes.BuildFromProduct(product);
      // Local image runs may have an empty recipe because they never execute steps; device runs
      // need at least one step.
      bool isLocal = source == "local";
      if (!isLocal && recipe.Steps.Count == 0)
        throw new FrontendException("NO_RECIPE_STEPS", Resources.Messages.Detection_NoRecipeSteps);
      // 检测对象/浓度公式按批次覆盖（已离线或新拉取的有效载荷；无则回退缓存协议）
      if (lotPayload != null) DetectionRecipes.InjectDetectionParams(recipe, lotPayload);
      // The lot detection type and parameters are stored on the shared executor instance for its
      // next run; the local path hands the same values straight to the analysis service.
      _executor.LotDetectionType = lotPayload?.DetectionType;
      _executor.LotDetectionParamsJson = DetectionRecipes.LotDetectionParamsJson(lotPayload);

      string localTempPath = "";
      if (isLocal)
      {
        // The uploaded image is written to disk before any device check; a missing or undecodable
        // dataUrl yields an empty path and INVALID_INPUT.
        localTempPath = MaterializeLocalImage(p);
        if (localTempPath.Length == 0)
          throw new FrontendException("INVALID_INPUT", Resources.Messages.Detection_SelectImage);
      }
      else if (!_device.IsConnected)
      {
        throw new FrontendException("DEVICE_NOT_CONNECTED", Resources.Messages.Detection_DeviceNotConnected);
      }

      // The id is "t-" plus the first 12 hex characters of a GUID, the format RecordIdOfTask
      // relies on. Without a sample id one is made from "S" and the local time as yyyyMMddHHmmss,
      // any species other than "feline" becomes "canine", and local tasks begin in "analyzing"
      // rather than "capturing".
      var task = new TaskState
      {
        Id = "t-" + Guid.NewGuid().ToString("N")[..12],
        RequestId = requestId,
        Status = isLocal ? "analyzing" : "capturing",
        SampleId = sampleIdRaw.Length > 0 ? sampleIdRaw : $"S{DateTime.Now:yyyyMMddHHmmss}",
        ProjectId = product.ProductKey,
        ProductName = product.ProductName,
        Species = species == "feline" ? "feline" : "canine",
        Batch = batch,
        Source = isLocal ? "local" : "device",
        DeviceId = deviceId,
        OperatorName = _session.CurrentUser.FullName ?? _session.CurrentUser.Username,
        Profile = ReadProfile(p),
        Request = CloneDraft(p),
        Steps = recipe.Steps.Select(s => new TaskStep
        {
          Name = s.Action,
          Label = string.IsNullOrWhiteSpace(s.StepName) ? s.GetActionDisplayName() : s.StepName,
        }).ToList()
      };
      if (isLocal) task.LocalImagePath = localTempPath;
      // All three entries are written in one locked block so Get, Cancel and a repeated Start see
      // the new task in both maps and as current at once.
      lock (_gate)
      {
        _requestIds[requestId] = task.Id;
        _tasks[task.Id] = task;
        _current = task;
      }
      Publish(task);
      // Start returns the first snapshot right away; exceptions from the run methods are handled
      // in RunAsync's catch.
      _ = RunAsync(task, recipe, product, lotPayload, lotResult.FreshPulled);
      return task.Snapshot();
    }
    finally { lock (_gate) { _starting = false; } }
  }

  public Dictionary<string, object> Cancel(JsonElement p)
  {
    // Only the current, non-terminal task with the matching id can be cancelled; "cancelling" is
    // not terminal, so a second Cancel is accepted as well.
    string taskId = GetString(p, "taskId");
    TaskState task;
    lock (_gate)
    {
      task = _current;
      if (task == null || task.Id != taskId || task.IsTerminal)
        throw new FrontendException("INVALID_STATE", "The test is not running");
      task.Status = "cancelling";
    }
    // Device runs ask the executor to stop; the run method then finalizes the task once
    // ExecuteAsync returns.
    if (task.Source == "device") _executor.Stop();
    // 本地分析不 Stop() → 软取消：RunLocalAsync 分析返回后见 cancelling，丢弃结果并收尾。
    Publish(task);
    return task.Snapshot();
  }

  /// <summary>重试：旧 draft + 新 requestId 走 Start 的同一门禁。</summary>
  public async Task<Dictionary<string, object>?> Retry(JsonElement p)
  {
    // The task is found under the lock, then CanRetry, which is set on failure or cancellation,
    // and the saved draft decide whether it may run again.
    string taskId = GetString(p, "taskId");
    TaskState task;
    lock (_gate)
    {
      if (!_tasks.TryGetValue(taskId, out task!))
        throw new FrontendException("NOT_FOUND", "Record not found");
    }
    if (!task.CanRetry || task.Request == null)
      throw new FrontendException("INVALID_STATE", "This test cannot be retried");
    // The caller's new requestId is the idempotency key, so two Retry calls with the same
    // requestId produce a single new task.
    return await StartWithRequest(task.Request, GetString(p, "requestId"));
  }

  /// <summary>重试复用 Start 的校验，只带旧 draft + 请求的 requestId（幂等键）。</summary>
  private async Task<Dictionary<string, object>?> StartWithRequest(Dictionary<string, object> draft, string requestId)
  {
    // The draft holds cloned JsonElements, which serialize back to their original JSON, so Start
    // sees the original fields again; a local retry therefore decodes the image dataUrl and writes
    // a fresh file.
    var d = new Dictionary<string, object>(draft) { ["requestId"] = requestId };
    return await Start(JsonSerializer.SerializeToElement(d));
  }

  public Dictionary<string, object> Get(JsonElement p)
  {
    // Finished tasks are returned too, because _tasks keeps them.
    string taskId = GetString(p, "taskId");
    lock (_gate)
    {
      if (!_tasks.TryGetValue(taskId, out var task))
        throw new FrontendException("NOT_FOUND", "Record not found");
      return task.Snapshot();
    }
  }

  /// <summary>
  /// Exceptions from either run path end here; FailureStage is "capture" until an analysis result
  /// has been stored on the state and "analysis" afterwards.
  /// </summary>
  private async Task RunAsync(TaskState state, Recipe recipe, CachedProduct product,
    LotEnvelopePayload? lotPayload, bool lotFreshPulled)
  {
    try
    {
      if (state.Source == "device")
        await RunDeviceAsync(state, recipe, product, lotPayload, lotFreshPulled);
      else
        await RunLocalAsync(state, recipe, product, lotPayload, lotFreshPulled);
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Fenrevel 任务 {TaskId} 执行异常", state.Id);
      lock (_gate)
      {
        state.Status = "failed";
        state.CanRetry = true;
        state.FailureStage = state.Analysis == null ? "capture" : "analysis";
        state.ErrorMessage = ex.Message;
        state.CompletedAt = DateTime.Now;
        _current = null;
      }
      Publish(state);
      PublishSystemCleared();
    }
  }

  /// <summary>
  /// Runs the recipe on the device while five local handlers mirror executor events onto the state;
  /// they are attached only for this run and detached in the finally, because the executor instance
  /// serves later tasks too.
  /// </summary>
  private async Task RunDeviceAsync(TaskState state, Recipe recipe, CachedProduct product,
    LotEnvelopePayload? lotPayload, bool lotFreshPulled)
  {
    // User id 0 is passed when no user is signed in.
    int userId = _session.CurrentUser?.Id ?? 0;

    AnalysisResult? analysis = null;
    var concentrations = new List<ConcentrationResult>();

    // cur is 1-based. For cur=3 and total=5, steps 0 and 1 become completed, step 2 running, steps
    // 3 and 4 pending, and progress reads 3/5; a total of 0 is stored as 1 and cur is clamped to
    // it.
    void AdvanceProgress(int cur, int total, string name)
    {
      lock (_gate)
      {
        // Events arriving after the task has ended change nothing.
        if (state.IsTerminal) return;
        state.ProgressCurrent = Math.Min(cur, Math.Max(total, 1));
        state.ProgressTotal = Math.Max(total, 1);
        state.ProgressLabel = name;
        for (int i = 0; i < state.Steps.Count; i++)
          state.Steps[i].Status = i < cur - 1 ? "completed" : i == cur - 1 ? "running" : "pending";
        var active = cur - 1 < state.Steps.Count ? state.Steps[cur - 1] : null;
        // A pending "cancelling" is kept so the check after ExecuteAsync still sees it; otherwise
        // the running step's name picks "analyzing" for "analyze" and "capturing" for anything
        // else.
        if (state.Status != "cancelling")
          state.Status = active?.Name == "analyze" ? "analyzing" : "capturing";
      }
      Publish(state);
    }

    void AppendLog(string msg)
    {
      lock (_gate)
        state.Logs.Add(new Dictionary<string, object?>
        {
          ["time"] = DateTime.Now.ToString("HH:mm:ss"),
          ["message"] = msg,
        });
      Publish(state);
    }

    // A null path leaves the previous image URL in place.
    void ImageCaptured(string? path)
    {
      if (path == null) return;
      lock (_gate) state.ImageUrl = ImageUrl(path);
      Publish(state);
    }

    // Only successful results are kept: the local copy feeds BuildResultPayload and state.Analysis
    // decides the failure stage in RunAsync.
    void AnalysisCompleted(AnalysisResult? r)
    {
      lock (_gate) { if (r is { Success: true }) { analysis = r; state.Analysis = r; } }
    }

    // Each event replaces the list, so the last one wins.
    void ConcentrationCalculated(List<ConcentrationResult> list)
    {
      lock (_gate) concentrations = list;
    }

    _executor.ProgressChanged += AdvanceProgress;
    _executor.LogMessage += AppendLog;
    _executor.ImageCaptured += ImageCaptured;
    _executor.AnalysisCompleted += AnalysisCompleted;
    _executor.ConcentrationCalculated += ConcentrationCalculated;

    RecipeResult exec;
    // Handlers are removed even when ExecuteAsync throws, so a later run's executor events never
    // reach this finished task.
    try { exec = await _executor.ExecuteAsync(recipe, userId, state.SampleId, state.Batch); }
    finally
    {
      _executor.ProgressChanged -= AdvanceProgress;
      _executor.LogMessage -= AppendLog;
      _executor.ImageCaptured -= ImageCaptured;
      _executor.AnalysisCompleted -= AnalysisCompleted;
      _executor.ConcentrationCalculated -= ConcentrationCalculated;
    }

    // The record id is stored even for failed or cancelled runs, so RecordIdOfTask resolves those
    // as well.
    lock (_gate) state.RecordId = exec.RecordId;
    // Species is stored as "cat" for feline and "dog" otherwise; ReadProfile guarantees each
    // profile key exists, with "" when not given.
    if (exec.RecordId is int rid)
      _db.UpdateReportSnapshot(rid, state.Species == "feline" ? "cat" : "dog",
        state.Profile.GetValueOrDefault("pet_name"), state.Profile.GetValueOrDefault("pet_description"),
        state.Profile.GetValueOrDefault("clinic_name"), state.Profile.GetValueOrDefault("veterinarian_name"),
        state.Profile.GetValueOrDefault("clinic_contact"));

    // _current is cleared before the outcome is chosen; progress is forced to total, so 0/0
    // becomes 1/1, and the all-completed step statuses are overwritten below on failure.
    lock (_gate)
    {
      state.CompletedAt = DateTime.Now;
      state.ProgressCurrent = state.ProgressTotal = Math.Max(1, state.ProgressTotal);
      state.ProgressLabel = "";
      for (int k = 0; k < state.Steps.Count; k++) state.Steps[k].Status = "completed";
      _current = null;
    }
    string terminalStatus;
    lock (_gate) terminalStatus = state.Status;
    // A pending cancel wins over the executor result: no use is deducted and no Result is built,
    // even if every step had finished.
    if (terminalStatus == "cancelling")
    {
      lock (_gate)
      {
        state.Status = "cancelled";
        state.CanRetry = true;
        state.ProgressLabel = Resources.ExecutionLog.Recipe_UserCancelled;
      }
      Publish(state);
      PublishSystemCleared();
      return;
    }
    if (exec.IsSuccess)
    {
      // The executor decides whether the run counts; the offline lot counter and a license use are
      // charged, and a failed deduction is only logged while the task still completes.
      if (exec.ShouldDeduct)
      {
        _lotGate.CountOfflineSuccess(product, state.Batch, lotFreshPulled);
        var deduct = _license.TryDeductUse(exec.RecordId);
        if (!deduct.IsSuccess)
          Log.Warning("Fenrevel 任务 {TaskId} 扣次失败（记录已留）: {Error}", state.Id, deduct.Error);
      }
      lock (_gate)
      {
        state.Status = "completed";
        state.Result = BuildResultPayload(analysis, concentrations, product, state.RecordId);
      }
    }
    else
    {
      // StepResults are matched to Steps by position. With failedIdx 2, steps 0 and 1 stay
      // completed, step 2 is failed and the rest pending; with no failed step, failedIdx is -1,
      // every step is pending and the stage is "capture".
      int failedIdx = exec.StepResults.FindIndex(s => !s.IsSuccess);
      string failedStep = failedIdx >= 0 && failedIdx < state.Steps.Count ? state.Steps[failedIdx].Name : "";
      lock (_gate)
      {
        state.Status = "failed";
        state.CanRetry = true;
        state.ErrorMessage = RecipeExecutorService.AppendStripMatchHint(exec.Error);
        state.FailureStage = failedStep == "analyze" ? "analysis" : "capture";
        for (int k = 0; k < state.Steps.Count; k++)
          state.Steps[k].Status = k < failedIdx ? "completed" : k == failedIdx ? "failed" : "pending";
        state.ProgressCurrent = 0;
      }
    }
    Publish(state);
    PublishSystemCleared();
  }

  /// <summary>
  /// Analyses an uploaded image without the device and creates the test record itself. Cancellation
  /// is soft and is checked once, after the analysis returns; an earlier Cancel only takes effect
  /// at that point.
  /// </summary>
  private async Task RunLocalAsync(TaskState state, Recipe recipe, CachedProduct product,
    LotEnvelopePayload? lotPayload, bool lotFreshPulled)
  {
    int userId = _session.CurrentUser?.Id ?? 0;

    void AppendLog(string msg)
    {
      lock (_gate)
        state.Logs.Add(new Dictionary<string, object?>
        {
          ["time"] = DateTime.Now.ToString("HH:mm:ss"),
          ["message"] = msg,
        });
      Publish(state);
    }

    AppendLog(string.Format(Resources.ExecutionLog.Local_ImageMode, Path.GetFileName(state.LocalImagePath)));

    // 条码保护：
    //   ① 当天同条码已有完成记录 → 复用其分析结果建档；② 否则本次分析建档（进历史）。
    var localDecodeStart = DateTime.UtcNow;
    // The start time is taken in UTC before decoding, so the wait below subtracts the decode time
    // as well.
    string? barcode = BarcodeService.Decode(state.LocalImagePath);
    AnalysisResult? dupAnalysis = null;
    if (!string.IsNullOrEmpty(barcode))
    {
      AppendLog(string.Format(Resources.ExecutionLog.Recipe_BarcodeFound, barcode));
      var dup = _db.FindCompletedRecordByBarcodeToday(barcode);
      if (dup != null)
      {
        AppendLog(string.Format(Resources.ExecutionLog.Recipe_BarcodeDuplicate, barcode, dup.SampleId));
        dupAnalysis = _db.GetAnalysisResult(dup.Id);
        // When today's record for this barcode has a stored analysis, it is reused and the run is
        // held back to take about as long as that record did, clamped to 3–120 s. If the original
        // took 40 s and 2 s have passed, the wait is 38 s; a 1 s original counts as 3 s, and
        // unparsable timestamps mean no wait but still reuse.
        if (dupAnalysis != null
            && DateTime.TryParse(dup.CreatedAt, null, DateTimeStyles.RoundtripKind, out var dupStart)
            && DateTime.TryParse(dup.CompletedAt, null, DateTimeStyles.RoundtripKind, out var dupEnd))
        {
          var dupElapsed = dupEnd - dupStart;
          if (dupElapsed < TimeSpan.FromSeconds(3)) dupElapsed = TimeSpan.FromSeconds(3);
          if (dupElapsed > TimeSpan.FromSeconds(120)) dupElapsed = TimeSpan.FromSeconds(120);
          var wait = dupElapsed - (DateTime.UtcNow - localDecodeStart);
          if (wait > TimeSpan.Zero)
          {
            AppendLog(Resources.ExecutionLog.Local_Analyzing);
            await Task.Delay(wait);
          }
        }
      }
      // 条码重命名须赶在图片被 /image 预览读取之前。
      try
      {
        // The new name is sample id, sanitized barcode, local timestamp and the original
        // extension, in the same directory; an existing target or any failure keeps the current
        // path.
        string safeBarcode = BarcodeService.SafeBarcodeSegment(barcode)!;
        string newPath = Path.Combine(Path.GetDirectoryName(state.LocalImagePath)!,
          $"{state.SampleId}_{safeBarcode}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(state.LocalImagePath)}");
        if (!File.Exists(newPath))
        {
          File.Move(state.LocalImagePath, newPath);
          state.LocalImagePath = newPath;
        }
      }
      catch (Exception ex) { Log.Warning(ex, "本地图片条码重命名失败（保留原名）"); }
    }

    // ImageUrl 用的是重命名后的最终路径，否则预览 404。
    lock (_gate)
    {
      state.ImageUrl = ImageUrl(state.LocalImagePath);
      state.ProgressLabel = Resources.ExecutionLog.Local_Analyzing;
    }
    Publish(state);

    // The algorithm type comes from the recipe; dot count and radii come from the lot payload,
    // with 4, 20 and 80 passed as defaults.
    string algoType = recipe.AlgorithmType;
    int numDots = DetectionRecipes.LotParamInt(lotPayload, "num_dots", 4);
    int minR = DetectionRecipes.LotParamInt(lotPayload, "min_radius", 20);
    int maxR = DetectionRecipes.LotParamInt(lotPayload, "max_radius", 80);
    AnalysisResult analysis;
    // A reused analysis gets this upload's path so the new record points at the new image.
    if (dupAnalysis != null)
    {
      analysis = dupAnalysis;
      analysis.ImageFilePath = state.LocalImagePath;
    }
    else
    {
      try
      {
        // Analysis exceptions are handled here with stage "analysis" instead of reaching RunAsync.
        analysis = await _analysis.AnalyzeWithGracefulDegradationAsync(
          state.LocalImagePath, numDots, minR, maxR, algoType,
          lotPayload?.DetectionType,
          DetectionRecipes.LotDetectionParamsJson(lotPayload));
      }
      catch (Exception ex)
      {
        lock (_gate)
        {
          state.Status = "failed";
          state.CanRetry = true;
          state.FailureStage = "analysis";
          state.ErrorMessage = ex.Message;
          state.CompletedAt = DateTime.Now;
          _current = null;
        }
        Publish(state);
        PublishSystemCleared();
        return;
      }
    }

    string statusAfterAnalysis;
    lock (_gate) statusAfterAnalysis = state.Status;
    // The finished analysis is discarded and no record is created.
    if (statusAfterAnalysis == "cancelling")
    {
      lock (_gate)
      {
        state.Status = "cancelled";
        state.CanRetry = true;
        state.CompletedAt = DateTime.Now;
        state.ProgressLabel = Resources.ExecutionLog.Recipe_UserCancelled;
        _current = null;
      }
      Publish(state);
      PublishSystemCleared();
      return;
    }

    // A failed analysis ends the task without creating a record.
    if (!analysis.Success)
    {
      lock (_gate)
      {
        state.Status = "failed";
        state.CanRetry = true;
        state.FailureStage = "analysis";
        state.ErrorMessage = RecipeExecutorService.AppendStripMatchHint(analysis.Error);
        state.CompletedAt = DateTime.Now;
        _current = null;
      }
      Publish(state);
      PublishSystemCleared();
      return;
    }

    // An image that fails the strip check ends the task without a record, and its mark count goes
    // into the error message.
    if (!AllergenMaps.IsStripValid(analysis))
    {
      int markCount = AllergenMaps.MarkCount(analysis);
      Log.Warning("Fenrevel 本地图片选型校验失败: mark={Mark}（应为 20/21），本次不建档", markCount);
      lock (_gate)
      {
        state.Status = "failed";
        state.CanRetry = true;
        state.FailureStage = "analysis";
        state.ErrorMessage = string.Format(Resources.Messages.Detection_StripMismatch, markCount);
        state.CompletedAt = DateTime.Now;
        _current = null;
      }
      Publish(state);
      PublishSystemCleared();
      return;
    }

    // Display names are applied according to species before the result is stored on the state.
    AllergenMaps.ApplyNames(analysis, state.Species == "feline");
    lock (_gate)
    {
      state.Analysis = analysis;
    }
    AppendLog(string.Format(Resources.ExecutionLog.Local_AnalysisDone, analysis.NumDotsDetected, analysis.ProcessingTimeMs));

    // The record is created with the user-entered batch; a QR lot number read by the analysis can
    // replace it below.
    int recordId = _db.CreateTestRecord(userId, state.SampleId, recipe.ProductId,
      recipe.ProductKey, recipe.ProducerTenantId, recipe.ProducerName,
      recipe.ProductVersionSeq, recipe.CalibrationVersion, recipe.RecipeId, state.Batch);
    if (!string.IsNullOrEmpty(barcode)) _db.SetRecordBarcode(recordId, barcode);
    _db.UpdateReportSnapshot(recordId,
      state.Species == "feline" ? "cat" : "dog",
      state.Profile.GetValueOrDefault("pet_name"),
      state.Profile.GetValueOrDefault("pet_description"),
      state.Profile.GetValueOrDefault("clinic_name"),
      state.Profile.GetValueOrDefault("veterinarian_name"),
      state.Profile.GetValueOrDefault("clinic_contact"));
    _db.AddImage(recordId, Path.GetFileName(state.LocalImagePath), state.LocalImagePath, "local", 0);
    _db.SaveAnalysisResult(recordId, state.LocalImagePath, analysis);

    // 批次号一致性：以分析返回的二维码批号回填记录；QR 缺失/解码失败则保留用户/产品批次。
    if (!string.IsNullOrWhiteSpace(analysis.QrLotNumber))
    {
      // 记录里的批次（gate 校验批次）与二维码对比：以二维码（印刷批号）为准、
      // 覆盖填错的批次，仅记不一致。
      string? gateLot = _db.GetTestRecord(recordId)?.LotNo;
      // A mismatch is only logged; when the QR lot is present it overwrites both the record and
      // the task's batch, and that batch is what CountOfflineSuccess receives below.
      if (!string.IsNullOrEmpty(gateLot)
          && !string.Equals(gateLot, analysis.QrLotNumber, StringComparison.OrdinalIgnoreCase))
        Log.Warning("批次号不一致（Fenrevel 本地）：gate={GateLot}，二维码={QrLot}（以二维码为准纠偏 record {RecordId}）",
          gateLot, analysis.QrLotNumber, recordId);
      _db.UpdateLotNo(recordId, analysis.QrLotNumber);
      lock (_gate)
        state.Batch = analysis.QrLotNumber;
    }

    // All concentration results are saved before the record is marked completed and queued for
    // sync.
    var concentrations = _calibration.ComputeForAnalysis(analysis, recipe.ProductKey);
    foreach (var c in concentrations)
      _db.SaveConcentrationResult(recordId, c);
    _db.CompleteTestRecord(recordId, TestCompletionStatus.Completed, null);
    _sync.EnqueueRecord(recordId);

    // Reusing a duplicate's analysis charges neither the lot counter nor the license; only a fresh
    // analysis does.
    if (dupAnalysis == null)
    {
      _lotGate.CountOfflineSuccess(product, state.Batch, lotFreshPulled);
      var deduct = _license.TryDeductUse(recordId);
      if (!deduct.IsSuccess)
        Log.Warning("Fenrevel 任务 {TaskId} 扣次失败（记录已留）: {Error}", state.Id, deduct.Error);
    }

    // The record id, final status and result are set together with clearing _current, so a
    // snapshot never shows "completed" without its result.
    lock (_gate)
    {
      state.RecordId = recordId;
      state.Status = "completed";
      state.CompletedAt = DateTime.Now;
      state.Result = BuildResultPayload(analysis, concentrations, product, recordId);
      _current = null;
    }
    Publish(state);
    PublishSystemCleared();
  }

  private Dictionary<string, object?> BuildResultPayload(AnalysisResult? analysis,
    List<ConcentrationResult> concentrations, CachedProduct product, int? recordId)
  {
    // Grid results become a fixed 10×10 matrix in row-major order, 100 entries, with rows lettered
    // A–J; row 3, column 7 is key "C7", which looks up a stored review override replacing the
    // computed grade.
    if (analysis?.IsGridResult == true)
    {
      var grid = analysis.TestGrid!;
      // Overrides exist only once a record id is known; without one, final grades equal the
      // original ones.
      var overrides = recordId is int rid
        ? A7ReviewStore.Load(_db, rid).Overrides
        : new Dictionary<string, int>();
      var values = new List<double>(A7ReportData.GradeCount);
      var originalGrades = new List<int>(A7ReportData.GradeCount);
      var finalGrades = new List<int>(A7ReportData.GradeCount);
      for (int row = 1; row <= 10; row++)
        for (int col = 1; col <= 10; col++)
        {
          // 整块矩阵一个源：DotResult{GrayMean}→A7ReportData.AuOfDot/GradeFromAu。
          var cell = grid.FirstOrDefault(c => c.Row == row && c.Col == col);
          // A missing or empty cell counts as 0 AU and still gets a grade, so the list always has
          // every position.
          double au = cell == null || cell.IsEmpty ? 0.0 : A7ReportData.AuOfDot(new DotResult { GrayMean = cell.GrayMean });
          int orig = A7ReportData.GradeFromAu(au);
          values.Add(au);
          originalGrades.Add(orig);
          string key = $"{(char)('A' + row - 1)}{col}";
          finalGrades.Add(overrides.TryGetValue(key, out int o) ? o : orig);
        }
      return new Dictionary<string, object?>
      {
        ["kind"] = "allergen",
        ["rawAu"] = values,
        ["unit"] = "AU",
        ["originalGrades"] = originalGrades,
        ["finalGrades"] = finalGrades,
        ["durationMs"] = analysis.ProcessingTimeMs,
        ["detectedPointCount"] = analysis.NumDotsDetected,
        ["itemCount"] = A7ReportData.GradeCount,
      };
    }
    // One item per concentration, numbered item-1, item-2 and so on, each named after the product.
    // A value of 3.5 flagged abnormal shows as "3.5 ↑", 2.0 shows as "2", and a null value shows
    // as "-".
    var items = concentrations.Select((c, i) =>
    {
      string display = c.Concentration is double v ? v.ToString("0.##") + (c.IsAbnormal ? " ↑" : "") : "-";
      return new Dictionary<string, object?>
      {
        ["id"] = $"item-{i + 1}",
        ["names"] = new Dictionary<string, string> { ["zh"] = product.ProductName },
        ["displayValue"] = display,
        ["unit"] = c.Unit,
      };
    }).ToList();
    return new Dictionary<string, object?>
    {
      ["kind"] = "general",
      ["items"] = items,
      ["durationMs"] = analysis?.ProcessingTimeMs,
      ["itemCount"] = items.Count,
    };
  }

  /// <summary>dataUrl 落临时文件。</summary>
  private string MaterializeLocalImage(JsonElement p)
  {
    // Expects image.dataUrl in the form "<meta>,<base64>". Missing pieces, a missing comma or
    // invalid base64 all return "", which Start reports as INVALID_INPUT.
    if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("image", out var img) || img.ValueKind != JsonValueKind.Object) return "";
    if (!img.TryGetProperty("dataUrl", out var du) || du.ValueKind != JsonValueKind.String) return "";
    string url = du.GetString()!;
    int comma = url.IndexOf(',');
    if (comma < 0) return "";
    string meta = url[..comma];
    string b64 = url[(comma + 1)..];
    try
    {
      byte[] bytes = Convert.FromBase64String(b64);
      // The meta text only picks the extension: "png", then "webp", otherwise ".jpg".
      string ext = meta.Contains("png") ? ".png" : meta.Contains("webp") ? ".webp" : ".jpg";
      string imageDir = AppPaths.EffectiveImageBase(_db, _paths.ImageBasePath);
      string dir = Path.Combine(imageDir, "incoming");
      Directory.CreateDirectory(dir);
      // Files go to an "incoming" folder under the effective image base, named by local time plus
      // 8 GUID hex characters.
      string path = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}{ext}");
      File.WriteAllBytes(path, bytes);
      return path;
    }
    catch (Exception ex)
    {
      Log.Warning(ex, "Fenrevel 本地图片 dataUrl 解码失败");
      return "";
    }
  }

  private static Dictionary<string, string> ReadProfile(JsonElement p)
  {
    // All five keys are always present, so the GetValueOrDefault calls in the run methods get ""
    // rather than null for missing fields; non-string values and unknown keys are ignored.
    var dict = new Dictionary<string, string>
    { ["pet_name"] = "", ["clinic_contact"] = "", ["clinic_name"] = "", ["veterinarian_name"] = "", ["pet_description"] = "" };
    if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("profile", out var prof) && prof.ValueKind == JsonValueKind.Object)
      foreach (var key in dict.Keys.ToList())
        if (prof.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String) dict[key] = v.GetString() ?? "";
    return dict;
  }

  /// <summary>重试快照（draft）：跳过 requestId/language。</summary>
  private static Dictionary<string, object?> CloneDraft(JsonElement p)
  {
    var dict = new Dictionary<string, object?>();
    if (p.ValueKind != JsonValueKind.Object) return dict;
    foreach (var prop in p.EnumerateObject())
    {
      if (prop.Name is "requestId" or "language") continue;
      // Each value is cloned because a JsonElement depends on its JsonDocument, which may be
      // disposed after the request; the clone stays usable for a later Retry.
      dict[prop.Name] = prop.Value.Clone();
    }
    return dict;
  }

  private static string FileUrl(string path) => "file:///" + path.Replace('\\', '/');

  internal static string BuildImageUrl(string imageRoot, string path)
  {
    // The root ends in exactly one separator, so a sibling folder such as "images2" is not taken
    // to be inside "images"; the comparison ignores case.
    string root = Path.GetFullPath(imageRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    string fullPath = Path.GetFullPath(path);
    if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return FileUrl(fullPath);
    string relative = fullPath[root.Length..].Replace('\\', '/');
    // Each relative segment is escaped on its own, so a file "incoming\a b.png" under the root
    // yields "incoming/a%20b.png" while keeping the slashes.
    return "https://images.fenrevel.local/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
  }

  /// <summary>
  /// The image root is resolved again on every call through EffectiveImageBase.
  /// </summary>
  private string ImageUrl(string path)
    => BuildImageUrl(AppPaths.EffectiveImageBase(_db, _paths.ImageBasePath), path);

  private void Publish(TaskState state)
  {
    Dictionary<string, object?> snap;
    // The snapshot is built under the lock and the event raised outside it, so handlers never run
    // while _gate is held.
    lock (_gate) { snap = state.Snapshot(); }
    EventRaised?.Invoke("task.updated", snap);
  }

  private void PublishSystemCleared()
  {
    // A task that ends after a newer one started must not clear that one, so the current task is
    // sent as it is now (null when none runs).
    EventRaised?.Invoke("system.updated", new Dictionary<string, object?> { ["currentTask"] = CurrentSnapshot() });
  }

  /// <summary>
  /// A non-object payload, a missing property and a non-string value all yield "".
  /// </summary>
  private static string GetString(JsonElement p, string name)
    => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
      ? v.GetString() ?? "" : "";

  /// <summary>
  /// Name is the recipe action, and "analyze" switches the task to "analyzing"; Status moves
  /// through pending, running, completed or failed.
  /// </summary>
  private sealed class TaskStep
  {
    public string Name = "";
    public string Label = "";
    public string Status = "pending";
  }

  /// <summary>
  /// Status runs through "capturing" or "analyzing", then optionally "cancelling", and ends as
  /// "completed", "failed" or "cancelled".
  /// </summary>
  private sealed class TaskState
  {
    public string Id = "";
    public string RequestId = "";
    public string Status = "capturing";
    public string SampleId = "";
    public string ProjectId = "";
    public string ProductName = "";
    public string Species = "canine";
    public string Batch = "";
    public string Source = "device";
    public string DeviceId = "";
    public string OperatorName = "";
    public Dictionary<string, string> Profile = [];
    public Dictionary<string, object?>? Request;
    public string LocalImagePath = "";
    public string? ImageUrl;
    public int? RecordId;
    public List<TaskStep> Steps = [];
    public readonly List<Dictionary<string, object?>> Logs = [];
    public string ProgressLabel = "";
    public int ProgressCurrent;
    public int ProgressTotal;
    public AnalysisResult? Analysis;
    public Dictionary<string, object?>? Result;
    public string? ErrorMessage;
    public string? FailureStage;
    public bool CanRetry;
    public DateTime CreatedAt = DateTime.Now;
    public DateTime? CompletedAt;

    /// <summary>
    /// "cancelling" is not terminal, so the task stays current and cannot be retried until its run
    /// finishes.
    /// </summary>
    public bool IsTerminal => Status is "completed" or "failed" or "cancelled";

    /// <summary>
    /// revision is always 1 and revisions is always empty; canReview needs both "completed" and a
    /// built result, and the error object appears only when a message is set.
    /// </summary>
    public Dictionary<string, object?> Snapshot()
    {
      Dictionary<string, object?>? error = null;
      if (!string.IsNullOrEmpty(ErrorMessage))
        error = new Dictionary<string, object?> { ["message"] = ErrorMessage };
      return new Dictionary<string, object?>
      {
        ["id"] = Id,
        ["revision"] = 1,
        ["sampleId"] = SampleId,
        ["projectId"] = ProjectId,
        ["project"] = new Dictionary<string, object?>
        {
          ["id"] = ProjectId,
          ["names"] = new Dictionary<string, string> { ["zh"] = ProductName },
          ["productKey"] = ProjectId,
          ["productName"] = ProductName,
        },
        ["species"] = Species,
        ["batch"] = Batch,
        ["profile"] = Profile,
        ["operator"] = OperatorName,
        ["createdAt"] = CreatedAt.ToString("O"),
        ["completedAt"] = CompletedAt?.ToString("O"),
        ["status"] = Status,
        ["source"] = Source,
        ["request"] = Request,
        ["imageUrl"] = ImageUrl,
        ["result"] = Result,
        ["advice"] = "",
        ["canReview"] = Status == "completed" && Result != null,
        ["revisions"] = new List<object?>(),
        ["progress"] = new Dictionary<string, object?>
        {
          ["current"] = ProgressCurrent,
          ["total"] = ProgressTotal,
          ["label"] = new Dictionary<string, string> { ["zh"] = ProgressLabel ?? "" },
        },
        ["steps"] = Steps.Select(s => (object?)new Dictionary<string, object?>
        {
          ["name"] = s.Name,
          ["labels"] = new Dictionary<string, string> { ["zh"] = s.Label },
          ["status"] = s.Status,
        }).ToList(),
        ["logs"] = Logs,
        ["error"] = error,
        ["canRetry"] = CanRetry,
        ["failureStage"] = FailureStage,
      };
    }
  }
}
