/*
 * A usage_log row for one licence use: balances before and after, offline and sync flags, and a
 * PrevHash/OwnHash chain; IdempotencyKey is unique.
 */
namespace BeldeDor.Data.Terminal.Entities;

public class UsageLogEntity
{
    public int Id { get; set; }
    public int? TestRecordId { get; set; }
    public string IdempotencyKey { get; set; } = "";
    public int? BalanceBefore { get; set; }
    public int? BalanceAfter { get; set; }
    public int WasOffline { get; set; }
    public int Synced { get; set; }
    public string ConsumedAt { get; set; } = "";
    public string? PrevHash { get; set; }
    public string? OwnHash { get; set; }
}
