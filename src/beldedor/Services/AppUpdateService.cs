/*
 * Polls the cloud server's latest-version endpoint and reports whether the version it returns is
 * newer than the running one. A successful check stores that version, its release notes and its
 * download link in properties. StartUpdate only reads the DownloadUrl that a successful
 * CheckUpdateAsync filled in, so a check must come first. Exceptions in either method are caught
 * and logged or raised through LogMessage, so callers only see false or nothing happening.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.Options;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Options;
using beldedor.Resources;
using Serilog;

namespace beldedor.Services;

/// <summary>
/// 应用自动更新服务：轮询服务端最新版本，有新版则引导到厂商发布页下载。
/// </summary>
public class AppUpdateService
{
    private readonly ICloudService _cloud;
    private readonly HttpClient _updateHttp;

    public event Action<string>? LogMessage;

    public AppUpdateService(ICloudService cloud, IOptions<TerminalOptions>? options = null)
    {
        _cloud = cloud;
        var handler = new HttpClientHandler { UseProxy = false };
        if (options?.Value?.Cloud?.AllowUntrustedCertificate == true)
        {
            // dev 放行自签名 / 私有 CA，固定为宽松策略（生产由开关控制）
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }
        // The 15-second token in CheckUpdateAsync also applies, but this 10-second client timeout
        // is the one that fires first.
        _updateHttp = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Three-part version of the entry assembly, e.g. 1.26.0. It falls back to "1.0.0" when there
    /// is no entry assembly or no version.
    /// </summary>
    public string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// 构建指纹：CI 注入的 InformationalVersion（形如 1.26.0+211），跨 RID 同一值。
    /// 用于同号跨机器识别升级。无 InformationalVersion 时退回 <see cref="CurrentVersion"/>。
    /// </summary>
    public string BuildFingerprint
    {
        get
        {
            var info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return string.IsNullOrEmpty(info) ? CurrentVersion : info;
        }
    }
    public string? LatestVersion { get; private set; }
    public string? Changelog { get; private set; }
    public string? DownloadUrl { get; private set; }
    public bool IsMandatory { get; private set; }

    /// <summary>
    /// 检查更新。返回 true 表示有新版；false 表示已是最新或检查失败。
    /// 失败仅记录日志，不抛出（优雅降级，不影响主界面）。
    /// </summary>
    public async Task<bool> CheckUpdateAsync()
    {
        try
        {
            var url = _cloud.ServerUrl.TrimEnd('/') + "/api/v1/app-version/latest";
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var resp = await _updateHttp.GetAsync(url, cts.Token);

            if (resp.StatusCode == HttpStatusCode.NotFound)
                return false; // 后台尚无版本记录

            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }

            var info = await resp.Content.ReadFromJsonAsync<AppVersionInfo>(cts.Token);
            // Properties are only overwritten once the reply carries both a version and a download
            // link, so a 404, error status or incomplete reply leaves the previous result intact.
            if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.DownloadUrl))
                return false;

            LatestVersion = info.Version;
            Changelog = info.ReleaseNotes ?? "";
            // 相对路径（如 /api/v1/download/...）补全为完整 URL
            DownloadUrl = info.DownloadUrl.StartsWith("/")
                ? _cloud.ServerUrl.TrimEnd('/') + info.DownloadUrl
                : info.DownloadUrl;

            // Compared against CurrentVersion, not BuildFingerprint, so a rebuild with the same
            // three-part number is never reported as newer.
            return IsNewerVersion(CurrentVersion, LatestVersion);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "检查更新失败: {Type}: {Msg}", ex.GetType().Name, ex.Message);
            LogMessage?.Invoke(string.Format(ExecutionLog.AppUpdate_CheckFailed, ex.Message));
            return false;
        }
    }

    /// <summary>
    /// POC 不做客户端自动下载/替换安装——仅用默认浏览器打开厂商发布页。
    /// </summary>
    public void StartUpdate()
    {
        // Only absolute http or https links are opened. Anything else, including null before any
        // successful check, is ignored without a message.
        if (DownloadUrl == null) return;
        if (!Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        try
        {
            Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.AppUpdate_StartFailed, ex.Message));
        }
    }

    /// <summary>
    /// Uses numeric System.Version comparison, so latest "1.10.0" against current "1.2.0" gives
    /// true because 10 &gt; 2. A suffix such as "1.27.0-rc.1" makes the Version constructor throw,
    /// which returns false.
    /// </summary>
    private static bool IsNewerVersion(string current, string latest)
    {
        try
        {
            var c = new Version(current);
            var l = new Version(latest);
            return l > c;
        }
        catch
        {
            return false;
        }
    }
}
