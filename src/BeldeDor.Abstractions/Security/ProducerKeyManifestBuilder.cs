using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BeldeDor.Abstractions.Security;

/// <summary>
/// Producer 公钥注册表 manifest: 序列化、签名、验签与解析。
/// 签名为 SHA256-RSA(PKCS#1 v1.5) over UTF-8 JSON。
/// </summary>
public static class ProducerKeyManifestBuilder {
    // 公钥 PEM 原文(UTF-8)的 SHA256 hex(lower)。各端比对 hash 时统一用此 helper。
    public static string HashPubKey(string publicKeyPem) {
        // Hashes the PEM text byte for byte, so a CRLF versus LF or trailing-newline difference
        // gives a different hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(publicKeyPem))).ToLowerInvariant();
    }

    /// <param name="ProducerTenantId">Producer 租户 id。</param>
    /// <param name="ProducerName">Producer 名称。</param>
    /// <param name="PubkeySha256">公钥 SHA256 hex(lower)。</param>
    /// <param name="Status">注册状态(如 `open` / `retired` / `revoked`)。</param>
    public record Entry(int ProducerTenantId, string ProducerName, string PubkeySha256, string Status);

    /// <param name="Version">manifest schema version。</param>
    /// <param name="IssuedAt">签发时间 UTC。</param>
    /// <param name="Entries">注册表快照。</param>
    public record Manifest(int Version, string IssuedAt, List<Entry> Entries);

    /// <summary>序列化 manifest 为紧凑 JSON。</summary>
    public static string BuildJson(Manifest m) {
        // 故意不用 camelCase: 属性名保持原样(PascalCase), 与 Parse 一致。
        return JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = false, PropertyNamingPolicy = null });
    }

    /// <summary>签名(私钥)。</summary>
    public static string Sign(string manifestJson, RSA oemPriv) {
        // The signature covers these exact bytes. Verify the received text as-is, since
        // re-serializing a parsed Manifest may not reproduce them.
        byte[] bytes = Encoding.UTF8.GetBytes(manifestJson);
        return Convert.ToBase64String(oemPriv.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// 任一异常 (如 FormatException / CryptographicException / ArgumentException) 返 false 而不是抛出,
    /// 由调用方决定是否 FailClosed。
    /// </summary>
    public static bool Verify(string manifestJson, string signatureBase64, RSA oemPub) {
        // Call this on the raw JSON before Parse, and trust Parse's result only if it returns
        // true.
        try {
            return oemPub.VerifyData(
                Encoding.UTF8.GetBytes(manifestJson),
                Convert.FromBase64String(signatureBase64),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        } catch {
            return false;
        }
    }

    /// <summary>反序列化失败返 null。</summary>
    public static Manifest? Parse(string manifestJson) {
        try {
            // Names are matched case-sensitively against BuildJson's PascalCase output. Status
            // values are not checked here.
            return JsonSerializer.Deserialize<Manifest?>(manifestJson, new JsonSerializerOptions { PropertyNamingPolicy = null });
        } catch {
            return null;
        }
    }
}
