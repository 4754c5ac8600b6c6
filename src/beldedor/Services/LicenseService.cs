/*
 * Keeps the device's local usage license: total and consumed use counts stored through
 * IDatabaseService and sealed with an HMAC keyed by the device serial. GetDetectionBlockReason and
 * CanLaunchAlgorithmService reject on missing provisioning, clock rollback against the
 * LastKnownGoodUtc high-water mark, HMAC mismatch or an overdue sync; detection also checks the
 * offline-use limit and balance. TryDeductUse signs the next state and hands it to DeductUse with
 * an idempotency key, and a timer-driven reconcile retries deductions for completed records
 * lacking a usage log. SyncWithCloudAsync uploads unsynced usage logs, then ApplySyncResponse
 * overwrites the counts, resets the offline counter and re-signs.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Options;
using Serilog;

namespace beldedor.Services;

public class LicenseService
{
    // HMAC 盐值（v2 为当前实现；若将来调整公式须 globally bump）
    private const string SALT = "ov-license-salt-v2";

    // 选项兜底默认值（单一来源在 LicenseOptions 属性初始化器；此处仅 DI 注入缺失时的兜底）
    private const int DEFAULT_OFFLINE_USES_ALLOWED = 10;
    private const int DEFAULT_FORCE_SYNC_AFTER_DAYS = 10;
    private const int DEFAULT_ROLLBACK_TOLERANCE_MINUTES = 5;
    private const int DEFAULT_RECONCILE_INTERVAL_SECONDS = 300;

    private readonly IDatabaseService _db;
    private readonly ICloudService _cloud;
    private readonly IClock _clock;
    private readonly string _deviceSerialPath;
    private readonly ILogger _log = Log.ForContext<LicenseService>();
    /// <summary>
    /// Optional; when it is null, Telemetry is null and every telemetry call is skipped.
    /// </summary>
    private readonly IServiceProvider? _services;

    private readonly int _offlineUsesAllowed;
    private readonly int _forceSyncAfterDays;
    private readonly TimeSpan _rollbackTolerance;
    private readonly int _reconcileIntervalSeconds;
    private readonly bool _devAllowUnlicensed;

    /// <summary>
    /// Only StartReconcileTimer sets this, and only StopReconcileTimer clears it.
    /// </summary>
    private System.Threading.Timer? _reconcileTimer;
    /// <summary>
    /// 0 or 1, switched with Interlocked so a timer tick that arrives while a reconcile is still
    /// running returns at once.
    /// </summary>
    private int _reconcileRunning;

    /// <summary>
    /// Each license option falls back to its constant when options, Value or License is null, and
    /// an injected IClock replaces the system clock for every time check in this class.
    /// </summary>
    public LicenseService(IDatabaseService db, ICloudService cloud, AppPaths paths, IOptions<beldedor.Options.TerminalOptions>? options = null, IClock? clock = null, IServiceProvider? services = null)
    {
        _db = db;
        _cloud = cloud;
        _services = services;
        _deviceSerialPath = Path.Combine(paths.BaseDataPath, "license_device_serial.txt");
        var lic = options?.Value?.License;
        _offlineUsesAllowed = lic?.OfflineUsesAllowed ?? DEFAULT_OFFLINE_USES_ALLOWED;
        _forceSyncAfterDays = lic?.ForceSyncAfterDays ?? DEFAULT_FORCE_SYNC_AFTER_DAYS;
        _rollbackTolerance = TimeSpan.FromMinutes(lic?.ClockRollbackToleranceMinutes ?? DEFAULT_ROLLBACK_TOLERANCE_MINUTES);
        _reconcileIntervalSeconds = lic?.ReconcileIntervalSeconds ?? DEFAULT_RECONCILE_INTERVAL_SECONDS;
        _devAllowUnlicensed = lic?.DevAllowUnlicensed ?? false;
        _clock = clock ?? SystemClock.Instance;
    }

    /// <summary>
    /// Resolved from the provider on each access rather than held in a field.
    /// </summary>
    private TelemetryService? Telemetry => _services?.GetService<TelemetryService>();

    /// <summary>
    /// Created lazily. The first read writes "LIC-" plus the first 8 hex digits of a new GUID (12
    /// characters in all), and every read returns the trimmed file contents, so the serial lasts as
    /// long as the file does.
    /// </summary>
    public string DeviceSerial
    {
        get
        {
            if (!File.Exists(_deviceSerialPath))
            {
                File.WriteAllText(_deviceSerialPath, $"LIC-{Guid.NewGuid():N}"[..12]);
            }
            return File.ReadAllText(_deviceSerialPath).Trim();
        }
    }

    /// <summary>
    /// A missing license row reads as 0 remaining.
    /// </summary>
    public int RemainingUses => _db.GetLicenseInfo()?.Remaining ?? 0;
    /// <summary>
    /// Provisioned means a row exists with a positive TotalUses; a row with TotalUses 0 counts as
    /// unprovisioned.
    /// </summary>
    public bool IsProvisioned => _db.GetLicenseInfo() is { } i && i.TotalUses > 0;

    /// <summary>
    /// Returns 64 lowercase hex characters. The leading "v2" tag keeps its input distinct from the
    /// v1 layout, and null timestamps are signed as empty strings.
    /// </summary>
    private string ComputeHmac(LicenseInfo info)
    {
        // The signed data uses the row's serial when present, while the key below is always built
        // from the device's own serial file.
        var serial = info.DeviceSerial ?? DeviceSerial;
        var key = Encoding.UTF8.GetBytes(DeviceSerial + "|" + SALT);

        // v2：HMAC covers consumed_uses + offline_uses_since_sync + last_known_good_utc + device_serial
        // 确保任一篡改（含重置离线计数、回拨时钟高水位、替换序列号）都会被检测
        var data =
            Encoding.UTF8.GetBytes($"v2|{serial}|{info.TotalUses}|{info.ConsumedUses}|{info.OfflineUsesSinceSync}|{info.LastSyncAt ?? ""}|{info.LastKnownGoodUtc ?? ""}");

        using var hmac = new HMACSHA256(key);
        var hash = hmac.ComputeHash(data);
        return Convert.ToHexString(hash).ToLower();
    }

    // v1 旧 HMAC（legacy 行兼容；随后续 markSynced/同步自然滚动升级）
    private string ComputeHmacV1(LicenseInfo info)
    {
        // Same key as v2, but the data has no version tag and omits OfflineUsesSinceSync, so a v1
        // match does not cover the offline counter.
        var serial = info.DeviceSerial ?? DeviceSerial;
        var key = Encoding.UTF8.GetBytes(DeviceSerial + "|" + SALT);
        var data =
            Encoding.UTF8.GetBytes($"{serial}|{info.TotalUses}|{info.ConsumedUses}|{info.LastSyncAt ?? ""}|{info.LastKnownGoodUtc ?? ""}");
        using var hmac = new HMACSHA256(key);
        var hash = hmac.ComputeHash(data);
        return Convert.ToHexString(hash).ToLower();
    }

    // 验证 HMAC 是否匹配（v1/v2）；Hmac 空值仅在未初始化（无次数/无消耗）时放行，否则视为不匹配（经同步重签恢复）
    private bool HmacMatches(LicenseInfo info)
    {
        // An empty Hmac passes only for an all-zero row; for example, TotalUses 5 with an empty
        // Hmac is a mismatch.
        if (string.IsNullOrEmpty(info.Hmac))
            return info.TotalUses == 0 && info.ConsumedUses == 0 && info.OfflineUsesSinceSync == 0;
        // Either version is accepted; ApplySyncResponse and TryDeductUse always write the v2 form.
        return info.Hmac == ComputeHmac(info) || info.Hmac == ComputeHmacV1(info);
    }

    // 时钟回拨检测：observed 远早于已见过的最远时间锚（LastKnownGoodUtc，高水位）→ 视为回拨
    // 设计取舍：比较对象为单调高水位而非真实最近同步时间。
    // observed < LastKnownGoodUtc - tolerance 被判回拨（含“已越过 forceSync 后回拨到宽限期内”绕过窗口）；
    // 这是有意加严的设计选择：回拨只能发生在 observed < anchor 时，任何
    // observed >= anchor - tolerance 的回拨都无法解锁被锁死的业务（余额/HMAC 不依赖时间）。
    // fail-closed（HMAC 不匹配/余额软上限）仍是后续防线。
    private bool IsClockRolledBack(LicenseInfo info, DateTimeOffset observed)
    {
        // With no anchor, or one that fails to parse, rollback cannot be detected and the check
        // passes.
        if (string.IsNullOrEmpty(info.LastKnownGoodUtc)) return false;
        if (!DateTimeOffset.TryParse(info.LastKnownGoodUtc, out var anchor)) return false;
        // With the default 5-minute tolerance and an anchor at 10:00, an observed 09:56 passes and
        // 09:54 counts as rollback.
        return observed < anchor - _rollbackTolerance;
    }

    // 高水位推进：取 observed 与当前 LKG 的较大值（单调 max，解析失败则用 observed）
    private static string AdvanceHighWaterMark(string? current, DateTimeOffset observed)
    {
        // The result is an ISO 8601 round-trip ("O") string; a null or unparsable current value is
        // replaced by observed.
        if (!DateTimeOffset.TryParse(current, out var cur)) return observed.ToString("O");
        // Monotonic: with the mark at 12:00, observing 11:00 keeps 12:00 and observing 13:00 moves
        // it to 13:00.
        return (observed > cur ? observed : cur).ToString("O");
    }

    // 是否可以执行检测（离线次数限制）
    public bool CanPerformDetection => GetDetectionBlockReason() == null;

    // 阻断原因键（可本地化）：null=可执行；not_provisioned/sync_expired/clock_rollback/hmac_mismatch/offline_limit/no_balance
    public string? GetDetectionBlockReason()
    {
        // Checks run in a fixed order and the first failure is returned; for example, a
        // rolled-back clock reports clock_rollback even when the HMAC is also wrong.
        var info = _db.GetLicenseInfo();
        if (info is null || info.TotalUses == 0)
            return _devAllowUnlicensed ? null : "not_provisioned";

        var observed = _clock.UtcNow;

        // 时钟回拨检测
        if (IsClockRolledBack(info, observed))
            return "clock_rollback";

        // HMAC 校验
        if (!HmacMatches(info)) return "hmac_mismatch";

        // 强制同步检查
        if (!string.IsNullOrEmpty(info.LastSyncAt))
        {
            // An empty or unparsable LastSyncAt skips the sync-age test entirely.
            if (DateTimeOffset.TryParse(info.LastSyncAt, out var lastSync))
            {
                // With 10 days allowed, a sync 10.5 days ago gives TotalDays 10.5 > 10 and blocks;
                // exactly 10 days passes.
                if ((observed - lastSync).TotalDays > _forceSyncAfterDays)
                    return "sync_expired";
            }
        }

        // 离线次数检查
        if (info.OfflineUsesSinceSync >= _offlineUsesAllowed)
            return "offline_limit";

        // The offline limit above blocks at equality, so with 10 allowed, counts 0 to 9 pass; zero
        // or negative Remaining then blocks.
        if (info.Remaining <= 0) return "no_balance";

        return null;
    }

    // 阻断原因键 → 本地化消息（调用方在 Result.Fail 时使用；服务层不依赖 UI）
    public static string BlockReasonMessage(string? reason) => reason switch
    {
        "not_provisioned"  => beldedor.Resources.Messages.License_LockedNotProvisioned,
        "clock_rollback"   => beldedor.Resources.Messages.License_LockedClockRollback,
        "hmac_mismatch"    => beldedor.Resources.Messages.License_LockedTampered,
        "sync_expired"     => beldedor.Resources.Messages.License_LockedSyncExpired,
        "offline_limit"    => beldedor.Resources.Messages.License_LockedOfflineLimit,
        _                  => beldedor.Resources.Messages.Detection_NoQuota,
    };

    // 是否可以启动检测服务（需要完整同步）
    // Dev 宽限：未授权时 bypass。
    public bool CanLaunchAlgorithmService
    {
        // Runs the same checks in the same order as GetDetectionBlockReason up to the sync-age
        // test, with no offline-limit or balance check. Each rejection emits a license.rejected
        // event with stage "launch", and an overdue sync is reported there as force_sync_expired.
        get
        {
            var info = _db.GetLicenseInfo();
            if (info is null || info.TotalUses == 0)
            {
                // The dev bypass returns true without telemetry.
                if (_devAllowUnlicensed) return true;
                Telemetry?.CaptureEvent("license.rejected", new { stage = "launch", reason = "not_provisioned" });
                return false;
            }

            var observed = _clock.UtcNow;

            // 时钟回拨检测（对齐 GetDetectionBlockReason / TryDeductUse）
            if (IsClockRolledBack(info, observed))
            {
                Telemetry?.CaptureEvent("license.rejected", new { stage = "launch", reason = "clock_rollback" });
                return false;
            }

            // HMAC 完整性（v1/v2）
            if (!HmacMatches(info))
            {
                Telemetry?.CaptureEvent("license.rejected", new { stage = "launch", reason = "hmac_mismatch" });
                return false;
            }

            // 强制同步检查
            if (!string.IsNullOrEmpty(info.LastSyncAt))
            {
                if (DateTimeOffset.TryParse(info.LastSyncAt, out var lastSync))
                {
                    if ((observed - lastSync).TotalDays > _forceSyncAfterDays)
                    {
                        Telemetry?.CaptureEvent("license.rejected", new { stage = "launch", reason = "force_sync_expired" });
                        return false;
                    }
                }
            }

            return true;
        }
    }

    // 检测执行时调用：同时扣次 + 写离线记录
    public Result TryDeductUse(int? testRecordId)
    {
        // A missing row becomes an empty LicenseInfo. Only the rollback test runs here, not the
        // HMAC, sync or balance checks, so other rejections arrive as DeductUse's error key.
        var info = _db.GetLicenseInfo() ?? new LicenseInfo();
        var observed = _clock.UtcNow;

        // 扣次前再校验一次时钟（运行期回拨/跨日等，检测已开始）：拒绝扣次
        if (IsClockRolledBack(info, observed))
        {
            _log.Warning("扣次时检测到系统时钟回拨，拒绝（observed={Observed}, anchor={Anchor}）", observed, info.LastKnownGoodUtc);
            Telemetry?.CaptureEvent("license.rejected", new { stage = "detect", reason = "clock_rollback" });
            return Result.Fail("License_ClockRollback");
        }

        try
        {
            // Offline is judged by the cloud login state at deduction time, and only offline
            // deductions increment OfflineUsesSinceSync.
            bool isOffline = !_cloud.IsLoggedIn;
            // The usage timestamp and the advanced high-water mark come from the same observed
            // instant.
            var consumedAt = observed.ToString("O");

            // idempotencyKey 优先用 testRecord 的 OwnHash；
            // 无 testRecordId/无可用 OwnHash 时回退到确定/足熵 key（同一 serial+testRecordId 必为同一 key，幂等对账安全）。
            string idempotencyKey;
            // A record with an OwnHash gets "deduct-{serial}-{hash}", and one without gets
            // "deduct-{serial}-42" for record 42. Repeated calls for the same record reuse the
            // key, while calls without a record id get a fresh random GUID each time.
            if (testRecordId.HasValue)
            {
                var rec = _db.GetTestRecord(testRecordId.Value);
                var hash = rec?.OwnHash;
                idempotencyKey = string.IsNullOrEmpty(hash)
                    ? $"deduct-{DeviceSerial}-{testRecordId.Value}"
                    : $"deduct-{DeviceSerial}-{hash}";
            }
            else
            {
                idempotencyKey = Guid.NewGuid().ToString("N");
            }

            // The HMAC below covers the state after this use: consumed plus one, the offline count
            // possibly plus one, and the advanced mark.
            var consumedBefore = info.ConsumedUses;
            var newConsumed = consumedBefore + 1;

            var nextInfo = new LicenseInfo
            {
                TotalUses = info.TotalUses,
                ConsumedUses = newConsumed,
                LastSyncAt = info.LastSyncAt,
                DeviceSerial = DeviceSerial,
                OfflineUsesSinceSync = info.OfflineUsesSinceSync + (isOffline ? 1 : 0),
                LastKnownGoodUtc = AdvanceHighWaterMark(info.LastKnownGoodUtc, observed),
            };
            nextInfo.Hmac = ComputeHmac(nextInfo);

            var (success, before, after, errKey) = _db.DeductUse(
                testRecordId, idempotencyKey, isOffline, consumedAt, consumedBefore,
                nextInfo.LastKnownGoodUtc, nextInfo.DeviceSerial, nextInfo.Hmac
            );

            if (!success)
            {
                // 补扣若遇到 testRecord 已被并发路径抢扣 → 视作成功（跳过，幂等）。
                if (errKey == "License_AlreadyDeducted")
                {
                    _log.Information("扣次跳过：testRecord={Tr} 已有 usage_log（并发补扣竞态败者），不重复计费", testRecordId);
                    return Result.Ok();
                }
                _log.Warning("扣次被拒：testRecord={Tr} key={Key}", testRecordId, errKey);
                // A null errKey is reported as deduct_failed in telemetry and as
                // License_DeductFailed in the result.
                Telemetry?.CaptureEvent("license.rejected", new { stage = "detect", reason = errKey ?? "deduct_failed" });
                return Result.Fail(errKey ?? "License_DeductFailed");
            }

            _log.Information("扣次: testRecord={Tr}, 剩余 {Before}->{After} ({Mode})", testRecordId, before, after, isOffline ? "离线" : "在线");
            return Result.Ok();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "扣次失败");
            Telemetry?.CaptureEvent("license.rejected", new { stage = "detect", reason = "deduct_exception" }, ex);
            // Any exception, from GetTestRecord or DeductUse for instance, becomes a failed Result
            // carrying the message, the License_DeductFailed key and the exception.
            return Result.Fail(string.Format(beldedor.Resources.Errors.License_DeductFailed, ex.Message), "License_DeductFailed", ex);
        }
    }

    // 漏扣对账：补扣已完成但缺 usage_log 的记录（补扣失败的留待干预）
    public Task ReconcilePendingDeductsAsync()
    {
        // 不依赖 CanLaunchAlgorithmService：已完成结果必须计费；余额为 0 无法补扣 → DeductUse 直接失败。
        var ids = _db.FindCompletedRecordIdsWithoutUsageLog();
        // Runs synchronously and always returns a completed task, so the timer callback's await
        // finishes only after every retry has run.
        if (ids.Count == 0)
        {
            _log.Information("启动对账：无漏扣记录");
            return Task.CompletedTask;
        }

        _log.Information("启动对账：发现 {N} 条 Completed 未计费记录，尝试补扣", ids.Count);

        // 存在遗留的 null test_record_id usage_log 时，补扣可能重复计费；
        // 这些记录留待干预/清理（不自动补扣，避免双计费）。
        if (_db.HasUsageLogWithNullTestRecordId())
        {
            _log.Warning("启动对账：检测到遗留 null test_record_id usage_log（Task-3 前设备路径），跳过自动补扣（{N} 条潜在孤儿留待干预/同步清理）", ids.Count);
            return Task.CompletedTask;
        }

        // Records are retried one by one; a failure is logged and the loop continues, and a
        // License_AlreadyDeducted answer from TryDeductUse counts as success.
        foreach (var id in ids)
        {
            var r = TryDeductUse(id);
            if (r.IsSuccess)
                _log.Information("启动对账：record {Id} 补扣成功", id);
            else
                _log.Warning("启动对账：record {Id} 补扣失败（可能余额不足），留待干预: {Err}", id, r.ErrorKey);
        }
        return Task.CompletedTask;
    }

    // 启动对账定时器（仅对本地记录补扣对账，不重新采集摄像头/DetectLot）
    public void StartReconcileTimer()
    {
        // A second start is a no-op while a timer exists.
        if (_reconcileTimer is not null) return;
        // The first tick comes one full interval after start (300 seconds by default), not
        // immediately, and then repeats at that interval.
        _reconcileTimer = new System.Threading.Timer(async _ =>
        {
            // Only the tick that swaps 0 to 1 runs; the finally block resets the flag even when
            // the reconcile throws.
            if (Interlocked.CompareExchange(ref _reconcileRunning, 1, 0) != 0) return;
            try { await ReconcilePendingDeductsAsync(); }
            finally { Interlocked.Exchange(ref _reconcileRunning, 0); }
        }, null, TimeSpan.FromSeconds(_reconcileIntervalSeconds), TimeSpan.FromSeconds(_reconcileIntervalSeconds));
    }

    public void StopReconcileTimer()
    {
        _reconcileTimer?.Dispose();
        // Clearing the field lets a later StartReconcileTimer create a new timer.
        _reconcileTimer = null;
    }

    // 与云端同步次数（上传 usage_log，下载余额）
    public async Task<LicenseSyncResp?> SyncWithCloudAsync()
    {
        // 未登录时主动尝试自动重登，避免设备永不同步。
        bool loggedIn = _cloud.IsLoggedIn || await _cloud.EnsureLoggedInAsync();
        // Returns null both here and when the upload fails, leaving the local license row and the
        // sync flags untouched.
        if (!loggedIn)
        {
            _log.Warning("未登录云端（自动重登未成功），跳过次数同步");
            return null;
        }

        // 发送本地未同步的 usage_log（使用 IdempotencyKey 作为唯一标识）
        var unsynced = _db.GetUnsyncedUsageLogs();
        // A null TestRecordId is sent as an empty string.
        var logsToUpload = unsynced
            .Select(l => new UsageLogReq
            {
                TestRecordId = l.TestRecordId?.ToString() ?? "",
                IdempotencyKey = l.IdempotencyKey,
                ConsumedAt = l.ConsumedAt,
                PrevHash = l.PrevHash,
                OwnHash = l.OwnHash,
                BalanceBefore = l.BalanceBefore,
                BalanceAfter = l.BalanceAfter,
            })
            .ToList();

        var syncResult = await _cloud.SyncUsageAsync(logsToUpload);
        if (!syncResult.IsSuccess) return null;

        var resp = syncResult.Value;

        // 应用服务端响应；按服务端 ack 标记已同步
        ApplySyncResponse(resp, _clock.UtcNow);
        // Only logs from the list read before upload can be marked, so logs written during the
        // upload stay unsynced for the next round.
        _db.MarkUsageLogsSynced(SelectIdsToMark(unsynced, resp.Results));

        _log.Information("次数同步完成: total={Total}, consumed={Consumed}, remaining={Remaining}, 上传={Inserted}",
            resp.TotalUses, resp.ConsumedUses, resp.RemainingUses, resp.Inserted);
        return resp;
    }

    // 仅把服务端 Results 已 ack 的 IdempotencyKey 对应本地 Id 标记 Synced=1
    // （服务端失败/低置信记录留 Synced=0 重试）；results 空（null/Count==0，向后兼容旧服务端）→ eager 标记上传内全部
    public static List<int> SelectIdsToMark(IReadOnlyList<UsageLogEntry> unsynced, List<UsageLogAck>? results)
    {
        // Unsynced keys A, B, C with acks for A and C mark only the ids of A and C; null or empty
        // results mark all three.
        if (results is null || results.Count == 0)
            return unsynced.Select(x => x.Id).ToList();
        var ackedKeys = results.Select(a => a.IdempotencyKey).ToHashSet();
        return unsynced.Where(x => ackedKeys.Contains(x.IdempotencyKey)).Select(x => x.Id).ToList();
    }

    // 把服务端同步响应应用到本地 license_info（与 HMAC）
    public void ApplySyncResponse(LicenseSyncResp resp, DateTimeOffset fallbackNow)
    {
        // Server counts replace local counts outright, and the offline counter restarts at zero.
        var info = _db.GetLicenseInfo() ?? new LicenseInfo();
        info.TotalUses = resp.TotalUses;
        info.ConsumedUses = resp.ConsumedUses;
        info.OfflineUsesSinceSync = 0;

        // LastSyncAt 取服务端 ServerTime（服务端为时间权威）；null/解析失败则用设备 fallbackNow
        if (!string.IsNullOrEmpty(resp.ServerTime) && DateTimeOffset.TryParse(resp.ServerTime, out var serverTime))
        {
            // A parsed ServerTime becomes the new high-water mark even when it is earlier than the
            // old one, so the server can move the rollback anchor back.
            info.LastSyncAt = resp.ServerTime;
            info.LastKnownGoodUtc = resp.ServerTime; // 高水位对齐服务端时间
        }
        else
        {
            // On this path LastKnownGoodUtc keeps its previous value.
            info.LastSyncAt = fallbackNow.ToString("O");
        }

        info.DeviceSerial = DeviceSerial;
        // Signed last so the v2 HMAC covers every field set above, including the refreshed serial.
        info.Hmac = ComputeHmac(info);
        _db.UpsertLicenseInfo(info);
    }
}
