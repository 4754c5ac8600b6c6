/*
 * A product row kept locally, carrying producer, algorithm, calibration and recipe data as
 * strings; the product key and recipe JSON default to empty.
 */
namespace BeldeDor.Data.Terminal.Entities;

/// <summary>
/// 서버에서 내려받은 제품의 오프라인 캐시.
/// </summary>
public class CachedProduct
{
    public int Id { get; set; }
    public int ProducerTenantId { get; set; }
    public string? ProducerName { get; set; }
    public string? ProductName { get; set; }
    public string? AlgorithmType { get; set; }
    /// <summary>
    /// The calibration payload is kept as raw JSON text, and nothing here parses it.
    /// </summary>
    public string? CalibrationJson { get; set; }
    public string? Version { get; set; }
    public string? CalibrationId { get; set; }
    public string? CalibrationVersion { get; set; }
    public string ProductKey { get; set; } = "";
    public string RecipeJson { get; set; } = "";
    public int VersionSeq { get; set; } = 1;        // 레시피 버전 번호
    public string SyncedAt { get; set; } = "";      // 마지막 다운로드(갱신) 시각
}
