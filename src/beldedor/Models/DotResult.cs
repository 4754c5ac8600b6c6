namespace beldedor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Single detected dot; grid_row/grid_col give its grid position (-1 when not on the grid).
/// </summary>
public class DotResult
{
    [JsonPropertyName("dot_index")]
    public int DotIndex { get; set; }

    [JsonPropertyName("center_x")]
    public int CenterX { get; set; }

    [JsonPropertyName("center_y")]
    public int CenterY { get; set; }

    [JsonPropertyName("radius")]
    public int Radius { get; set; }

    [JsonPropertyName("area_pixels")]
    public int AreaPixels { get; set; }

    [JsonPropertyName("gray_mean")]
    public double GrayMean { get; set; }

    [JsonPropertyName("gray_integral")]
    public double GrayIntegral { get; set; }

    [JsonPropertyName("intensity")]
    public double Intensity { get; set; }

    [JsonPropertyName("allergen_name")]
    public string? AllergenName { get; set; }

    /// <summary>
    /// Both coordinates default to -1, so a dot without grid_row/grid_col is off-grid and IsEmpty
    /// is false for it. IsMark still becomes true if only one coordinate is 0.
    /// </summary>
    [JsonPropertyName("grid_row")]
    public int GridRow { get; set; } = -1;

    [JsonPropertyName("grid_col")]
    public int GridCol { get; set; } = -1;

    /// <summary>
    /// Null when the engine omits the value.
    /// </summary>
    [JsonPropertyName("value_normalized")]
    public double? ValueNormalized { get; set; }

    /// <summary>Reference cell: row 0 or column 0.</summary>
    public bool IsMark => GridRow == 0 || GridCol == 0;

    /// <summary>Grid cell with radius 0.</summary>
    public bool IsEmpty => GridRow >= 0 && GridCol >= 0 && Radius == 0;
}
