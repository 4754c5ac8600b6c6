/*
 * Loads and stores per-producer RSA public keys as PEM files in a directory named by the current
 * OEM profile. Get turns a file into an RSA instance for signature checks. It returns null and
 * logs when the directory setting is empty, the file is absent or the PEM does not import.
 * CacheAsync writes a fetched PEM to the same path so later Get calls work offline. The profile is
 * read on every call, so a profile change applies without rebuilding this object.
 */
using Serilog;
using beldedor.Services;

namespace beldedor.Security;

/// <summary>
/// 算法包 producer 公钥缓存。
/// 公钥文件路径为 <c>{BaseDirectory}/{ProducerKeyRingPath}/{ProducerId}.pem</c>：
/// 由交付工程师预先放入，或联网拉到后经 <see cref="CacheAsync"/> 写入。
/// </summary>
public class ProducerKeyRing
{
    private readonly OemProfileService _oemProfile;
    private readonly ILogger _log;

    public ProducerKeyRing(OemProfileService oemProfile)
    {
        _oemProfile = oemProfile;
        _log = Serilog.Log.ForContext<ProducerKeyRing>();
    }

    /// <summary>
    /// 取 producer 公钥 <see cref="System.Security.Cryptography.RSA"/> 实例 —— 验算法包签名用。
    /// 路径 <c>{BaseDirectory}/{ProducerKeyRingPath}/{ProducerId}.pem</c>；未配置、文件缺失或无效 → fail-closed + 返 null。
    /// </summary>
    public System.Security.Cryptography.RSA? Get(int producerId)
    {
        var path = ResolvePath(producerId);
        if (path == null)
        {
            _log.Warning("未配置 producer_key_ring_path，fail-closed");
            return null;
        }
        if (!System.IO.File.Exists(path))
        {
            _log.Warning("producer {Id} 公钥本地缓存缺失（{Path}），fail-closed", producerId, path);
            return null;
        }
        try
        {
            var pem = System.IO.File.ReadAllText(path);
            // The caller receives and owns the returned RSA instance. On import failure it is
            // disposed here before the exception reaches the outer catch.
            var rsa = System.Security.Cryptography.RSA.Create();
            try { rsa.ImportFromPem(pem); }
            catch { rsa.Dispose(); throw; }
            return rsa;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "producer {Id} 公钥 PEM 无效（{Path}）", producerId, path);
            return null;
        }
    }

    /// <summary>联网拉到新公钥后缓存到本地（供下次离线使用）。</summary>
    public async Task CacheAsync(int producerId, string pem)
    {
        var path = ResolvePath(producerId);
        if (path == null)
        {
            _log.Warning("未配置 producer_key_ring_path，跳过缓存 producer {Id}", producerId);
            return;
        }
        if (string.IsNullOrEmpty(pem))
        {
            _log.Warning("producer {Id} PEM 为空，跳过缓存", producerId);
            return;
        }
        // Creates any missing directories. Write errors are not caught here and reach the caller,
        // unlike in Get.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        await System.IO.File.WriteAllTextAsync(path, pem);
        _log.Information("producer {Id} 公钥已缓存到 {Path}", producerId, path);
    }

    /// <summary>是否已配置 OEM producer_key_ring_path。</summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_oemProfile.Current.Security.ProducerKeyRingPath);

    /// <summary>解析绝对路径：<c>{BaseDirectory}/{ProducerKeyRingPath}/{ProducerId}.pem</c>。</summary>
    private string? ResolvePath(int producerId)
    {
        var ring = _oemProfile.Current.Security.ProducerKeyRingPath;
        if (string.IsNullOrEmpty(ring)) return null;
        // Example: ring "keys" and id 7 give BaseDirectory/keys/7.pem. Path.Combine ignores
        // BaseDirectory if the configured ring path is absolute.
        return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ring, $"{producerId}.pem");
    }
}
