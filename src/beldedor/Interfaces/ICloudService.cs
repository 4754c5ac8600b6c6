/*
 * Contract for the terminal's cloud API client. It covers login and session checks, uploads of
 * records, telemetry and images, and lookups of products, producers and keys. It also covers the
 * reader heartbeat and lease, licence usage sync, device registration and activation, version
 * checks, reagent lots and algorithm packages. Most calls return Result or Result<T>, so failures
 * come back as values; some return bool, string or a response object directly.
 */
using beldedor.Models;
using TelemetryEventEntity = BeldeDor.Data.Terminal.Entities.TelemetryEventEntity;

namespace beldedor.Interfaces;

/// <summary>云端 API 客户端（CloudService）：地址/令牌存在本地配置，失败以 Result 返回。</summary>
public interface ICloudService
{
    string ServerUrl { get; set; }
    bool IsConfigured { get; }
    bool IsLoggedIn { get; }

    Task<Result> LoginAsync(string username, string password);
    Task<bool> EnsureLoggedInAsync();
    Task<bool> ValidateSessionAsync();
    Task<CompatCheckResult> CheckCompatAsync();
    Task<string> GetSiteTagAsync();

    Task<Result> UploadRecordAsync(TestRecord record);
    /// <summary>按 ownHash 回写每条记录的 (CloudId, Status, Error)。</summary>
    Task<Result<Dictionary<string, (string CloudId, string Status, string Error)>>> UploadRecordsBatchAsync(
        List<TestRecord> records,
        Dictionary<int, List<ConcentrationResult>> resultsByRecordId);
    /// <summary>
    /// The result holds one bool per event, keyed by string.
    /// </summary>
    Task<Result<Dictionary<string, bool>>> UploadTelemetryBatchAsync(List<TelemetryEventEntity> events);
    Task<Result<Dictionary<int, string>>> UploadImagesBatchAsync(List<(int, string)> images, int recordId = 0);

    Task<Result<DeviceProductsResponse>> ListProductsForDeviceAsync();
    Task<Result<CachedProduct>> GetProductDetailAsync(int productId);
    Task<Result<List<AuthorizedProducer>>> GetProducersAsync();
    Task<string> GetProducerPublicKeyAsync(int producerId);
    Task<ProducerKeyManifestResp> GetProducerKeyManifestAsync();

    Task<Result> PushReaderHeartbeatAsync(string deviceSerial, string heartbeatJson);
    /// <summary>
    /// The lease arrives as a signed payload with its signature kept separate.
    /// </summary>
    Task<Result<(string signedPayload, string signature)>> FetchReaderLeaseAsync(string deviceSerial);

    Task<Result<LicenseSyncResp>> SyncUsageAsync(List<UsageLogReq> logs);
    /// <summary>
    /// claimToken is optional, and the outcome is a plain bool with no Result.
    /// </summary>
    Task<bool> RegisterDeviceAsync(string deviceSerial, string publicKeyPem, string? claimToken = null);
    Task<Result<DeviceActivateResponse>> ActivateDeviceAsync(string activationCode, string machineNonce);
    Task<AppVersionInfo> GetLatestVersionAsync();

    Task<Result<LotPullResp>> GetLotAsync(int productId, string lotNo);
    Task<Result<List<LotPullResp>>> ListLotsForProductAsync(int productId);
    Task<Result<Dictionary<int, string>>> ValidateLotsAsync(int[] lotIds);
    Task<Result<List<CloudAlgorithmPackageInfo>>> ListAlgorithmPackagesAsync();
    Task<Result<AlgorithmPackage>> DownloadAlgorithmPackageAsync(int id);
}
