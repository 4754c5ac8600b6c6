/*
 * Issues short-lived signed launch tokens for a device serial. Issue serializes the serial, an
 * expiry TOKEN_TTL_SECONDS after the clock's current Unix time and a 32-character random hex nonce
 * to JSON, then Base64Url-encodes it. It RSA-signs that encoded text with SHA-256 and PKCS#1
 * padding and returns payload and signature joined by a dot.
 */
using System.Security.Cryptography;
using System.Text;
using BeldeDor.Abstractions;
using System.Text.Json;
using beldedor.Interfaces;

namespace beldedor.Services;

public class LaunchTokenService
{
    private readonly IKeyProvider _keyProvider;
    private readonly IClock _clock;
    private readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
    private const int TOKEN_TTL_SECONDS = 300;

    public LaunchTokenService(IKeyProvider keyProvider, IClock clock)
    {
        _keyProvider = keyProvider;
        _clock = clock;
    }

    public string Issue(string deviceSerial)
    {
        // Blocks on the async key provider, so Issue stays synchronous.
        var key = _keyProvider.GetSigningKeyAsync().GetAwaiter().GetResult();
        var payload = JsonSerializer.Serialize(new
        {
            dev = deviceSerial,
            exp = (long)(_clock.UtcNow - DateTimeOffset.UnixEpoch).TotalSeconds + TOKEN_TTL_SECONDS,
            nonce = RandomHex(16)
        });
        var p = Base64UrlEncode(Encoding.UTF8.GetBytes(payload));
        var sig = Base64UrlEncode(key.SignData(Encoding.UTF8.GetBytes(p), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return p + "." + sig;
    }

    private string RandomHex(int bytes)
    {
        var b = new byte[bytes];
        _rng.GetBytes(b);
        return Convert.ToHexString(b).ToLowerInvariant();
    }

    internal static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
