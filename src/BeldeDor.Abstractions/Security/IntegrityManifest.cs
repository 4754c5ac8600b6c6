using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldeDor.Abstractions.Security;

/// <summary>
/// verify-then-launch: Launcher 的 **manifest** —— 由发版方用其私钥签名,
/// 放在 exe 旁的 `manifest.json`。
///
/// 校验链:
/// 1. 用内置公钥验 <c>Sig</c>(Payload = <c>ExeSha256|Version</c>) → manifest 没被篡改。
/// 2. SHA256(exe bytes) == <c>ExeSha256</c> → 实际 exe 与签名时一致(防替换)。
/// </summary>
/// <param name="ExeSha256">签名时 exe 的 SHA256 (hex lower).</param>
/// <param name="Version">exe 版本号 (如 "1.0.43")。</param>
/// <param name="BuiltAt">构建时间戳 (UTC ISO 8601), 不参与校验。</param>
/// <param name="Sig">base64(SHA256-RSA(priv, UTF8(ExeSha256|Version)))。</param>
public sealed record IntegrityManifest(
    [property: JsonPropertyName("exeSha256")] string ExeSha256,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("builtAt")] string BuiltAt,
    [property: JsonPropertyName("sig")] string Sig) {

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>
    /// [工具侧: 发版方用] 用私钥 <paramref name="oemPrivKey"/> 构造并签名一份 manifest.
    ///
    /// <para>Payload = <c>ExeSha256|Version</c>; 配方 = SHA256-RSA(PKCS#1 v1.5)。
    /// <paramref name="builtAt"/> 为 null 时取当前 UTC 时间。</para>
    /// </summary>
    public static IntegrityManifest Sign(RSA oemPrivKey, string exeSha256, string version, string? builtAt = null) {
        // BuiltAt is not covered by the signature, so it can change without invalidating the
        // manifest.
        string builtAtFinal = builtAt ?? DateTimeOffset.UtcNow.ToString("O");
        // ExeSha256 is signed exactly as passed, including its letter case. Verifying rebuilds the
        // same UTF-8 "hash|version" bytes from the record fields.
        byte[] payload = Encoding.UTF8.GetBytes(exeSha256 + "|" + version);
        byte[] sig = oemPrivKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new IntegrityManifest(exeSha256, version, builtAtFinal, Convert.ToBase64String(sig));
    }

    /// <summary>
    /// 用公钥验 <see cref="Sig"/> (Payload <c>ExeSha256|Version</c>). 任一异常返 false.
    /// </summary>
    public bool VerifySignature(RSA oemPubKey) {
        try {
            byte[] payload = Encoding.UTF8.GetBytes(ExeSha256 + "|" + Version);
            // A null or malformed Sig throws in FromBase64String and yields false.
            return oemPubKey.VerifyData(payload, Convert.FromBase64String(Sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        } catch {
            return false; // fail-closed
        }
    }

    /// <summary>
    /// 读 exe bytes 的 SHA256 比对 <see cref="ExeSha256"/>.
    /// 失败即 exe 不是签名时的那份.
    /// </summary>
    public bool VerifyAgainstExe(byte[] exeBytes) {
        using var sha = SHA256.Create();
        string actual = Convert.ToHexString(sha.ComputeHash(exeBytes)).ToLowerInvariant();
        // Compared ignoring case, so an upper-case ExeSha256 still matches the lower-case hex
        // computed here.
        return string.Equals(actual, ExeSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>从 manifest.json 读 (File.ReadAllText + Deserialize). 返 null 表达 "读不到/解析不出"。</summary>
    public static IntegrityManifest? ReadFromFile(string path) {
        try {
            string text = File.ReadAllText(path);
            // Property names must match the JsonPropertyName values in exact case. Missing fields
            // deserialize as null, and a JSON literal null returns null.
            return JsonSerializer.Deserialize<IntegrityManifest>(text, JsonOpts);
        } catch {
            return null;
        }
    }
}
