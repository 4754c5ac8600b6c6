using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldeDor.Core.Calibration;

/// <summary>
/// 签名封装（跨产品 drop-in 协议）：
///   envelope = { "payload": "<原文 JSON 字符串>", "signature": "<base64 RSA-2048 of payload UTF-8>" }
/// RSA 管理端私钥签名 / 用户端公钥验签。verify 必须用 payload 原字符串本身（不 re-serialize），
/// 否则与签时字节不一致 → 校验失败。
/// </summary>
public static class OvcalSigner
{
    /// <summary>对 OvcalFile 签名，返回 envelope JSON（保存到磁盘）。</summary>
    public static string Sign(OvcalFile file, RSA privateKey)
    {
        // 序列化为字符串（这个字符串就是 envelope.payload 的原文，verify 侧用它的 UTF-8 字节验签）
        var payloadJson = file.ToJson();
        // Signs the indented ToJson text. Verify checks against the embedded string itself, so
        // re-indenting the outer envelope does not affect validity.
        var sigBytes = SignData(payloadJson, privateKey);

        var env = new OvcalSignedFile
        {
            Payload = payloadJson,
            Signature = Convert.ToBase64String(sigBytes),
        };
        return JsonSerializer.Serialize(env, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>校验 + 解析。返回 (file, signatureValid)。</summary>
    public static (OvcalFile file, bool signatureValid) Verify(string signedJson, RSA publicKey)
    {
        // Unlike EnvelopeSigner.Verify, this throws on malformed envelope JSON, bad base64 or a
        // payload that is not an OvcalFile. Only a signature mismatch comes back as false.
        var env = JsonSerializer.Deserialize<OvcalSignedFile>(signedJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });
        if (env is null) throw new InvalidDataException("Invalid signed .ovcal format");

        var signature = Convert.FromBase64String(env.Signature);
        var ok = VerifyData(env.Payload, signature, publicKey);

        // The payload is parsed even when ok is false, so callers must check signatureValid before
        // using the file.
        var file = OvcalFile.FromJson(env.Payload);
        return (file, ok);
    }

    /// <summary>加载本地 .ovcal：自动检测签名格式 vs 纯 JSON（向后兼容）。</summary>
    public static (OvcalFile file, bool wasSigned) Load(string filePath, RSA? publicKey = null)
    {
        var content = File.ReadAllText(filePath);
        // Detection is a substring test: any text containing both quoted names is treated as an
        // envelope.
        if (content.Contains("\"payload\"") && content.Contains("\"signature\""))
        {
            // A signed file cannot be loaded without a key, rather than being returned unverified.
            if (publicKey is null)
                throw new InvalidOperationException("RSA public key required to verify signed .ovcal file");
            // A signed file whose signature fails is refused too, not reported as a plain file.
            var (file, ok) = Verify(content, publicKey);
            if (!ok) throw new InvalidDataException("Signed .ovcal file failed signature verification");
            return (file, true);
        }
        // Plain JSON loads with wasSigned = false and no integrity check.
        return (OvcalFile.FromJson(content), false);
    }

    /// <summary>对字符串签名（payload 字节 = UTF-8）。</summary>
    private static byte[] SignData(string data, RSA rsa)
    {
        var bytes = Encoding.UTF8.GetBytes(data);
        return rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>校验字符串签名（payload 字节 = UTF-8）；异常 → false。</summary>
    private static bool VerifyData(string data, byte[] signature, RSA rsa)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            return rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // Any exception from the RSA call is reported as an invalid signature.
            return false;
        }
    }
}

/// <summary>签名封装载体（内部：外部用 OvcalSigner.Sign）。</summary>
internal class OvcalSignedFile
{
    [JsonPropertyName("payload")]
    public string Payload { get; set; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}
