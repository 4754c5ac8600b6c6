namespace beldedor.Options;

/// <summary>
/// 终端运行期调谐参数（授权离线容忍、同步节奏、算法管理、安全策略）。
/// </summary>
public class TerminalOptions
{
    /// <summary>
    /// The initializer keeps License non-null when nothing overrides it, so its defaults apply: 10
    /// offline uses and a forced sync after 10 days.
    /// </summary>
    public LicenseOptions License { get; set; } = new();
    /// <summary>
    /// By default, HTTP calls time out after 30 seconds and untrusted certificates are refused.
    /// </summary>
    public CloudOptions Cloud { get; set; } = new();
    /// <summary>
    /// By default, the first upload runs 10 seconds after start-up and then every 60 seconds, in
    /// batches of 50 records, 10 images or 50 telemetry items.
    /// </summary>
    public SyncOptions Sync { get; set; } = new();
    /// <summary>
    /// Default start-up probing makes 30 attempts 1000 ms apart, about 30 seconds, waiting for the
    /// service to become ready.
    /// </summary>
    public AlgorithmOptions Algorithm { get; set; } = new();
    /// <summary>
    /// By default, local login locks for 5 minutes after 5 consecutive failures.
    /// </summary>
    public SecurityOptions Security { get; set; } = new();
}

/// <summary>
/// 授权与离线策略 Terminal.License
/// 控制终端离线容忍、时间回拨检测与对账频率。
/// </summary>
public class LicenseOptions
{
    /// <summary>开发环境下是否允许无授权运行。默认 false。</summary>
    public bool DevAllowUnlicensed { get; set; }
    /// <summary>离线可用次数。默认 10。</summary>
    public int OfflineUsesAllowed { get; set; } = 10;
    /// <summary>强制联网同步天数。默认 10。</summary>
    public int ForceSyncAfterDays { get; set; } = 10;
    /// <summary>时间回拨容忍（分钟）。默认 5。</summary>
    public int ClockRollbackToleranceMinutes { get; set; } = 5;
    /// <summary>授权对账间隔（秒）。默认 300。</summary>
    public int ReconcileIntervalSeconds { get; set; } = 300;
}

/// <summary>
/// 云端与安全传输 Terminal.Cloud
/// 管理 HTTP 超时、TLS 证书校验及默认 API Key。
/// </summary>
public class CloudOptions
{
    /// <summary>HTTP 超时（秒）。默认 30。</summary>
    public int HttpTimeoutSeconds { get; set; } = 30;
    /// <summary>是否允许接受不可信证书（开发/演示环境置 true）。默认 false。</summary>
    public bool AllowUntrustedCertificate { get; set; }
    /// <summary>默认 API Key。</summary>
    public string DefaultApiKey { get; set; } = "<api-key>";
}

/// <summary>
/// 数据同步节奏 Terminal.Sync
/// 配置上传周期、启动延迟及各类型数据单次批量大小。
/// </summary>
public class SyncOptions
{
    /// <summary>上传周期（秒）。默认 60。</summary>
    public int IntervalSeconds { get; set; } = 60;
    /// <summary>启动后首次同步延迟（秒）。默认 10。</summary>
    public int InitialDelaySeconds { get; set; } = 10;
    /// <summary>记录批大小。默认 50。</summary>
    public int RecordBatchSize { get; set; } = 50;
    /// <summary>图片批大小。默认 10。</summary>
    public int ImageBatchSize { get; set; } = 10;
    /// <summary>遥测批大小。默认 50。</summary>
    public int TelemetryBatchSize { get; set; } = 50;
}

/// <summary>
/// 本地算法服务 Terminal.Algorithm
/// 管理本地算法服务的地址、启动与健康探测参数。
/// </summary>
public class AlgorithmOptions
{
    /// <summary>算法服务基址。默认 http://localhost:8000。</summary>
    public string ServiceUrl { get; set; } = "http://localhost:8000";
    /// <summary>算法可执行文件相对路径。默认 algorithm/beldedor-algorithm.exe。</summary>
    public string ExeRelativePath { get; set; } = "algorithm/beldedor-algorithm.exe";
    /// <summary>健康探测超时（秒）。默认 3。</summary>
    public int HealthCheckTimeoutSeconds { get; set; } = 3;
    /// <summary>健康探测轮询间隔（毫秒）。默认 1000。</summary>
    public int HealthCheckIntervalMs { get; set; } = 1000;
    /// <summary>启动就绪探测尝试次数。默认 30。</summary>
    public int StartupProbeAttempts { get; set; } = 30;
    /// <summary>启动就绪探测间隔（毫秒）。默认 1000。</summary>
    public int StartupProbeIntervalMs { get; set; } = 1000;
}

/// <summary>
/// 本地身份认证安全策略 Terminal.Security
/// 定义终端本地登录失败锁帐阈值与锁定时长。
/// </summary>
public class SecurityOptions
{
    /// <summary>连续登录失败达到此次数则锁帐。默认 5。</summary>
    public int LoginMaxFailures { get; set; } = 5;
    /// <summary>本地锁帐时长（分钟）。默认 5。</summary>
    public int LoginLockoutMinutes { get; set; } = 5;
}
