/*
 * Maps the analysis engine's QC-reference JSON by snake_case keys. Numeric metrics stay null when
 * their key is absent, lists default to empty, and Usable is false unless the JSON sets it.
 */
namespace beldedor.Models;

using System.Text.Json.Serialization;

/// <summary>QC-reference cell assessment; usable=false indicates exclusion.</summary>
public class ReferenceInfo
{
    [JsonPropertyName("usable")]
    public bool Usable { get; set; }

    [JsonPropertyName("signal")]
    public double? Signal { get; set; }

    [JsonPropertyName("contrast_z")]
    public double? ContrastZ { get; set; }

    [JsonPropertyName("rel_signal_pct")]
    public double? RelSignalPct { get; set; }

    [JsonPropertyName("saturation_fraction")]
    public double? SaturationFraction { get; set; }

    /// <summary>Reference cell coordinates.</summary>
    [JsonPropertyName("cell")]
    public List<int> Cell { get; set; } = new();

    /// <summary>
    /// Empty when the JSON omits the key, rather than null.
    /// </summary>
    [JsonPropertyName("reasons")]
    public List<string> Reasons { get; set; } = new();

    /// <summary>
    /// Reference scale factor.
    /// </summary>
    [JsonPropertyName("scale_factor")]
    public double ScaleFactor { get; set; } = 250.0;
}
