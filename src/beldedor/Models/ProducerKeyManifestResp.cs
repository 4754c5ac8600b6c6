namespace beldedor.Models;

/// <summary>
/// 厂商公钥清单的返回体：清单 JSON + 签名 + 版本号 + 签发时间。
/// </summary>
public record ProducerKeyManifestResp(
    string ManifestJson,
    string Signature,
    int Version,
    string SignedAt);
