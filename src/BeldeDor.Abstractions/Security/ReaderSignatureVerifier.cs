/*
 * Signs and verifies reader publish messages with ECDSA over SHA-256. Both sides build the message
 * through MessageBytes, so signer and verifier hash the same UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace BeldeDor.Abstractions.Security;

/// <summary>Verify reader publish signature (ECDSA SHA256). Message format: readerId:counter:imageHash:seqNonce.</summary>
public static class ReaderSignatureVerifier
{
    /// <summary>
    /// Example: reader "r1", counter 5, hash "ab" and nonce 9 give "r1:5:ab:9".
    /// </summary>
    public static byte[] MessageBytes(string readerId, long counter, string imageHash, long seqNonce)
        => Encoding.UTF8.GetBytes($"{readerId}:{counter}:{imageHash}:{seqNonce}");

    /// <summary>Reader-side sign.</summary>
    public static string Sign(ECDsa priv, string readerId, long counter, string imageHash, long seqNonce)
        => Convert.ToBase64String(priv.SignData(MessageBytes(readerId, counter, imageHash, seqNonce), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    public static bool Verify(string pubKeyPem, string readerId, long counter, string imageHash, long seqNonce, string sigB64)
    {
        // A missing key or signature returns false at once; a malformed PEM or base64 string
        // throws inside the try and is turned into false.
        if (string.IsNullOrEmpty(pubKeyPem) || string.IsNullOrEmpty(sigB64)) return false;
        try
        {
            using var key = ECDsa.Create(); key.ImportFromPem(pubKeyPem);
            return key.VerifyData(MessageBytes(readerId, counter, imageHash, seqNonce), Convert.FromBase64String(sigB64), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }
}
