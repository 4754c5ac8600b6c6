/*
 * Talks to the local algorithm service over HTTP. The single-image and batch calls share
 * PostAsync. It checks that all files exist and builds a multipart form with the images and
 * parameters. It then posts the form within a 120-second limit and maps the JSON answer to
 * AnalysisResult. Every path returns a result with ImageFilePath set to the last image.
 * ProbeHealthAsync is static and internal so the process manager can reuse it with its own client
 * and timeout.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Options;
using beldedor.Resources;
using Microsoft.Extensions.Options;
using Serilog;

namespace beldedor.Services;

/// <summary>
/// 本地算法服务 HTTP 客户端：GET /health、POST /analyze（单帧）、POST /analyze/batch（多帧融合），
/// multipart 上传图片与参数，应答为 AnalysisResult 的 snake_case JSON。
/// 优雅降级：不可达、超时、引擎报错、应答不可解析都返回 Success=false + Error，不抛。
/// </summary>
public class AnalysisService : IAnalysisService
{
    private static readonly TimeSpan AnalyzeTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Infinite client timeout, because each call bounds itself with a CancellationTokenSource.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly TimeSpan _healthTimeout;
    private readonly ILogger _log = Log.ForContext<AnalysisService>();

    /// <summary>基址：TerminalOptions.Algorithm.ServiceUrl，缺省时用 OEM default_algorithm_url；设置页可改（仅内存）。</summary>
    public string ApiUrl { get; set; }

    public AnalysisService(IOptions<TerminalOptions>? options = null, OemProfileService? oem = null)
    {
        var algo = options?.Value?.Algorithm;
        ApiUrl = !string.IsNullOrWhiteSpace(algo?.ServiceUrl)
            ? algo!.ServiceUrl
            : oem?.Current?.ServiceDefaults?.DefaultAlgorithmUrl ?? "http://localhost:8000";
        _healthTimeout = TimeSpan.FromSeconds(algo?.HealthCheckTimeoutSeconds ?? 3);
    }

    private string Url(string path) => ApiUrl.TrimEnd('/') + path;

    public Task<bool> CheckHealthAsync() => ProbeHealthAsync(_http, ApiUrl, _healthTimeout);

    /// <summary>GET {baseUrl}/health 应答 {"status":"ok"} 即就绪；任何失败为 false（进程管理的探测共用）。</summary>
    internal static async Task<bool> ProbeHealthAsync(HttpClient http, string baseUrl, TimeSpan timeout)
    {
        try
        {
            // One timeout covers both the request and reading the body.
            using var cts = new CancellationTokenSource(timeout);
            using var resp = await http.GetAsync(baseUrl.TrimEnd('/') + "/health", cts.Token);
            if (!resp.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
            // A 2xx answer with invalid JSON, no status, or any status other than "ok" counts as
            // not ready. A non-string status makes GetString throw, which is caught as false.
            return doc.RootElement.TryGetProperty("status", out var s) && s.GetString() == "ok";
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "算法服务健康探测失败: {Url}", baseUrl);
            return false;
        }
    }

    public Task<AnalysisResult> AnalyzeWithGracefulDegradationAsync(string imagePath, int numDots, int minRadius, int maxRadius,
        string? algorithmType, string? lotDetectionType, string? lotDetectionParamsJson)
        => PostAsync("/analyze", "image", new[] { imagePath }, numDots, minRadius, maxRadius,
            algorithmType, lotDetectionType, lotDetectionParamsJson);

    public Task<AnalysisResult> AnalyzeBatchWithGracefulDegradationAsync(IReadOnlyList<string> imagePaths, int numDots, int minRadius, int maxRadius,
        string? algorithmType, string? lotDetectionType, string? lotDetectionParamsJson)
        => PostAsync("/analyze/batch", "images", imagePaths, numDots, minRadius, maxRadius,
            algorithmType, lotDetectionType, lotDetectionParamsJson);

    private async Task<AnalysisResult> PostAsync(string path, string imagePart, IReadOnlyList<string> imagePaths,
        int numDots, int minRadius, int maxRadius, string? algorithmType, string? lotDetectionType, string? lotDetectionParamsJson)
    {
        // Every path is checked before any is read, so one missing file fails the whole call
        // without contacting the service.
        var missing = imagePaths.FirstOrDefault(p => !File.Exists(p));
        if (missing != null)
        {
            _log.Warning("分析图像不存在: {Path}", missing);
            return Failed(Errors.Analysis_ImageNotFound, imagePaths);
        }
        try
        {
            using var form = new MultipartFormDataContent();
            foreach (var p in imagePaths)
            {
                var file = new ByteArrayContent(await File.ReadAllBytesAsync(p));
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // Single calls use the part name "image". Batch calls repeat "images" once per
                // file, each with its file name.
                form.Add(file, imagePart, Path.GetFileName(p));
            }
            form.Add(new StringContent(numDots.ToString()), "num_dots");
            form.Add(new StringContent(minRadius.ToString()), "min_radius");
            form.Add(new StringContent(maxRadius.ToString()), "max_radius");
            // Optional values are sent as empty strings rather than left out.
            form.Add(new StringContent(algorithmType ?? ""), "algorithm_type");
            form.Add(new StringContent(lotDetectionType ?? ""), "lot_detection_type");
            form.Add(new StringContent(lotDetectionParamsJson ?? ""), "lot_detection_params");

            using var cts = new CancellationTokenSource(AnalyzeTimeout);
            using var resp = await _http.PostAsync(Url(path), form, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            AnalysisResult? result;
            // The body is parsed whatever the status code, so an error answer shaped like
            // AnalysisResult keeps its own error text.
            try { result = JsonSerializer.Deserialize<AnalysisResult>(body); }
            catch (JsonException) { result = null; }
            if (result == null)
                return Failed(resp.IsSuccessStatusCode ? Errors.Analysis_ResponseUnparseable : $"HTTP {(int)resp.StatusCode}", imagePaths);
            // 引擎报错：4xx/5xx 或 success=false，均以 Success=false 返回
            if (!resp.IsSuccessStatusCode) result.Success = false;
            if (!result.Success && string.IsNullOrEmpty(result.Error)) result.Error = $"HTTP {(int)resp.StatusCode}";
            // For batches, the last path is recorded as the result image.
            result.ImageFilePath = imagePaths.LastOrDefault();
            return result;
        }
        catch (OperationCanceledException)
        {
            // The timer on the cancellation source surfaces here as OperationCanceledException and
            // is reported as the service timeout.
            return Failed(Errors.Analysis_ServiceTimeout, imagePaths);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "算法服务调用失败: {Url}", ApiUrl);
            return Failed(Errors.Analysis_ServiceUnavailable, imagePaths);
        }
    }

    private AnalysisResult Failed(string error, IReadOnlyList<string> imagePaths)
    {
        _log.Warning("分析失败（降级）: {Error}", error);
        return new AnalysisResult { Success = false, Error = error, ImageFilePath = imagePaths.LastOrDefault() };
    }
}
