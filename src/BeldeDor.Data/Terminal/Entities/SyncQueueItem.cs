/*
 * A sync_queue entry for a record and action; it starts as "pending" with zero retries and a UTC
 * round-trip creation time.
 */
namespace BeldeDor.Data.Terminal.Entities;

public class SyncQueueItem
{
    public int Id { get; set; }
    public int? RecordId { get; set; }
    public string Action { get; set; } = "";
    public string Status { get; set; } = "pending";
    public int RetryCount { get; set; }
    public string? CreatedAt { get; set; } = DateTime.UtcNow.ToString("O");
}
