/*
 * Checks an algorithm package's detached RSA signature against a given public key. Missing fields,
 * bad base64 and a rejected signature all return false instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace beldedor.Security;

/// <summary>
/// 算法包验签：signature = RSA-SHA256(对 <c>nonce_b64 + cipher_b64</c> 的 UTF-8 字节签名)，padding 为 PKCS#1 v1.5。
/// </summary>
public static class AlgorithmPackageVerifier
{
    /// <summary>验 pkg.Signature 是否对应 RSA-PKCS1-SHA256(pkg.NonceB64 + pkg.CipherB64)。</summary>
    public static bool Verify(Models.AlgorithmPackage pkg, RSA publicKey)
    {
        if (pkg == null) return false;
        if (string.IsNullOrEmpty(pkg.Signature) || string.IsNullOrEmpty(pkg.NonceB64) || string.IsNullOrEmpty(pkg.CipherB64)) return false;
        try
        {
            // The signed payload is the two base64 strings joined as text, not their decoded
            // bytes, so the nonce-then-cipher order must match what the signer used.
            var bytesToSign = Encoding.UTF8.GetBytes(pkg.NonceB64 + pkg.CipherB64);
            var signature = Convert.FromBase64String(pkg.Signature);
            return publicKey.VerifyData(bytesToSign, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException) { return false; }
        catch (FormatException) { return false; }
    }
}
