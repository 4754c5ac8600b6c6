/*
 * Licence counters and sync state; TerminalDbContext limits the table to one row with the check
 * constraint id = 1 and never generates the Id.
 */
namespace BeldeDor.Data.Terminal.Entities;

/// <summary>The single licence row (Id 1).</summary>
public class LicenseInfoEntity
{
    public int Id { get; set; }
    public int TotalUses { get; set; }
    public int ConsumedUses { get; set; }
    public string? LastSyncAt { get; set; }
    public string? UpdatedAt { get; set; }
    public string? DeviceSerial { get; set; }
    public string? Hmac { get; set; }
    public int OfflineUsesSinceSync { get; set; }
    public string? LastKnownGoodUtc { get; set; }
}
