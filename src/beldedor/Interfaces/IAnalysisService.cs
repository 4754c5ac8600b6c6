using beldedor.Models;

namespace beldedor.Interfaces;

/// <summary>
/// 本地算法服务客户端（HTTP）。分析失败一律以 Success=false + Error 返回，不抛异常。
/// </summary>
public interface IAnalysisService
{
    /// <summary>算法服务基址（设置页可改）。</summary>
    string ApiUrl { get; set; }

    /// <summary>GET {ApiUrl}/health 是否就绪。</summary>
    Task<bool> CheckHealthAsync();

    /// <summary>单张图片分析。</summary>
    Task<AnalysisResult> AnalyzeWithGracefulDegradationAsync(string imagePath, int numDots, int minRadius, int maxRadius,
        string? algorithmType, string? lotDetectionType, string? lotDetectionParamsJson);

    /// <summary>多帧融合分析（每个点取各帧均值），返回一份结果。</summary>
    Task<AnalysisResult> AnalyzeBatchWithGracefulDegradationAsync(IReadOnlyList<string> imagePaths, int numDots, int minRadius, int maxRadius,
        string? algorithmType, string? lotDetectionType, string? lotDetectionParamsJson);
}
