/*
 * Checks a cloud server for newer device firmware and, when asked, downloads, verifies and pushes
 * that firmware to the device. CheckFirmwareUpdateAsync reads version.json into the public
 * properties and compares the release version with the version the device reports.
 * PerformUpdateAsync reads those same properties, so a check that filled them must run first.
 * ProgressChanged reports 0–50 for the download and 50–100 for the device push, while LogMessage
 * carries user-facing text. A release is pushed only if its optional MD5 matches and its RSA
 * signature verifies against the OEM public key loaded from the program directory.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using beldedor.Interfaces;
using beldedor.Options;
using Serilog;

namespace beldedor.Services;

public class FirmwareUpdateService
{
    private readonly ILogger _log = Log.ForContext<FirmwareUpdateService>();
    /// <summary>OTA 校验专用 logger,固件验签成败单独归类。</summary>
    private readonly ILogger _logOta = Log.ForContext("SourceContext", "FirmwareOta");
    private readonly ICloudService _cloud;
    private readonly IDeviceService _device;
    private readonly HttpClient _updateHttp;
    private readonly HttpClient _downloadHttp;
    private readonly OemProfileService? _oem;

    public event Action<string>? LogMessage;
    public event Action<int>? ProgressChanged;

    public string? LatestFirmwareVersion { get; private set; }
    public string? DeviceVersion { get; private set; }
    public string? FirmwareDownloadUrl { get; private set; }
    public string? FirmwareChangelog { get; private set; }
    public long FirmwareSize { get; private set; }
    public string? FirmwareMd5 { get; private set; }
    public string? FirmwareSha256 { get; private set; }
    /// <summary>version.json 中的 OTA 签名。null = 未签名。</summary>
    public string? FirmwareSignature { get; private set; }
    public string? LastCheckError { get; private set; }

    public FirmwareUpdateService(
        ICloudService cloud,
        IDeviceService device,
        IOptions<TerminalOptions>? options = null,
        OemProfileService? oem = null)
    {
        _cloud = cloud;
        _device = device;
        _oem = oem;
        // One flag drives both clients. When it is set, each client gets its own handler whose
        // callback accepts any server certificate; otherwise each client uses the default handler.
        var allowUntrusted = options?.Value?.Cloud?.AllowUntrustedCertificate == true;
        HttpClientHandler? handler = allowUntrusted
            ? new HttpClientHandler { ServerCertificateCustomValidationCallback = static (_, _, _, _) => true }
            : null;
        _updateHttp = handler != null ? new HttpClient(handler) : new HttpClient();
        // The version check gives up after 10 seconds, while firmware downloads use a separate
        // client with a 5-minute timeout.
        _updateHttp.Timeout = TimeSpan.FromSeconds(10);
        HttpClientHandler? downloadHandler = allowUntrusted
            ? new HttpClientHandler { ServerCertificateCustomValidationCallback = static (_, _, _, _) => true }
            : null;
        _downloadHttp = downloadHandler != null ? new HttpClient(downloadHandler) : new HttpClient();
        _downloadHttp.Timeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>OEM profile 指定的公钥相对路径;
    /// 没 OemProfileService → null。</summary>
    private string? OemPublicKeyPath() => _oem?.Current.Security.RsaPublicKeyPath;

    /// <summary>从程序目录加载 OEM 公钥(PEM)。null = 没配/读失败。</summary>
    private RSA? LoadOemPublicKey() => LoadOemPublicKey(OemPublicKeyPath());

    /// <summary>同上，按 OEM profile 的相对路径（算法闸门与算法包验签共用）。</summary>
    internal static RSA? LoadOemPublicKey(string? rel)
    {
        // The path is resolved against the application base directory. A null or empty path, a
        // missing file, or any read or PEM import error all give null, and PerformUpdateAsync then
        // cancels a signed update.
        if (string.IsNullOrEmpty(rel)) return null;
        var full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel);
        if (!File.Exists(full)) return null;
        try
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(full));
            return rsa;
        }
        catch { return null; }
    }

    public async Task<FirmwareCheckStatus> CheckFirmwareUpdateAsync()
    {
        var url = _cloud.ServerUrl.TrimEnd('/') + "/api/firmware/version.json";
        try
        {
            using var resp = await _updateHttp.GetAsync(url);
            // A 404 means no release is published. It is reported as NoRelease rather than Failed,
            // and LastCheckError is left unchanged.
            if (resp.StatusCode == HttpStatusCode.NotFound) return FirmwareCheckStatus.NoRelease;
            if (!resp.IsSuccessStatusCode)
            {
                LastCheckError = $"HTTP {(int)resp.StatusCode}";
                return FirmwareCheckStatus.Failed;
            }

            var result = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            if (result == null)
            {
                LastCheckError = "empty response";
                return FirmwareCheckStatus.Failed;
            }

            var root = result.RootElement;
            // GetProperty throws if "version" or "url" is absent, and the catch below turns that
            // into Failed with the exception message. The null check further down only catches
            // properties that are present but JSON null.
            LatestFirmwareVersion = root.GetProperty("version").GetString();
            FirmwareDownloadUrl = root.GetProperty("url").GetString();
            FirmwareChangelog = root.TryGetProperty("changelog", out var cl) ? cl.GetString() : "";
            // A size or hash whose JSON type does not match also throws and ends as Failed.
            FirmwareSize = root.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
            FirmwareMd5 = root.TryGetProperty("md5", out var m) ? m.GetString() : null;
            FirmwareSha256 = root.TryGetProperty("sha256", out var s) ? s.GetString() : null;
            // An empty signature string is stored as null, so PerformUpdateAsync treats it the
            // same as an unsigned release.
            FirmwareSignature = root.TryGetProperty("signature", out var sig) && !string.IsNullOrEmpty(sig.GetString())
                ? sig.GetString() : null;

            if (LatestFirmwareVersion == null || FirmwareDownloadUrl == null)
            {
                LastCheckError = "invalid payload";
                return FirmwareCheckStatus.Failed;
            }

            // A server-relative URL such as "/fw/a.bin" is prefixed with the trimmed server URL;
            // absolute URLs are kept as they are.
            if (FirmwareDownloadUrl.StartsWith("/"))
                FirmwareDownloadUrl = _cloud.ServerUrl.TrimEnd('/') + FirmwareDownloadUrl;

            var deviceVer = await _device.GetFirmwareVersionAsync();
            DeviceVersion = deviceVer;

            // Release data stays stored even when the device reports no version, but the check
            // still fails.
            if (deviceVer == null)
            {
                LastCheckError = "设备 /info 无版本信息";
                return FirmwareCheckStatus.Failed;
            }

            return IsNewerVersion(deviceVer, LatestFirmwareVersion)
                ? FirmwareCheckStatus.HasUpdate
                : FirmwareCheckStatus.UpToDate;
        }
        catch (Exception e)
        {
            LastCheckError = e.Message;
            _log.Error(e, "固件检查失败: {Url}", url);
            LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Firmware_CheckFailed, e.Message));
            return FirmwareCheckStatus.Failed;
        }
    }

    /// <summary>下载固件到临时路径,校验后推送到设备并等待设备重新上报版本。</summary>
    public async Task<bool> PerformUpdateAsync(CancellationToken ct = default)
    {
        // This needs a prior check that set the URL. LatestFirmwareVersion from that check is also
        // passed into signature verification.
        if (FirmwareDownloadUrl == null) return false;

        // A fresh GUID name keeps runs from sharing a file. Every return path after the download
        // deletes the file.
        var localPath = Path.Combine(Path.GetTempPath(), $"beldedor_fw_{Guid.NewGuid():N}.bin");

        try
        {
            LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Firmware_Downloading);
            _log.Information("固件下载开始: {Url}", FirmwareDownloadUrl);
            using var resp = await _downloadHttp.GetAsync(FirmwareDownloadUrl,
                HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // Content-Length is used first, with the size from version.json as a fallback. If both
            // are zero, the download raises no progress events.
            var total = resp.Content.Headers.ContentLength ?? FirmwareSize;
            long downloaded = 0;
            await using (var stream = await resp.Content.ReadAsStreamAsync(ct))
            await using (var fs = File.Create(localPath))
            {
                var buf = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buf.AsMemory(), ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, read), ct);
                    downloaded += read;
                    if (total > 0)
                        ProgressChanged?.Invoke((int)(downloaded * 50 / total));
                }
                await fs.FlushAsync(ct);
            }
            _log.Information("固件下载完成: {Downloaded} bytes → {File}", downloaded, localPath);

            // The MD5 check is skipped when version.json had no md5. Both values are lowercased,
            // so hex case does not matter.
            if (!string.IsNullOrEmpty(FirmwareMd5))
            {
                string hex;
                await using (var fs = File.OpenRead(localPath))
                {
                    var hash = await MD5.HashDataAsync(fs, ct);
                    hex = Convert.ToHexString(hash).ToLowerInvariant();
                }
                if (hex != FirmwareMd5.ToLowerInvariant())
                {
                    _log.Warning("固件 md5 不符，取消升级: local={LocalMd5} cloud={CloudMd5}", hex, FirmwareMd5);
                    LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Firmware_Md5Mismatch, hex, FirmwareMd5));
                    try { File.Delete(localPath); } catch { }
                    return false;
                }
                _log.Information("固件 md5 校验通过: {Md5}", hex);
            }

            // 用本机 OEM 公钥验签(签名覆盖下载文件的 sha256);缺签名、缺公钥或验签失败都取消升级。
            if (!string.IsNullOrEmpty(FirmwareSignature))
            {
                string hexSig;
                await using (var fsSig = File.OpenRead(localPath))
                {
                    // The SHA-256 is taken from the file on disk and lowercased, and that hex
                    // string is what gets verified.
                    var hashSig = await SHA256.HashDataAsync(fsSig, ct);
                    hexSig = Convert.ToHexString(hashSig).ToLowerInvariant();
                }
                using var pub = LoadOemPublicKey();
                if (pub == null)
                {
                    _logOta.Warning("固件有签名但本地缺 OEM 公钥({Path}),fail-closed 取消升级", OemPublicKeyPath() ?? "(profile 未配)");
                    LogMessage?.Invoke("固件签名校验失败：本机缺少 OEM 公钥，已取消升级");
                    try { File.Delete(localPath); } catch { }
                    return false;
                }
                // Verify takes the key, the release version (or "" if none), the lowercase hex
                // SHA-256 and the signature string from version.json.
                if (!BeldeDor.Abstractions.Security.FirmwareOtaSignature.Verify(pub,
                        LatestFirmwareVersion ?? "", hexSig, FirmwareSignature))
                {
                    _logOta.Warning("固件签名验签失败: ver={Ver} sha={Sha} sig={Sig}",
                        LatestFirmwareVersion, hexSig, FirmwareSignature.Substring(0, Math.Min(12, FirmwareSignature.Length)));
                    LogMessage?.Invoke("固件签名校验失败：来源不可信，已取消升级");
                    try { File.Delete(localPath); } catch { }
                    return false;
                }
                _logOta.Information("固件 OTA 签名验签通过: ver={Ver} sha={Sha}", LatestFirmwareVersion, hexSig);
                LogMessage?.Invoke("固件签名校验通过");
            }
            else
            {
                _logOta.Warning("固件无签名,fail-closed 取消升级: ver={Ver}", LatestFirmwareVersion);
                LogMessage?.Invoke("固件签名校验失败：固件未签名，已取消升级");
                try { File.Delete(localPath); } catch { }
                return false;
            }

            LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Firmware_DownloadDone);

            // The device's 0–100 push percent is mapped into 50–100. For example, 40% gives 50 +
            // 40/2 = 70. The speed value is not used.
            var pushProgress = new Progress<(int percent, int speedKBps)>(p =>
                ProgressChanged?.Invoke(50 + p.percent / 2));
            var pushOk = await _device.PushFirmwareUpdateAsync(localPath, pushProgress, ct);

            // The temp file is removed right after the push, whether or not the push succeeded.
            try { File.Delete(localPath); } catch { }

            if (pushOk)
            {
                LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Firmware_PushSuccess);
                // The device is given 5 seconds to restart. It is then polled up to 30 times, 2
                // seconds apart. The first non-null version ends polling, and that version is not
                // compared with LatestFirmwareVersion.
                await Task.Delay(5000, ct);

                for (var i = 0; i < 30; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var ver = await _device.GetFirmwareVersionAsync();
                    if (ver != null)
                    {
                        DeviceVersion = ver;
                        LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Firmware_Upgraded, ver));
                        return true;
                    }
                    await Task.Delay(2000, ct);
                }
                // Running out of polls still returns true, because the push itself was accepted.
                LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Firmware_RebootTimeout);
                return true;
            }

            LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Firmware_PushFailed);
            return false;
        }
        catch (OperationCanceledException)
        {
            LogMessage?.Invoke(beldedor.Resources.ExecutionLog.Firmware_Cancelled);
            try { File.Delete(localPath); } catch { }
            return false;
        }
        catch (Exception e)
        {
            // Non-success HTTP status from EnsureSuccessStatusCode, I/O errors and push exceptions
            // end here as a false result.
            _log.Error(e, "固件升级失败（下载/校验阶段）");
            LogMessage?.Invoke(string.Format(beldedor.Resources.ExecutionLog.Firmware_UpdateFailed, e.Message));
            try { File.Delete(localPath); } catch { }
            return false;
        }
    }

    private static bool IsNewerVersion(string current, string latest)
    {
        try
        {
            // Leading 'v' characters are stripped. For example, "v1.2.3" against "1.2.10" compares
            // 1.2.10 > 1.2.3, which is newer. Version needs two to four numeric parts or it
            // throws.
            var c = new Version(current.TrimStart('v'));
            var l = new Version(latest.TrimStart('v'));
            return l > c;
        }
        catch
        {
            // When either string does not parse, such as "1.2-beta", any case-insensitive
            // difference counts as an update, whichever side is higher.
            return !string.Equals(current, latest, StringComparison.OrdinalIgnoreCase);
        }
    }
}
