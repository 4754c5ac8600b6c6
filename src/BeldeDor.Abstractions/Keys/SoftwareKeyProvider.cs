/*
 * Supplies a 2048-bit RSA key made in memory on the first call and reused after that; nothing is
 * saved.
 */
using System.Security.Cryptography;

namespace BeldeDor.Abstractions.Keys;

public sealed class SoftwareKeyProvider : IKeyProvider
{
    private RSA? _cached;

    public Task<RSA> GetSigningKeyAsync(CancellationToken ct = default)
    {
        if (_cached != null) return Task.FromResult(_cached);

        _cached = RSA.Create(2048);
        return Task.FromResult(_cached);
    }
}
