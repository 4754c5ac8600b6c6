using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BeldeDor.Abstractions;

/// <summary>
/// Tier abstraction over where the OV-Device RSA private key lives and how signing happens.
///
/// Implementations:
///   1. TpmKeyProvider      — TPM-backed key via Microsoft Platform Crypto Provider
///   2. FileKeyProvider     — PEM key file on disk
///   3. SoftwareKeyProvider — key generated in memory
/// </summary>
public interface IKeyProvider
{
    /// <summary>
    /// Returns an RSA key suitable for .SignData.
    /// For providers that can never expose the PEM (TPM), this returns an RSACng instance whose
    /// signature operation happens inside the TPM — callers never see plaintext key material.
    /// </summary>
    Task<RSA> GetSigningKeyAsync(CancellationToken ct = default);
}

public interface IRepositoryFactory
{
    /// <summary>
    /// Only IRepositoryMarker types can be requested; the interface does not fix which instance
    /// comes back.
    /// </summary>
    T Get<T>() where T : IRepositoryMarker;
}

/// <summary>Marks the repository interfaces that IRepositoryFactory may hand out.</summary>
public interface IRepositoryMarker
{
}
