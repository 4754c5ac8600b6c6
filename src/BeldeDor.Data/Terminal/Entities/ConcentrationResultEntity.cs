/*
 * One concentration_results row per measured dot of a test record: grid position, raw signal,
 * optional concentration with its unit (default ng/mL), an int abnormal flag and the algorithm and
 * calibration used.
 */
namespace BeldeDor.Data.Terminal.Entities;

public class ConcentrationResultEntity
{
    public int Id { get; set; }
    public int TestRecordId { get; set; }
    public int DotIndex { get; set; }
    public int GridRow { get; set; }
    public int GridCol { get; set; }
    public double SignalValue { get; set; }
    public double? Concentration { get; set; }
    public string ConcentrationUnit { get; set; } = "ng/mL";
    public int IsAbnormal { get; set; }
    public string? Algorithm { get; set; }
    public int? CalibrationProfileId { get; set; }
    public string? CreatedAt { get; set; }
}
