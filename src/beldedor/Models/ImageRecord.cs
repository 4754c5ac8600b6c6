/*
 * Read model for one stored image of a test record. It holds the image's file location, the step
 * it was captured at, its size and its cloud sync state.
 */
namespace beldedor.Models;

/// <summary>检测记录的一张图片（images 表的读模型）。</summary>
public class ImageRecord
{
    public int Id { get; set; }
    public int TestRecordId { get; set; }
    public string Filename { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string? CaptureTime { get; set; }
    /// <summary>"white" 为白光拍照，其余为步骤动作名。</summary>
    public string? ImageType { get; set; }
    public int StepNumber { get; set; }
    public long FileSize { get; set; }
    public string? CloudUrl { get; set; }
    public bool Synced { get; set; }
}
