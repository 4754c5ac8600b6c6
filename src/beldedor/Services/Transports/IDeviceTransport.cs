using System.Net.Http;

namespace beldedor.Services.Transports;

/// <summary>
/// Device I/O transport, either direct or relayed.
/// </summary>
public interface IDeviceTransport
{
    string TransportName { get; }
    bool IsAvailable { get; }

    /// <summary>
    /// Read results are nullable, so callers must check for null before use.
    /// </summary>
    Task<string?> GetStringAsync(string path, CancellationToken ct = default);
    Task<byte[]?> GetByteArrayAsync(string path, CancellationToken ct = default);
    /// <summary>
    /// Posts report only success or failure.
    /// </summary>
    Task<bool> PostAsync(string path, HttpContent content, CancellationToken ct = default);

    /// <summary>Full stream URL for a device-local port, direct or relayed.</summary>
    string GetStreamUrl(int port = 81);
}
