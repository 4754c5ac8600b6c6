/*
 * Wraps any JSON text in a signed two-field envelope and reads it back. Sign signs the UTF-8 bytes
 * of the exact payload string with RSA, SHA-256 and PKCS#1 v1.5 padding. Verify re-encodes the
 * payload string carried in the envelope and checks it with the same hash and padding, so any
 * change to the payload text fails. ExtractPayload reads the payload without checking anything.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldeDor.Core.Calibration;

/// <summary>
/// .ovcal / .ovlot 通用签名封装：{"payload": "<orig json string>", "signature": "<base64 RSA-2048 of payload UTF-8>"}
/// payload 是原文 JSON 字符串（不 re-serialize），保证 verify 侧字节一致。
/// </summary>
public static class EnvelopeSigner
{
    // payload 必须保留原始字符串 → 用内部 DTO 两个字段即可。
    private sealed class Envelope
    {
        [JsonPropertyName("payload")]
        public string Payload { get; set; } = "";
        [JsonPropertyName("signature")]
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// Reads match property names case-insensitively; Sign writes with default options.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new() { PropertyNameCaseInsensitive = true };

    public static string Sign(string payloadJson, RSA privateKey)
    {
        var data = Encoding.UTF8.GetBytes(payloadJson);
        var sig = privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var env = new Envelope
        {
            Payload = payloadJson,
            Signature = Convert.ToBase64String(sig),
        };
        return JsonSerializer.Serialize(env);
    }

    /// <summary>返回 (payloadJson, signatureOk)。JSON 解析失败/缺字段/base64 坏 → (…, false)，不抛。</summary>
    public static (string Payload, bool SignatureValid) Verify(string envelopeJson, RSA publicKey)
    {
        try
        {
            // A literal JSON null deserializes to null; the throw is caught below and yields ('',
            // false).
            var env = JsonSerializer.Deserialize<Envelope>(envelopeJson, _opts)
                ?? throw new InvalidDataException("Invalid lot envelope format");
            // Absent fields keep their empty defaults, so the result is false rather than an
            // exception.
            if (string.IsNullOrEmpty(env.Payload) || string.IsNullOrEmpty(env.Signature))
                return (env.Payload ?? "", false);

            var sigBytes = Convert.FromBase64String(env.Signature);

            var data = Encoding.UTF8.GetBytes(env.Payload);
            var ok = publicKey.VerifyData(data, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return (env.Payload, ok);
        }
        catch { return ("", false); }
    }

    /// <summary>仅提取 payload，不校验签名。解析失败 → null。</summary>
    public static string? ExtractPayload(string envelopeJson)
    {
        try
        {
            var env = JsonSerializer.Deserialize<Envelope>(envelopeJson, _opts);
            // An empty or absent payload is reported as null, the same as a parse failure.
            return string.IsNullOrEmpty(env?.Payload) ? null : env!.Payload;
        }
        catch { return null; }
    }
}
