/*
 * Drains a local sync queue on a timer. Each round pushes detection records in batches, then their
 * images, then usage logs and telemetry to the cloud, and then starts background reader-lease
 * delivery and a heartbeat. A round begins by logging in if needed and re-enqueueing unsynced
 * records, so queue items lost earlier come back. An Interlocked flag skips a round while the
 * previous one still runs. Records go before images because image upload needs the record's cloud
 * id. Fields hold failure streaks, the last-success UTC date and the login state across rounds.
 */
using Microsoft.Extensions.Options;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Options;
using beldedor.Resources;
using Serilog;

namespace beldedor.Services
{
    /// <summary>
    /// 异步同步服务：定时扫描 SyncQueue，推送检测记录和图片到云端
    /// </summary>
    public class SyncService
    {
        private readonly ICloudService _cloud;
        private readonly IDatabaseService _db;
        private readonly TelemetryService _telemetry;
        private readonly IDeviceService? _device;                  // 可选：为 null 时跳过租约投递与心跳
        private readonly IDeviceSerialProvider? _deviceSerialProvider;   // 同上
        private readonly LicenseService? _license;                       // 可选：同步周期中上传用量日志
        /// <summary>
        /// Seconds between timer ticks after the first one.
        /// </summary>
        private readonly int _intervalSeconds;
        private readonly int _initialDelaySeconds;
        /// <summary>
        /// Maximum records per cloud batch call; chunks larger queues into several calls within one
        /// round.
        /// </summary>
        private readonly int _recordBatchSize;
        private readonly int _imageBatchSize;
        private readonly int _telemetryBatchSize;
        /// <summary>
        /// UTC date on which sync.succeeded was last emitted; null at construction, so the first
        /// completed round of a process always emits one.
        /// </summary>
        private DateTime? _lastSuccessDate;                // 当日首次成功登记
        /// <summary>
        /// Consecutive rounds whose record batch call failed; LogBatchStreak resets it to zero on
        /// the next success after logging the recovery.
        /// </summary>
        private int _recordsFailStreak;                    // records batch-endpoint 失败连续轮次
        private int _telemetryFailStreak;                  // telemetry batch-endpoint 失败连续轮次
        /// <summary>
        /// False initially and after a failed login check, so the next logged-in round reconciles
        /// with reviveDead: true and then sets it back.
        /// </summary>
        private bool _wasLoggedIn;                         // 掉线→重连边沿：对账时复活死信
        private System.Threading.Timer? _timer;
        private int _syncRunning; // 0=空闲 1=执行中（Interlocked 重入防护）

        public event Action<string>? LogMessage;
        public event Action? RecordsSynced;
        public bool IsSyncing { get; private set; }
        private readonly ILogger _log = Log.ForContext<SyncService>();

        public SyncService(
            ICloudService cloud,
            IDatabaseService db,
            TelemetryService telemetry,
            IOptions<TerminalOptions>? options = null,
            IDeviceService? device = null,
            IDeviceSerialProvider? deviceSerialProvider = null,
            LicenseService? license = null)
        {
            _cloud = cloud;
            _db = db;
            _telemetry = telemetry;
            _device = device;
            _deviceSerialProvider = deviceSerialProvider;
            _license = license;
            // Options, its Value and its Sync section may each be null; any missing piece falls
            // back to the literal on its line, e.g. no options gives a 60 s interval, a 10 s first
            // delay and batch sizes of 50 records, 10 images and 50 telemetry events.
            var sync = options?.Value?.Sync;
            _intervalSeconds = sync?.IntervalSeconds ?? 60;
            _initialDelaySeconds = sync?.InitialDelaySeconds ?? 10;
            _recordBatchSize = sync?.RecordBatchSize ?? 50;
            _imageBatchSize = sync?.ImageBatchSize ?? 10;
            _telemetryBatchSize = sync?.TelemetryBatchSize ?? 50;
        }

        /// <summary>启动定时同步。intervalSeconds 为空读 <see cref="SyncOptions.IntervalSeconds"/>（默认 60）。</summary>
        public void Start(int? intervalSeconds = null)
        {
            var interval = intervalSeconds ?? _intervalSeconds;
            // The async lambda runs as a fire-and-forget callback, so errors are caught inside it;
            // the first tick comes after the initial delay, then one every interval, whether or
            // not the previous round has finished.
            _timer = new System.Threading.Timer(
                async _ =>
                {
                    try { await ProcessQueueAsync(); }
                    catch (Exception ex) { _log.Error(ex, "定时同步轮次异常"); }
                },
                null,
                TimeSpan.FromSeconds(_initialDelaySeconds),
                TimeSpan.FromSeconds(interval));
        }

