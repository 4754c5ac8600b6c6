using System.Security.Cryptography;
using System.Text;

namespace BeldeDor.Abstractions.Security;

/// <summary>
/// 固件 OTA bytes 签名原语 — 不依赖 HTTP/stream, 便于独立单测。
///
/// <para><b>签名 message(无换行,无尾随空白):</b></para>
/// <code>fw:{Version}:{sha256Hex.ToLowerInvariant()}</code>
///
/// <para>用 SHA256-RSA(PKCS#1 v1.5)。验证用 <see cref="Verify(System.Security.Cryptography.RSA, string, string, string)"/>。</para>
/// </summary>
public static class FirmwareOtaSignature {
    // "fw:" 前缀做域分离, 防止跨类型回放。
    public static string Message(string version, string sha256Hex) => "fw:" + version + ":" + sha256Hex.ToLowerInvariant();

    /// <summary>签名端用(私钥 PEM)。</summary>
    public static string Sign(string privateKeyPem, string version, string sha256Hex) {
        // Unlike Verify, a malformed PEM or signing failure throws here.
        using var rsa = RSA.Create();
        rsa.ImportFromPem(NormalizePem(privateKeyPem));
        // Message("1.2.0", "AB12") signs "fw:1.2.0:ab12". The hash case never matters, but version
        // is used exactly as given.
        byte[] sig = rsa.SignData(Encoding.ASCII.GetBytes(Message(version, sha256Hex)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(sig);
    }

    /// <summary>
    /// 验证签名。任一异常/空串返 false(fail-closed)。
    /// </summary>
    public static bool Verify(RSA publicKey, string version, string sha256Hex, string signatureBase64) {
        try {
            // An empty signature or hash is rejected before any crypto work.
            if (string.IsNullOrEmpty(signatureBase64) || string.IsNullOrEmpty(sha256Hex))
                return false;
            byte[] data = Encoding.ASCII.GetBytes(Message(version, sha256Hex));
            // Bad base64 throws here and is turned into false by the catch.
            byte[] sig = Convert.FromBase64String(signatureBase64);
            return publicKey.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        } catch {
            return false;
        }
    }

    // env var / 内存里的 PEM 可能用 \n 转义字面量, ImportFromPem 要求真实换行。
    private static string NormalizePem(string pem) => pem.Replace("\\n", "\n").Trim();
}
