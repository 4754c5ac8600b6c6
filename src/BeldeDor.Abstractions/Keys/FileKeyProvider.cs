using System.Security.Cryptography;

namespace BeldeDor.Abstractions.Keys;

/// <summary>
/// Tier-2 fallback (Non-TPM hardware): RSA private key stored as a PEM PKCS#1 text file
/// (ExportRSAPrivateKeyPem/ImportFromPem) — no binary/raw-blob encoding. Logs a warning
/// when a new key has to be generated.
///
/// LIFECYCLE:
///   1. Fresh install (no key file, no legacy file) — generates a 2048-bit key on first use
///      and writes it as PEM to the key path. The enclosing directory is created if missing
///      (Directory.CreateDirectory below), so the write cannot fail just because the folder
///      does not exist yet.
///   2. Upgrade — only the legacy file exists: first call copies it to the key path (PEM) or
///      writes it there as PEM (older binary PKCS#1 DER file), keeping the SAME RSA key, then
///      proceeds as normal. The legacy file is left intact.
///   3. Normal run — the key file exists and is loaded.
/// </summary>
public sealed class FileKeyProvider : IKeyProvider
{
    private readonly string _keyPath;

    /// <summary>Legacy key file, written to the PEM path as PEM on first call if only this exists.</summary>
    private readonly string _legacyBinPath;  // pre-change file; migrated, not deleted

    private RSA? _cached;

    public FileKeyProvider(string keyPath, string? legacyBinPath = null)
    {
        _keyPath = keyPath;
        // An empty value turns off migration.
        _legacyBinPath = legacyBinPath ?? "";

        string? dir = Path.GetDirectoryName(_keyPath);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    public Task<RSA> GetSigningKeyAsync(CancellationToken ct = default)
    {
        // The key is read once per instance. Later edits to the file are not seen until a new
        // provider is built.
        if (_cached != null) return Task.FromResult(_cached);

        // Scenario 2 (see summary): migrate the pre-change file into the new
        // path so the established RSA identity is preserved instead of being
        // replaced with a fresh key. The legacy file itself is left as-is.
        if (!File.Exists(_keyPath) && !string.IsNullOrEmpty(_legacyBinPath) && File.Exists(_legacyBinPath))
        {
            byte[] legacy = File.ReadAllBytes(_legacyBinPath);
            if (System.Text.Encoding.ASCII.GetString(legacy).Contains("-----BEGIN"))
                File.Copy(_legacyBinPath, _keyPath, overwrite: true);
            else
            {
                using var legacyRsa = RSA.Create();
                legacyRsa.ImportRSAPrivateKey(legacy, out _);
                File.WriteAllText(_keyPath, legacyRsa.ExportRSAPrivateKeyPem());
            }
        }

        RSA rsa;
        // The file must hold PEM that ImportFromPem accepts. Otherwise this throws and no new key
        // is generated over it.
        if (File.Exists(_keyPath))
        {
            rsa = RSA.Create();
            string pem = File.ReadAllText(_keyPath);
            rsa.ImportFromPem(pem);
        }
        else
        {
            // Scenario 1, fresh install: generate and persist a new OV-Device key as PEM.
            rsa = RSA.Create(2048);
            string pem = rsa.ExportRSAPrivateKeyPem();
            // The key is stored as PKCS#1 PEM so the load path above can read it back on the next
            // start.
            File.WriteAllText(_keyPath, pem);
            // The console warning is the only signal that a new identity was made. Its public half
            // then will not match any previously pinned key.
            Console.WriteLine($"[WARN] FileKeyProvider: generated new signing key at '{_keyPath}' (no existing key found). For production, place OEM-provided RSA private key (PEM) at this path BEFORE first start — terminal OEM pinned PEM (oem_rsa_pub.pem) must match this key's public half for ovcal/algorithm-package signature verification.");
        }

        _cached = rsa;
        return Task.FromResult(_cached);
    }
}
