using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldeDor.Abstractions.Security;

/// <summary>
/// Reader-signed trial lease. Terminal mints, Reader verifies.
/// Firmware (<see cref="IssueFirmware"/>): signs the canonical string "lease:&lt;deviceId&gt;:&lt;seq&gt;:&lt;maxUses&gt;" and returns the lease JSON alongside.
/// Legacy (<see cref="Issue"/>): signs the lease JSON itself: {"readerId":...,"maxUses":...,"seq":...,"issuedAt":...}
/// Signing: ECDSA SHA256 over the exact UTF8 of the signed string.
/// </summary>
public static class ReaderLeaseSigner
{
    /// <summary>Firmware reader-tool protocol. Signature covers the colon-separated canonical string; lease JSON key order is readerId,maxUses,seq,issuedAt.</summary>
    public static (string LeaseJson, string SigB64) IssueFirmware(ECDsa priv, string deviceId, int maxUses, long seq, string issuedAt)
    {
        // Only deviceId, seq and maxUses are signed, for example "lease:R1:7:5". A verifier must
        // rebuild this string, because Verify over leaseJson will not match this signature.
        var canonical = $"lease:{deviceId}:{seq}:{maxUses}";
        // The anonymous type's property order sets the JSON key order readerId, maxUses, seq,
        // issuedAt.
        var leaseJson = JsonSerializer.Serialize(new { readerId = deviceId, maxUses, seq, issuedAt });
        var sigB64 = Convert.ToBase64String(priv.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        return (leaseJson, sigB64);
    }

    /// <summary>Legacy readerId lease. Key order readerId,maxUses,seq,issuedAt. do not alphabetize.</summary>
    public static (string LeaseJson, string SigB64) Issue(ECDsa priv, string readerId, int maxUses, long seq, string issuedAt)
    {
        // Key order = readerId,maxUses,seq,issuedAt. do not alphabetize.
        var canonical = JsonSerializer.Serialize(new { readerId, maxUses, seq, issuedAt });
        // The signature covers these exact bytes, so the returned JSON must reach Verify
        // unchanged; reformatting or reserializing it breaks verification.
        var sigB64 = Convert.ToBase64String(priv.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        return (canonical, sigB64);
    }

    public static bool Verify(string pubKeyPem, string leaseJson, string sigB64)
    {
        // Null or empty inputs and any parse or format exception both give false, never a throw.
        if (string.IsNullOrEmpty(pubKeyPem) || string.IsNullOrEmpty(sigB64) || string.IsNullOrEmpty(leaseJson)) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pubKeyPem);
            // DER format must match the signer.
            return key.VerifyData(Encoding.UTF8.GetBytes(leaseJson), Convert.FromBase64String(sigB64), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }
}