        /// <summary>停止定时同步</summary>
        public void Stop()
        {
            // Disposing stops future ticks only; a round already running carries on to its end.
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// 检测记录保存后调用，将其放入上传队列。
        /// 入队后由 <see cref="ProcessQueueAsync"/> 消费（不在此同步跑，避免阻塞 UI）。
        /// </summary>
        public void EnqueueRecord(int recordId)
        {
            // Each record gets two queue items; within a round all upload_record items are handled
            // before any upload_images item, so the cloud id can exist before its images are sent.
            _db.EnqueueSync(recordId, "upload_record");
            _db.EnqueueSync(recordId, "upload_images");
        }

        public async Task ProcessQueueAsync()
        {
            // The round is skipped when not logged in and re-login fails; clearing _wasLoggedIn
            // makes the next successful round revive dead-letter items.
            if (!_cloud.IsLoggedIn && !await _cloud.EnsureLoggedInAsync())
            {
                _wasLoggedIn = false;
                return;
            }
            // 重入防护：上一轮仍在推送中就跳过本轮（Timer 不等前一个 async 回调）
            if (Interlocked.CompareExchange(ref _syncRunning, 1, 0) != 0)
                return;
            // IsSyncing and the reentrancy flag are both reset in finally, so an exception
            // anywhere in the round frees the guard for the next tick.
            IsSyncing = true;
            try
            {
            // 对账：重新入队「未上云却无 pending 的记录」；掉线→重登录边沿同时复活死信。
            ReconcilePendingUploads(reviveDead: !_wasLoggedIn);
            // Set only after reconciliation, so dead items are revived once per reconnect, not on
            // every round.
            _wasLoggedIn = true;
            // The snapshot is taken after reconciliation, so it can include items that step just
            // enqueued.
            var items = _db.GetPendingSyncItems();

            // 先进行数据上传（按批上传）
            var uploadRecordItems = items.Where(i => i.SyncType == "upload_record").ToList();
            if (uploadRecordItems.Any())
            {
                // An exception anywhere in the record phase marks every upload_record item from
                // the snapshot failed and records a sync.failed event; image, usage and telemetry
                // phases still run.
                try
                {
                    // 先取出本轮待上传记录并定位各自队列项；
                    // 记录已被删除的 stale 队列项一律消费掉，否则会每轮反复重试。
                    var recordsById = new Dictionary<int, TestRecord>();
                    var staleQueueItems = new List<(int QueueId, int RecordId)>();
                    foreach (var item in uploadRecordItems)
                    {
                        // item.Id is the record id; QueueId identifies the queue row.
                        var record = _db.GetTestRecord(item.Id);
                        // Missing records are collected and removed after the loop, abandoned ones
                        // removed at once; both are consumed so they stop being retried.
                        if (record == null)
                        {
                            // 记录已不存在 → 移除队列项，下次将不再重试
                            staleQueueItems.Add((item.QueueId, item.Id));
                            continue;
                        }
                        // 上传已永久放弃的记录直接消费队列项
                        if (record.UploadAbandoned)
                        {
                            _db.RemoveSyncItem(item.QueueId);
                            continue;
                        }
                        // Keyed by record id: two queue items for one record share one entry, and
                        // both are matched again by record id when results come back.
                        recordsById[item.Id] = record;
                    }
                    foreach (var (queueId, _) in staleQueueItems)
                    {
                        _db.RemoveSyncItem(queueId);
                    }

                    if (recordsById.Any())
                    {
                        var recordIds = recordsById.Keys.ToArray();

                        // 一次取出本批所有记录的浓度结果
                        var resultsByRecordId = _db.ListConcentrationResults(recordIds);

                        var rejectedErrors = new List<string>();
                        bool recordsSynced = false;
                        // Chunks follow dictionary order; e.g. 120 records with batch size 50 make
                        // three calls of 50, 50 and 20.
                        foreach (var chunk in recordsById.Values.Chunk(_recordBatchSize))
                        {
                            var chunkList = chunk.ToList();
                            var chunkRecordIds = chunkList.Select(r => r.Id).ToHashSet();

                            var recordBatchRes = await _cloud.UploadRecordsBatchAsync(chunkList, resultsByRecordId);
                            // The streak is passed by ref, so the count lives in the field across
                            // rounds.
                            LogBatchStreak("检测记录批次", recordBatchRes, ref _recordsFailStreak);

                            // 按 client_id 回写逐条结果
                            foreach (var item in uploadRecordItems.Where(i => chunkRecordIds.Contains(i.Id)))
                            {
                                // Per-record results are keyed by the record's OwnHash, which
                                // serves as the client id.
                                var cid = recordsById[item.Id].OwnHash ?? "";
                                // Inserted and duplicate both mean the cloud holds the record, so
                                // it is marked with the returned cloud id and dequeued; a failed
                                // call, a missing key or any other status leaves the item queued
                                // as failed.
                                if (recordBatchRes.IsSuccess
                                    && recordBatchRes.Value.TryGetValue(cid, out var entry)
                                    && (entry.Status == "inserted" || entry.Status == "duplicate"))
                                {
                                    _db.MarkRecordSynced(item.Id, entry.CloudId);
                                    _db.RemoveSyncItem(item.QueueId);
                                    recordsSynced = true;
                                }
                                else
                                {
                                    _db.UpdateSyncStatus(item.QueueId, "failed");
                                    if (recordBatchRes.IsSuccess
                                        && recordBatchRes.Value.TryGetValue(cid, out var re)
                                        && re.Status == "rejected" && !string.IsNullOrEmpty(re.Error))
                                    {
                                        // Only rejected entries that carry an error text feed the
                                        // user message below.
                                        rejectedErrors.Add(re.Error);
                                    }
                                }
                            }
                        }

                        if (rejectedErrors.Count > 0)
                        {
                            // Distinct codes are mapped to user text, but the count is the total
                            // rejected, e.g. three rejections with two codes report 3 and two
                            // reasons.
                            var reasons = string.Join("、", rejectedErrors.Distinct().Select(MapRejectReason));
                            _log.Warning(
                                "云端拒收 {Count} 条检测记录：{Reasons}（设备激活与登录账号须为同一医院）",
                                rejectedErrors.Count, reasons);
                            LogMessage?.Invoke(string.Format(ExecutionLog.Sync_RecordsRejected, rejectedErrors.Count, reasons));
                        }
                        // Raised at most once per round, when any chunk synced at least one
                        // record.
                        if (recordsSynced)
                            RecordsSynced?.Invoke(); // 有记录上云时通知 UI 刷新
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "UploadRecord batch 失败");
                    LogMessage?.Invoke(string.Format(ExecutionLog.Sync_Failed, ex.Message));
                    foreach (var item in uploadRecordItems)
                    {
                        _db.UpdateSyncStatus(item.QueueId, "failed");
                    }
                    _telemetry.CaptureEvent("sync.failed", new { op = "records" },
                        ex);
                }
            }

            // 再进行图片上传（逐条记录）
            foreach (var item in items.Where(i => i.SyncType == "upload_images"))
            {
                // Each image item has its own try, so one record's exception marks only its own
                // queue item failed.
                try
                {
                    // False includes records still lacking a cloud id, so their images wait for a
                    // later round after the record upload has succeeded.
                    bool success = await UploadImages(item.Id);
                    if (success) _db.RemoveSyncItem(item.QueueId);
                    else _db.UpdateSyncStatus(item.QueueId, "failed");
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "UploadImages 失败 recordId={RecordId}", item.Id);
                    LogMessage?.Invoke(string.Format(ExecutionLog.Sync_Failed, ex.Message));
                    _db.UpdateSyncStatus(item.QueueId, "failed");
                    _telemetry.CaptureEvent("sync.failed", new { op = "images", recordId = item.Id },
                        ex);
                }
            }

            // 用量日志：有未同步日志时上传，失败留 unsynced 下轮补传
            try
            {
                // Runs only when a LicenseService was supplied and unsynced usage logs exist; a
                // null response is only left unlogged.
                if (_license != null && _db.GetUnsyncedUsageLogs().Count > 0)
                {
                    var resp = await _license.SyncWithCloudAsync();
                    if (resp != null)
                        _log.Information("usage 自动同步完成: remaining={Remaining} consumed={Consumed}",
                            resp.RemainingUses, resp.ConsumedUses);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "usage 自动同步失败（留 unsynced 下轮重试）");
                _telemetry.CaptureEvent("sync.failed", new { op = "usage" }, ex);
            }

            // telemetry batch 上传
            try
            {
                // The batch size is both the fetch argument and the chunk size; when the fetch
                // returns no more than that, the loop makes a single call.
                var pending = _db.GetPendingTelemetry(_telemetryBatchSize);
                if (pending.Any())
                {
                    foreach (var chunk in pending.Chunk(_telemetryBatchSize))
                    {
                        var chunkList = chunk.ToList();
                        var teleRes = await _cloud.UploadTelemetryBatchAsync(chunkList);
                        LogBatchStreak("telemetry batch", teleRes, ref _telemetryFailStreak);
                        if (!teleRes.IsSuccess) break; // 整批失败，下轮重试
                        foreach (var ev in chunkList)
                        {
                            // Events absent from the response stay pending untouched; true marks
                            // an event synced, false bumps its retry count, and a true return from
                            // IncrementTelemetryRetry is logged as a dead letter.
                            if (teleRes.Value.TryGetValue(ev.EventId, out var ok))
                            {
                                if (ok)
                                {
                                    _db.MarkTelemetrySynced(ev.Id);
                                }
                                else
                                {
                                    // 被拒：累加重试次数，达上限放弃
                                    if (_db.IncrementTelemetryRetry(ev.Id))
                                        _log.Warning("telemetry 死信：type={Type} contentHash={Hash}（cloud 持续拒，达重试上限放弃——疑似 version-skew 未知 type）",
                                            ev.EventType, ev.ContentHash);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "telemetry batch 异常");
            }

            // 每个 UTC 日首次完成同步周期时记录 sync.succeeded
            var today = DateTime.UtcNow.Date;
            // Each phase above catches its own errors, so this runs on any round that gets this
            // far, even when some phase failed.
            if (_lastSuccessDate != today)
            {
                _telemetry.CaptureEvent("sync.succeeded");
                _lastSuccessDate = today;
            }

            // 后台拉读卡器租约并投递设备
            TryDeliverReaderLeaseAsync();

            // 后台推送设备心跳
            TryPushReaderHeartbeatAsync();
            }
            finally
            {
                IsSyncing = false;
                Interlocked.Exchange(ref _syncRunning, 0);
            }
        }

        /// <summary>
        /// 对账：把未上云的 terminal 记录重新入队（upload_record + upload_images）。
        /// reviveDead 为 true 时同时复活死信队列项。
        /// </summary>
        private void ReconcilePendingUploads(bool reviveDead)
        {
            // Only re-enqueued upload_record items are counted, e.g. 3 unsynced ids of which 2
            // lacked a record item log 2; the images item is ensured for every id as well.
            var ids = _db.ListUnsyncedTerminalRecordIds();
            if (ids.Count == 0) return;
            int reenq = 0;
            foreach (var id in ids)
            {
                if (_db.EnsureSyncEnqueued(id, "upload_record", reviveDead)) reenq++;
                _db.EnsureSyncEnqueued(id, "upload_images", reviveDead);
            }
            if (reenq > 0)
                _log.Information("同步对账：{Count} 条未上云记录重新入队（死信复活={Revive}；含 F21 前存量回填）",
                    reenq, reviveDead);
        }

        // 连续失败计数：首轮失败 Warning，后续 Debug，恢复时记一条。
        private void LogBatchStreak<T>(string what, Result<T> result, ref int streak)
        {
            // On success the streak resets only when positive, logging the recovery once; e.g.
            // three failures then a success log Warning, Debug, Debug, then Information with a
            // streak of 3.
            if (result.IsSuccess)
            {
                if (streak > 0)
                {
                    _log.Information("{What:l} 上传恢复（此前连续失败 {Streak} 轮）", what, streak);
                    streak = 0;
                }
                return;
            }
            streak++;
            if (streak == 1)
                _log.Warning("{What:l} 上传失败，留 pending 待重试：{Cause:l}", what, result.Error);
            else
                _log.Debug("{What:l} 上传失败（连续第 {Streak} 轮），留 pending 待重试：{Cause:l}", what, streak, result.Error);
        }

        /// <summary>
        /// 拒收原因 → 用户文案。
        /// </summary>
        private static string MapRejectReason(string error) => error switch
        {
            "device_not_claimed" => "设备未绑定当前登录医院（换医院账号登录须重新激活设备）",
            "reader_sig_invalid" => "读卡器签名校验失败（读卡器可能未在云端登记）",
            "counter_regress" => "读卡器计数回退（疑似数据被回放）",
            _ => error,
        };

        /// <summary>手动刷新读卡器租约：必要时登录，拉取租约并投递设备。
        /// 返回是否成功；异常静默吞掉不抛。</summary>
        public async Task<bool> RefreshReaderLeaseNowAsync()
        {
            // Returns false without a call when no device or serial provider was supplied, or when
            // login fails; unlike the background variant it awaits delivery and reports the
            // outcome.
            if (_device == null || _deviceSerialProvider == null) return false;
            if (!_cloud.IsLoggedIn && !await _cloud.EnsureLoggedInAsync()) return false;
            try
            {
                var lease = await _cloud.FetchReaderLeaseAsync(_deviceSerialProvider.Serial);
                if (!lease.IsSuccess)
                {
                    _log.Warning("补租约失败（云端）: {Error}", lease.Error);
                    return false;
                }
                await _device.DeliverReaderLeaseAsync(lease.Value.signedPayload, lease.Value.signature);
                _log.Information("补租约已投递设备 {Serial}", _deviceSerialProvider.Serial);
                return true;
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "补租约异常");
                return false;
            }
        }

        /// <summary>后台读取设备心跳 JSON 并推送云端（Fire-and-forget，静默吞错）。</summary>
        private void TryPushReaderHeartbeatAsync()
        {
            if (_device == null || _deviceSerialProvider == null) return;
            // Needs an existing login; no login attempt is made here.
            if (!_cloud.IsLoggedIn) return;
            // Not awaited: the round ends without waiting for the heartbeat.
            Task.Run(async () =>
            {
                try
                {
                    var json = await _device.GetHeartbeatJsonAsync();
                    // An empty heartbeat from the device means nothing is pushed.
                    if (string.IsNullOrEmpty(json)) return;
                    await _cloud.PushReaderHeartbeatAsync(_deviceSerialProvider.Serial, json);
                }
                catch (Exception ex)
                {
                    _log.Debug(ex, "TryPushReaderHeartbeatAsync 失败（静默吞——心跳为监控非计费锚）");
                }
            });
        }

        /// <summary>后台拉读卡器租约并投递设备（Fire-and-forget，静默吞错）。</summary>
        private void TryDeliverReaderLeaseAsync()
        {
            // Same preconditions as the heartbeat; the fetch and delivery run in the background
            // and are not awaited by the round.
            if (_device == null || _deviceSerialProvider == null) return;
            if (!_cloud.IsLoggedIn) return;
            Task.Run(async () =>
            {
                try
                {
                    var lease = await _cloud.FetchReaderLeaseAsync(_deviceSerialProvider.Serial);
                    if (!lease.IsSuccess) return; // 静默——失败不影响入队
                    await _device.DeliverReaderLeaseAsync(lease.Value.signedPayload, lease.Value.signature);
                }
                catch (Exception ex)
                {
                    _log.Debug(ex, "TryDeliverReaderLeaseAsync 失败（静默吞——租约非计费锚）");
                }
            });
        }

        private async Task<bool> UploadRecord(int recordId)
        {
            var record = _db.GetTestRecord(recordId);
            if (record == null) return true;

            var response = await _cloud.UploadRecordAsync(record);
            return response.IsSuccess;
        }

        /// <summary>
        /// 上传当前 record 的待传图片（按批上传）。
        /// 本地文件已丢失的图片跳过，并写一条面向用户的 LogMessage。
        /// </summary>
        private async Task<bool> UploadImages(int recordId)
        {
            // True for missing or abandoned records so the image item is dequeued; false when
            // CloudId is empty or not an integer, keeping the item for retry.
            var record = _db.GetTestRecord(recordId);
            if (record == null) return true;

            // 永久放弃的记录不上传图片，直接消费队列项
            if (record.UploadAbandoned) return true;

            // 记录尚无云端 id：可重试失败，留待下轮
            int cloudRecordId;
            if (string.IsNullOrEmpty(record.CloudId) || !int.TryParse(record.CloudId, out cloudRecordId))
                return false;

            var images = _db.GetImagesForRecord(recordId);
            // 只上传本地文件仍存在的图片；"本地丢失"的跳过并告知用户
            var candidates = images.Where(img => !img.Synced && File.Exists(img.FilePath)).ToList();
            foreach (var lost in images.Where(img => !img.Synced && !File.Exists(img.FilePath)))
            {
                LogMessage?.Invoke(string.Format(ExecutionLog.Sync_ImageMissingLocal, lost.Id, lost.FilePath));
            }

            if (!candidates.Any()) return true;

            // Each chunk is committed before the next, so if the third of three chunks of 10
            // fails, 20 images stay marked synced and only the rest retry.
            foreach (var chunk in candidates.Chunk(_imageBatchSize))
            {
                var pairs = chunk.Select(img => (img.Id, img.FilePath)).ToList();

                var batchRes = await _cloud.UploadImagesBatchAsync(pairs, cloudRecordId);
                if (!batchRes.IsSuccess) return false; // 本轮 SyncQueue 标 failed，下轮重试

                // Each pair links a local image id to the cloud image id returned for it.
                foreach (var (imageId, cloudImageId) in batchRes.Value)
                {
                    _db.MarkImageSynced(imageId, cloudImageId);
                }
            }
            return true;
        }
    }
}
