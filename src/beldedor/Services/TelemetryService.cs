/*
 * Turns diagnostic events into rows in a local queue table, which SyncService later uploads in
 * batches. CaptureEvent rejects types outside the allow-list, serializes data and a scrubbed error
 * payload to JSON, and stamps serial, version and a UTC timestamp. It hashes those fields into a
 * content hash, enqueues the row and trims the queue to a fixed cap. Exception text passes through
 * ScrubMessage before storage, and failures inside capture are logged as warnings, not thrown.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using beldedor.Interfaces;
using BeldeDor.Abstractions.Telemetry;
using BeldeDor.Abstractions.Hashing;
using BeldeDor.Data.Terminal.Entities;
using Serilog;

namespace beldedor.Services
{
    /// <summary>
    /// 遥测采集服务：把诊断事件写入本地 telemetry 队列（同库独立表），
    /// 由同步服务批量上传云端。
    ///
    /// <para>条目含设备序列号、应用版本、事件 id（Guid）与内容哈希
    /// （TelemetryHasher.ComputeContentHash）。</para>
    ///
    /// <para>异常信息在此源头脱敏（ScrubMessage：路径→文件名，邮箱/手机号掩码，截断）。</para>
    ///
    /// <para>捕获 API 采取「尽力且不抛」模式——遥测自身的异常只写 Warning 日志，不向上冒泡。</para>
    /// </summary>
    public class TelemetryService
    {
        private readonly LicenseService _license;
        private readonly IDatabaseService _db;
        private static readonly ILogger _log = Log.ForContext<TelemetryService>();

        // 本地队列硬上限（防无上限膨胀）
        private const int OverflowCap = 10000;
        // 单消息上限（scrub 后仍截断）
        private const int MaxMessageLength = 500;

        // ScrubMessage 的路径/邮箱/手机号正则（静态编译缓存）
        private static readonly Regex WindowsPathRegex = new Regex(@"[A-Za-z]:\\(?:[^\\:\r\n]*\\)*[^:\s]*", RegexOptions.Compiled);
        /// <summary>
        /// One or more slash-led segments, so "/home/u/app.log" is reduced to "app.log" below.
        /// </summary>
        private static readonly Regex UnixPathRegex = new Regex(@"(?:/[\w.\-]+)+", RegexOptions.Compiled);
        private static readonly Regex EmailRegex = new Regex(@"[\w.+-]+@[\w.-]+\.\w+", RegexOptions.Compiled);
        /// <summary>
        /// Eleven digits starting with 1 and then 3–9, bounded by word boundaries.
        /// </summary>
        private static readonly Regex PhoneRegex = new Regex(@"\b1[3-9]\d{9}\b", RegexOptions.Compiled);

        public TelemetryService(LicenseService license, IDatabaseService db)
        {
            _license = license;
            _db = db;
        }

        // ---------- 捕获（尽力且不抛） ----------

        /// <summary>app.startup：记录启动事件（含当前版本）。</summary>
        public void CaptureStartup()
        {
            CaptureEvent("app.startup", new { version = AppVersion.Current });
        }

        /// <summary>捕获一条遥测事件并写入本地队列。</summary>
        /// <param name="type">事件 type，须在 TelemetryEventTypes 允许列表内，否则拒收并记 Warning。</param>
        /// <param name="data">事件数据，序列化为 JSON；null 时为 "{}"。</param>
        /// <param name="ex">可选异常，脱敏后写入 error 字段。</param>
        public void CaptureEvent(string type, object? data = null, Exception? ex = null)
        {
            // The allow-list check runs before the try; a rejected type is only logged and nothing
            // is enqueued.
            if (!TelemetryEventTypes.IsAllowed(type))
            {
                _log.Warning("telemetry 拒收未知 type {Type}", type);
                return;
            }
            try
            {
                var dataJson = Canonical(data);
                // Without an exception the error field is an empty string, not "{}" as for null
                // data.
                var errorJson = ex == null ? "" : Canonical(BuildError(ex));
                var deviceSerial = ResolveDeviceSerial();
                var appVersion = AppVersion.Current;
                // The round-trip ISO 8601 string serves as both event time and creation time and
                // goes into the content hash.
                var timestamp = DateTimeOffset.UtcNow.ToString("o");
                // The hash covers content fields but not the random EventId, so two events with
                // identical fields and timestamp share a hash while their EventIds differ.
                var contentHash = TelemetryHasher.ComputeContentHash(
                    deviceSerial, appVersion, type, timestamp, dataJson, errorJson);

                var entity = new TelemetryEventEntity
                {
                    EventId = Guid.NewGuid().ToString("N"),
                    ContentHash = contentHash,
                    DeviceSerial = deviceSerial,
                    AppVersion = appVersion,
                    EventType = type,
                    Timestamp = timestamp,
                    DataJson = dataJson,
                    ErrorJson = errorJson,
                    Synced = 0,
                    CreatedAt = timestamp,
                };

                _db.EnqueueTelemetry(entity);

                // Trimming after each insert keeps the queue bounded by OverflowCap rows.
                _db.TrimTelemetryOverflow(OverflowCap);
            }
            catch (Exception ex2)
            {
                // 遥测捕获本身失败不应打断业务流程
                _log.Warning(ex2, "telemetry 捕获失败（尽力，不抛）");
            }
        }

        /// <summary>
        /// 崩溃捕获：以 app.crash 记录异常，不抛。
        /// </summary>
        public void CaptureCrash(Exception ex)
        {
            try
            {
                // CaptureEvent already swallows its own errors; this catch covers whatever else
                // the crash path might raise.
                CaptureEvent("app.crash", ex: ex);
            }
            catch { /* crash 路径本身最后防线 */ }
        }

        // ---------- 脱敏 ----------

        /// <summary>ScrubMessage：路径→文件名，邮箱/手机号掩码，超长截断。</summary>
        public static string ScrubMessage(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Windows paths go first and become their file name after trailing backslashes and
            // colons are trimmed, e.g. C:\logs\app\err.txt becomes err.txt; Unix-style paths then
            // keep their last non-empty segment.
            var scrubbed = WindowsPathRegex.Replace(s, m => Path.GetFileName(m.Value.TrimEnd('\\', ':')));
            scrubbed = UnixPathRegex.Replace(scrubbed, m =>
            {
                var v = m.Value;
                var trailing = v.TrimEnd('/');
                var lastSlash = trailing.LastIndexOf('/');
                return lastSlash >= 0 ? trailing.Substring(lastSlash + 1) : v;
            });
            // Masking runs after path reduction, and truncation comes last, so the 500-character
            // limit applies to the final text.
            scrubbed = EmailRegex.Replace(scrubbed, "[email]");
            scrubbed = PhoneRegex.Replace(scrubbed, "[phone]");
            if (scrubbed.Length <= MaxMessageLength) return scrubbed;
            return scrubbed.Substring(0, MaxMessageLength);
        }

        /// <summary>StackHash：脱敏后的堆栈取 SHA-256，返回前 8 位小写 hex，用于错误分桶。</summary>
        public static string StackHash(string? stack)
        {
            var scrubbed = ScrubMessage(stack ?? "");
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(scrubbed));
            // The 32 hash bytes give 64 hex characters; keeping the first 8 makes coarse buckets
            // that different stacks can share. A null stack hashes the empty string.
            return Convert.ToHexString(bytes).ToLower().Substring(0, 8);
        }

        // ---------- 辅助方法 ----------

        /// <summary>异常 → error payload（类型/脱敏消息/StackHash/前 10 行堆栈/来源）</summary>
        private static object BuildError(Exception ex)
        {
            return new
            {
                nestType = ex.GetType().FullName,
                message = ScrubMessage(ex.Message),
                StackHash = StackHash(ex.StackTrace),
                mod = ScrubMessage(String.Join('\n', (ex.StackTrace ?? "").Split('\n').Take(10))),
                file = ScrubMessage(ex.Source),
            };
        }

        /// <summary>
        /// 对象 → 紧凑 JSON 字符串；null 时回 "{}" 而不是 "null"。
        /// </summary>
        private static string Canonical(object? o)
        {
            if (o == null) return "{}";
            // Property names are written as declared on the anonymous type, with no indentation.
            return JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>设备序列号获取（取不到时回退 "unknown"）</summary>
        private string ResolveDeviceSerial()
        {
            try
            {
                // A null serial or any exception from the license falls back to "unknown", so
                // capture never fails on the serial.
                return _license.DeviceSerial ?? "unknown";
            }
            catch { return "unknown"; }
        }
    }
}
