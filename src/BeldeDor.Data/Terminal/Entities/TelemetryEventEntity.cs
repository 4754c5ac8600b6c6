/*
 * One telemetry_events row: event identity and content hash, device and app version, event type
 * and time, and the event and error payloads as JSON text, plus queue state.
 */
namespace BeldeDor.Data.Terminal.Entities;

/// <summary>
/// Queued telemetry event. Synced, RetryCount and Dead are int flags/counters starting at 0.
/// </summary>
public class TelemetryEventEntity
{
    public int Id { get; set; }
    public string EventId { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string DeviceSerial { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string EventType { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public string DataJson { get; set; } = "";
    public string ErrorJson { get; set; } = "";
    /// <summary>
    /// Synced is the leading key of the (synced, created_at) index that TerminalDbContext
    /// configures together with CreatedAt.
    /// </summary>
    public int Synced { get; set; }
    public int RetryCount { get; set; }
    public int Dead { get; set; }
    public string CreatedAt { get; set; } = "";
}
