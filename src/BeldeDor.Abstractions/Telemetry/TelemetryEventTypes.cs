/*
 * Holds the fixed set of telemetry event types that callers may pass on. IsAllowed rejects null,
 * empty and any string not in the set.
 */
namespace BeldeDor.Abstractions.Telemetry;

/// <summary>
/// 云端 telemetry 白名单: 这里只放显式允许的 type, 调用侧用 <see cref="IsAllowed"/> 过滤。
/// </summary>
public static class TelemetryEventTypes {
    public static readonly HashSet<string> Allowed = new(StringComparer.Ordinal) {
        "app.crash",
        "app.startup",
        "sync.failed",
        "sync.succeeded",
        "compat.blocked",
        "algorithm.failed",
        "license.rejected",
        "device.disconnected",
        "device.connected"
    };

    /// <summary>
    /// The match is ordinal, so "App.Crash" is rejected.
    /// </summary>
    public static bool IsAllowed(string type) => !string.IsNullOrEmpty(type) && Allowed.Contains(type);
}
