/*
 * Builds an encrypted algorithm package. Encrypt seals the bytes with AES-GCM under a fresh random
 * key. WrapKey encrypts that returned key to a recipient's RSA public key, and SignCipher signs
 * the nonce and ciphertext with an RSA private key.
 */
using System.Security.Cryptography;

namespace BeldeDor.Abstractions.Keys;

public static class AlgorithmPackageEnvelope
{
    public static (string CipherB64, string NonceB64, string GcmTagB64, byte[] Key) Encrypt(byte[] plaintext)
    {
        // Each call makes its own 256-bit key and 96-bit nonce.
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[16];

        using var gcm = new AesGcm(key);
        gcm.Encrypt(nonce, plaintext, cipher, tag);

        return (
            Convert.ToBase64String(cipher),
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag),
            key
        );
    }

    public static string WrapKey(byte[] key, string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        var wrapped = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        return Convert.ToBase64String(wrapped);
    }

    public static string SignCipher(RSA privateKey, string nonceB64, string cipherB64)
    {
        // The signature covers the two base64 strings joined with no separator, so a verifier must
        // rebuild exactly that string.
        var combined = nonceB64 + cipherB64;
        return Convert.ToBase64String(
            privateKey.SignData(
                System.Text.Encoding.UTF8.GetBytes(combined),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1
            )
        );
    }
}
