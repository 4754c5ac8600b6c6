namespace BeldeDor.Data.Terminal.Entities;

/// <summary>The single cached device binding row (Id 1).</summary>
public class DeviceBindingCacheEntity
{
    public int Id { get; set; }
    public int MainProductId { get; set; }
    public int ProducerTenantId { get; set; }
    public string ProducerName { get; set; } = "";
    public string MainProductName { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
