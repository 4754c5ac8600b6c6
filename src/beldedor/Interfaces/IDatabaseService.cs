/*
 * Contract for the terminal's local database facade, grouped by area: users and passwords, cached
 * products and the device binding, and the reagent lot cache with its offline counters. It also
 * covers test records with their images and results, recent devices, key/value config, the record
 * sync queue, calibration profiles, the licence row with its usage log, and the telemetry queue.
 * Most data comes back as beldedor.Models read models, while reagent lots and telemetry events use
 * the data-layer entities under the te alias. DeductUse takes the consumed count expected before
 * the deduction together with the new last-known-good time, serial and HMAC, and returns whether
 * it deducted, the balances and the last own hash.
 */
using beldedor.Models;
using te = BeldeDor.Data.Terminal.Entities;

namespace beldedor.Interfaces;

/// <summary>终端本地数据库门面（DatabaseService）：实体映射为读模型，每次调用独立作用域。</summary>
public interface IDatabaseService
{
    // ===== Users =====
    User? VerifyUser(string username, string password);
    bool CreateUser(string username, string password, string role, string fullName);
    List<User> GetUsers();
    bool DeleteUser(int userId);
    bool VerifyPassword(int userId, string password);
    bool ChangePassword(int userId, string oldPassword, string newPassword);
    /// <summary>
    /// Unlike ChangePassword, this takes no old password.
    /// </summary>
    bool ResetPassword(int userId, string newPassword);

    // ===== Cached products / device binding =====
    void UpsertProduct(CachedProduct product);
    List<CachedProduct> GetCachedProducts();
    void UpsertDeviceBinding(DeviceBindingInfo binding);
    DeviceBindingInfo? GetDeviceBinding();

    // ===== Reagent lot cache =====
    te.ReagentLotCacheEntity? GetReagentLot(string productKey, string lotNo);
    void UpsertReagentLot(te.ReagentLotCacheEntity entity);
    int IncrementReagentLotOfflineUses(string productKey, string lotNo);
    /// <summary>
    /// Works on the same per-lot offline state that IncrementReagentLotOfflineUses counts, kept in
    /// the entity's OfflineUses and FirstOfflineAt.
    /// </summary>
    void ResetReagentLotOffline(string productKey, string lotNo);
    List<te.ReagentLotCacheEntity> ListReagentLotsByProduct(string productKey);
    List<te.ReagentLotCacheEntity> ListAllReagentLots();
    void MarkReagentLotRecalled(int lotId);

    // ===== Test records =====
    int CreateTestRecord(int userId, string sampleId, int productId, string productKey,
        int producerTenantId, string producerName, int productVersionSeq,
        string calibrationVersion, string recipeId = "", string? lotNo = null);
    void AddImage(int recordId, string filename, string filePath, string imageType, int stepNumber);
    void CompleteTestRecord(int recordId, TestCompletionStatus status, string? errorKey = null);
    void UpdateReaderFields(int recordId, string readerId, long? readerCounter,
        string imageHash, long? seqNonce, string readerSig);
    void UpdateDetectionId(int recordId, string detectionId);
    void UpdateLotNo(int recordId, string lotNo);
    void SetRecordBarcode(int recordId, string barcode);
    TestRecord? FindCompletedRecordByBarcodeToday(string barcode);
    void UpdateReportSnapshot(int recordId, string? species, string? petName, string? petDescription,
        string? hospitalName, string? doctorName, string? phoneNumber);
    List<int> FindCompletedRecordIdsWithoutUsageLog();
    List<TestRecord> ListCompletedRecordsWithoutUsageLog();
    TestRecord? GetTestRecord(int recordId);
    bool MarkUploadAbandoned(int recordId);
    /// <summary>
    /// With no argument, at most 50 records are requested.
    /// </summary>
    List<TestRecord> GetTestRecords(int limit = 50);

    // ===== Device cache =====
    void SaveDevice(string deviceName, string ipAddress, int port);
    /// <summary>
    /// With no argument, at most 5 devices are requested.
    /// </summary>
    List<DiscoveredDevice> GetRecentDevices(int limit = 5);

    // ===== Config =====
    string? GetConfig(string key);
    void SetConfig(string key, string value);

    // ===== Sync queue =====
    void EnqueueSync(int recordId, string action);
    List<int> ListUnsyncedTerminalRecordIds();
    bool EnsureSyncEnqueued(int recordId, string action, bool reviveDead);
    /// <summary>QueueId = 队列项 id，Id = 记录 id，SyncType = 动作（upload_record / upload_images）。</summary>
    List<(int QueueId, int Id, string SyncType)> GetPendingSyncItems();
    /// <summary>
    /// queueId is the QueueId from GetPendingSyncItems, not the record id returned beside it.
    /// </summary>
    void UpdateSyncStatus(int queueId, string status);
    /// <summary>
    /// Takes the queue item id, like UpdateSyncStatus.
    /// </summary>
    void RemoveSyncItem(int queueId);

    // ===== Images =====
    List<ImageRecord> GetExpiredImages(int keepRecords, int keepDays);
    void MarkImageSynced(int imageId, string cloudUrl);
    void MarkRecordSynced(int recordId, string cloudId);
    List<ImageRecord> GetImagesForRecord(int recordId);

    // ===== Analysis / concentration results =====
    void SaveAnalysisResult(int recordId, string imagePath, AnalysisResult result);
    AnalysisResult? GetAnalysisResult(int recordId);
    void SaveConcentrationResult(int recordId, ConcentrationResult result);
    List<ConcentrationResult> GetConcentrationResults(int recordId);
    /// <summary>
    /// Bulk form of GetConcentrationResults keyed by record id, the same shape as the
    /// resultsByRecordId argument of ICloudService.UploadRecordsBatchAsync.
    /// </summary>
    Dictionary<int, List<ConcentrationResult>> ListConcentrationResults(int[] recordIds);

    // ===== Calibration profiles / product version =====
    void SaveCalibrationProfile(string productKey, string ovcalJson, string algorithm,
        string? calibrationId = null, int? versionSeq = null, string? producerName = null, int? producerId = null);
    string? GetCalibrationProfileJson(string productKey);
    int? GetProductVersionSeq(string productKey);

    // ===== License =====
    LicenseInfo? GetLicenseInfo();
    void UpsertLicenseInfo(LicenseInfo info);
    List<UsageLogEntry> GetUnsyncedUsageLogs();
    void MarkUsageLogsSynced(IEnumerable<int> ids);
    bool HasUsageLogWithNullTestRecordId();
    (bool deducted, int balanceBefore, int balanceAfter, string? lastOwnHash) DeductUse(
        int? testRecordId, string idempotencyKey, bool wasOffline, string consumedAt,
        int expectedConsumedBefore, string newLastKnownGoodUtc, string deviceSerial, string newHmac);

    // ===== Telemetry queue =====
    void EnqueueTelemetry(te.TelemetryEventEntity e);
    List<te.TelemetryEventEntity> GetPendingTelemetry(int batchSize);
    void MarkTelemetrySynced(int id);
    void TrimTelemetryOverflow(int cap);
    /// <summary>
    /// Unlike MarkTelemetrySynced, this reports a bool outcome.
    /// </summary>
    bool IncrementTelemetryRetry(int id);
}
