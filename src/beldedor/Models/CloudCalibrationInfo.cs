/*
 * Holds descriptive metadata for a curve package as settable strings, with PublishedAt the only
 * optional field.
 */
namespace beldedor.Models;

/// <summary>
/// Curve package metadata.
/// </summary>
public class CloudCalibrationInfo
{
    public string Id { get; set; } = "";
    public string Producer { get; set; } = "";

    /// <summary>Product name.</summary>
    public string Product { get; set; } = "";

    public string Version { get; set; } = "";
    public string? PublishedAt { get; set; }
}
