namespace beldedor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Reaction strip analysis result (JSON from the analysis engine).
/// </summary>
public class AnalysisResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("num_dots_detected")]
    public int NumDotsDetected { get; set; }

    [JsonPropertyName("processing_time_ms")]
    public int ProcessingTimeMs { get; set; }

    [JsonPropertyName("image_width")]
    public int ImageWidth { get; set; }

    [JsonPropertyName("image_height")]
    public int ImageHeight { get; set; }

    /// <summary>
    /// Null when the engine sends no reference block.
    /// </summary>
    [JsonPropertyName("reference")]
    public ReferenceInfo? Reference { get; set; }

    /// <summary>
    /// Defaults to an empty list, so a response without "dots" gives IsGridResult false and empty
    /// TestGrid, MarkRow and MarkCol. Those lists are rebuilt on every read. TestGrid sorts by
    /// GridRow * 100 + GridCol, e.g. (2,5) gives 205, which stays row-major only while columns are
    /// below 100. MarkRow and MarkCol skip the (0,0) corner.
    /// </summary>
    [JsonPropertyName("dots")]
    public List<DotResult> Dots { get; set; } = new();

    [JsonPropertyName("product")]
    public string Product { get; set; } = "";

    [JsonPropertyName("qr_lot_number")]
    public string QrLotNumber { get; set; } = "";

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    public string? AnalyzedAt { get; set; }
    public string? ImageFilePath { get; set; }

    /// <summary>TestRecords.Id linkage.</summary>
    public int TestRecordId { get; set; }

    /// <summary>
    /// true when any dot carries a grid position (GridRow >= 0).
    /// </summary>
    public bool IsGridResult => Dots.Any(d => d.GridRow >= 0);

    /// <summary>Grid cells with Row >= 1 and Col >= 1, ordered by row then column.</summary>
    public List<GridCell> TestGrid => Dots
        .Where(d => d.GridRow > 0 && d.GridCol > 0)
        .OrderBy(d => d.GridRow * 100 + d.GridCol)
        .Select(d => new GridCell { Row = d.GridRow, Col = d.GridCol, GrayMean = d.GrayMean, Radius = d.Radius, ValueNormalized = d.ValueNormalized })
        .ToList();

    /// <summary>Reference cells in row 0, ordered by column.</summary>
    public List<GridCell> MarkRow => Dots
        .Where(d => d.GridRow == 0 && d.GridCol > 0)
        .OrderBy(d => d.GridCol)
        .Select(d => new GridCell { Row = 0, Col = d.GridCol, GrayMean = d.GrayMean, Radius = d.Radius })
        .ToList();

    /// <summary>Reference cells in column 0, ordered by row.</summary>
    public List<GridCell> MarkCol => Dots
        .Where(d => d.GridRow > 0 && d.GridCol == 0)
        .OrderBy(d => d.GridRow)
        .Select(d => new GridCell { Row = d.GridRow, Col = 0, GrayMean = d.GrayMean, Radius = d.Radius })
        .ToList();
}
