using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BeldeDor.Abstractions.Keys;

/// <summary>
/// Tier-1 TPM-backed RSA signing key via the Microsoft Platform Crypto Provider.
///
/// The key is created with ExportPolicy=None so it can never leave the TPM.
/// If no key with the given name exists, the first call creates it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TpmKeyProvider : IKeyProvider
{
    // ReSharper disable StringLiteralTypo
    private const string TPM_KSP = "Microsoft Platform Crypto Provider";
    // ReSharper restore StringLiteralTypo
    private const int NTE_BAD_KEYSET = unchecked((int)0x80090016); // key not found — safe to (re)create

    /// <summary>
    /// This names the key persisted in the provider, so the same name reopens the same TPM key
    /// across runs.
    /// </summary>
    private readonly string _keyName;

    private RSACng? _cached;

    public TpmKeyProvider(string keyName)
    {
        _keyName = keyName;
    }

    public Task<RSA> GetSigningKeyAsync(CancellationToken ct = default)
    {
        if (_cached != null) return Task.FromResult((RSA)_cached);

        CngKey key;
        try
        {
            // Open throws when the key is absent. Only NTE_BAD_KEYSET leads to creation, and every
            // other failure propagates.
            key = CngKey.Open(_keyName, new CngProvider(TPM_KSP));
        }
        catch (CryptographicException ex) when (IsKeyNotFound(ex))
        {
            // ExportPolicy None keeps the private key from being exported. Length is passed as the
            // 4-byte integer 2048.
            key = CngKey.Create(CngAlgorithm.Rsa, _keyName, new CngKeyCreationParameters
            {
                Provider = new CngProvider(TPM_KSP),
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.AllUsages,
                Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) }
            });
        }

        // The RSACng wraps the key handle and is reused for this instance's lifetime.
        _cached = new RSACng(key);
        return Task.FromResult((RSA)_cached);
    }

    private static bool IsKeyNotFound(CryptographicException ex) =>
        ex.HResult == NTE_BAD_KEYSET;
}
