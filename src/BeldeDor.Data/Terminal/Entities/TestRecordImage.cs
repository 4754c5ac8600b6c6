/*
 * An image taken for a test record, with its path, size, step number and capture time; CloudUrl
 * and the int Synced flag describe its upload.
 */
namespace BeldeDor.Data.Terminal.Entities;

public class TestRecordImage
{
    public int Id { get; set; }
    public int? TestRecordId { get; set; }
    public string Filename { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string? CaptureTime { get; set; }
    public string? ImageType { get; set; }
    public int StepNumber { get; set; }
    public long FileSize { get; set; }
    public string? CloudUrl { get; set; }
    public int Synced { get; set; }
}
