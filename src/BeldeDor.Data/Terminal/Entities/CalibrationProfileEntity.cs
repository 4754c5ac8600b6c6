/*
 * A local row for one product's calibration curve: the algorithm name with its parameters as JSON,
 * optional signal and concentration ranges, fit quality, validity and the source producer.
 */
namespace BeldeDor.Data.Terminal.Entities;

/// <summary>
/// 제품별 정량 검량선 오프라인 캐시 (로컬 전용).
/// </summary>
public class CalibrationProfileEntity
{
    public int Id { get; set; }
    public string ProductKey { get; set; } = "";
    public string Algorithm { get; set; } = "";
    public string ParametersJson { get; set; } = "";
    public double? SignalRangeMin { get; set; }
    public double? SignalRangeMax { get; set; }
    public double? ConcentrationRangeMin { get; set; }
    public double? ConcentrationRangeMax { get; set; }
    public string? StandardsJson { get; set; }
    public string? DotMappingJson { get; set; }
    public double? RSquared { get; set; }
    public string? ValidUntil { get; set; }
    public string? ImportedAt { get; set; }
    /// <summary>
    /// Defaults to ng/mL when no unit is set.
    /// </summary>
    public string ConcentrationUnit { get; set; } = "ng/mL";
    /// <summary>
    /// Stored as an int flag, which is 1 on new rows unless set otherwise.
    /// </summary>
    public int IsActive { get; set; } = 1;
    public string? CalibrationId { get; set; }
    public int? VersionSeq { get; set; }
    public string? ProducerName { get; set; }
    public int? ProducerId { get; set; }
}
