/*
 * Holds one image analysis run tied optionally to a test record, with its dot results and timing.
 */
namespace BeldeDor.Data.Terminal.Entities;

public class AnalysisResultEntity
{
    public int Id { get; set; }
    public int? TestRecordId { get; set; }
    public string ImagePath { get; set; } = null!;
    public int NumDotsDetected { get; set; }
    public string? DotsJson { get; set; }
    public int ProcessingTimeMs { get; set; }
    /// <summary>
    /// HasAnalysisResult counts a row only when this equals 1.
    /// </summary>
    public int Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string AnalyzedAt { get; set; } = null!;
}
