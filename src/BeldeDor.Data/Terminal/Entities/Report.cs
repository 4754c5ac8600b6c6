/*
 * A generated report file for an optional test record; the format defaults to "pdf".
 */
namespace BeldeDor.Data.Terminal.Entities;

public class Report
{
    public int Id { get; set; }
    public int? TestRecordId { get; set; }
    public string? ReportPath { get; set; }
    public string ReportFormat { get; set; } = "pdf";
    public string? GeneratedAt { get; set; }
}
