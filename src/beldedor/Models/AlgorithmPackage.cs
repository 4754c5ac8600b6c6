namespace beldedor.Models;

/// <summary>
/// 云端曲线包。密文、nonce、认证标签、签名与封装密钥均为 Base64；
/// DeviceSerial 为可选的读取仪序列号。
/// </summary>
public class AlgorithmPackage
{
    /// <summary>AES-GCM 密文（Base64）。</summary>
    public string CipherB64 { get; set; } = "";

    /// <summary>nonce（Base64）。</summary>
    public string NonceB64 { get; set; } = "";

    /// <summary>认证标签（Base64）。</summary>
    public string TagB64 { get; set; } = "";

    /// <summary>签名（Base64）。</summary>
    public string Signature { get; set; } = "";

    /// <summary>封装后的算法密钥（Base64）。</summary>
    public string WrappedKB64 { get; set; } = "";

    /// <summary>读取仪序列号（可选）。</summary>
    public string DeviceSerial { get; set; } = "";
}
