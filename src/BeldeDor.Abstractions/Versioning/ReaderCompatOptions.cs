namespace BeldeDor.Abstractions.Versioning;

/// <summary>
/// Both bounds are strings; 0.0.0 is the lowest version SemanticVersion.TryParse accepts.
/// </summary>
public class ReaderCompatOptions {
    /// <summary>
    /// 读端支持的最低版本号。
    /// 默认 0.0.0 = 接受所有版本。
    /// </summary>
    public string MinSupported { get; set; } = "0.0.0";

    /// <summary>
    /// 读端当前已知的最新版本。
    /// </summary>
    public string LatestKnown { get; set; } = "0.0.0";
}
