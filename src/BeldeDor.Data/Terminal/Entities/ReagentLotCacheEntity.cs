namespace BeldeDor.Data.Terminal.Entities;

/// <summary>
/// Cached server lot (Id = server lot id). FirstOfflineAt is "" while no offline use is counted.
/// </summary>
public class ReagentLotCacheEntity
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ProductKey { get; set; } = "";
    public string LotNo { get; set; } = "";
    public string DetectionType { get; set; } = "";
    public string EnvelopeJson { get; set; } = "";
    public string Status { get; set; } = "active";
    public int MaxOfflineUses { get; set; }
    public int MaxOfflineDays { get; set; }
    public int OfflineUses { get; set; }
    public string FirstOfflineAt { get; set; } = "";
    public string SyncedAt { get; set; } = "";
}
