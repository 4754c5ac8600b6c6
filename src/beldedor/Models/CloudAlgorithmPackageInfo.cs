/*
 * Holds a cloud algorithm package's identifying metadata; every field defaults to an empty string,
 * not null.
 */
namespace beldedor.Models;

/// <summary>云端算法包元数据。</summary>
public class CloudAlgorithmPackageInfo
{
    public string Id { get; set; } = string.Empty;
    public string Producer { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    /// <summary>
    /// The version is held as plain text and is never parsed or compared in this class.
    /// </summary>
    public string Version { get; set; } = string.Empty;
}
