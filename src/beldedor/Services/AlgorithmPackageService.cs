/*
 * Fetches an encrypted algorithm package, checks its signature with the OEM public key, and
 * unwraps the AES key with the device private key. It then decrypts the payload with AES-GCM and
 * writes the JSON under the data directory. RegisterAsync uploads the device public key that the
 * cloud uses to wrap package keys for this device. Every failure returns null, with a log entry.
 */
using System.Security.Cryptography;
using System.Text;
using BeldeDor.Abstractions;
using beldedor.Interfaces;
using beldedor.Security;
using Serilog;

namespace beldedor.Services;

/// <summary>
/// 云端加密算法包：设备公钥上报（云端用它封装包密钥）；下载 → OEM pinned 公钥验签 →
/// 设备私钥 RSA-OAEP-SHA256 解封 AES 密钥 → AES-GCM 解密 → 明文 JSON 落盘（数据目录 algorithm_packages/{id}.json）。
/// </summary>
public class AlgorithmPackageService
{
    private readonly ICloudService _cloud;
    private readonly IKeyProvider _keyProvider;
    private readonly IDeviceSerialProvider _serials;
    private readonly AppPaths _paths;
    private readonly OemProfileService? _oem;
    private readonly ILogger _log = Log.ForContext<AlgorithmPackageService>();

    public AlgorithmPackageService(ICloudService cloud, IKeyProvider keyProvider, IDeviceSerialProvider serials,
        AppPaths paths, OemProfileService? oem = null)
    {
        _cloud = cloud;
        _keyProvider = keyProvider;
        _serials = serials;
        _paths = paths;
        _oem = oem;
    }

    /// <summary>上报设备公钥（PEM）。</summary>
    public async Task<bool> RegisterAsync()
    {
        var key = await _keyProvider.GetSigningKeyAsync();
        return await _cloud.RegisterDeviceAsync(_serials.Serial, key.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>下载并解密算法包，返回明文 JSON；任一步失败返回 null（fail-closed）。</summary>
    public async Task<string?> DownloadAndDecryptAsync(int id)
    {
        var dl = await _cloud.DownloadAlgorithmPackageAsync(id);
        // A failed download or an empty payload returns null after logging the cloud error.
        if (!dl.IsSuccess || dl.Value == null)
        {
            _log.Warning("算法包 #{Id} 下载失败: {Error}", id, dl.Error);
            return null;
        }
        var pkg = dl.Value;
        // The signature is checked before any decryption, and the OEM key is disposed right after.
        using (var pub = FirmwareUpdateService.LoadOemPublicKey(_oem?.Current.Security.RsaPublicKeyPath))
        {
            if (pub == null || !AlgorithmPackageVerifier.Verify(pkg, pub))
            {
                _log.Warning("算法包 #{Id} 验签失败或缺 OEM 公钥，拒绝（fail-closed）", id);
                return null;
            }
        }
        try
        {
            var rsa = await _keyProvider.GetSigningKeyAsync();
            var aesKey = rsa.Decrypt(Convert.FromBase64String(pkg.WrappedKB64), RSAEncryptionPadding.OaepSHA256);
            var cipher = Convert.FromBase64String(pkg.CipherB64);
            var tag = Convert.FromBase64String(pkg.TagB64);
            // The GCM plaintext has the same length as the ciphertext. The tag size given to
            // AesGcm comes from the received tag, and a tag mismatch throws into the catch below.
            var plain = new byte[cipher.Length];
            using (var gcm = new AesGcm(aesKey, tag.Length))
                gcm.Decrypt(Convert.FromBase64String(pkg.NonceB64), cipher, tag, plain);
            var json = Encoding.UTF8.GetString(plain);
            var dir = Path.Combine(_paths.BaseDataPath, "algorithm_packages");
            Directory.CreateDirectory(dir);
            // The file is written only after successful decryption, and it replaces any earlier
            // file for the same id.
            await File.WriteAllTextAsync(Path.Combine(dir, $"{id}.json"), json);
            return json;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "算法包 #{Id} 解密失败", id);
            return null;
        }
    }
}
