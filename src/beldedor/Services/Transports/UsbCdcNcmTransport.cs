using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Serilog;

namespace beldedor.Services.Transports;

/// <summary>
/// USB CDC-NCM 传输：默认主机 192.168.5.1，
/// 可用性取决于是否探测到 192.168.5.x 网段的 USB 网卡。
/// </summary>
public class UsbCdcNcmTransport : IDeviceTransport, IDisposable
{
    private readonly string _deviceIp;
    private HttpClient? _httpClient;

    public string TransportName => "USB";
    /// <summary>
    /// Each read enumerates all interfaces. It checks only that a matching interface is up, not
    /// that the device answers.
    /// </summary>
    public bool IsAvailable => DetectUsbInterface() != null;

    private readonly ILogger _log = Log.ForContext<UsbCdcNcmTransport>();

    public UsbCdcNcmTransport(string deviceIp = "192.168.5.1")
    {
        _deviceIp = deviceIp;
    }

    private HttpClient EnsureClient()
    {
        // The client is created on first use with a 5-second timeout and no proxy. It is rebuilt
        // only if its base host differs from _deviceIp.
        if (_httpClient == null || _httpClient.BaseAddress?.Host != _deviceIp)
        {
            _httpClient?.Dispose();
            _httpClient = new HttpClient(new HttpClientHandler { UseProxy = false })
            {
                Timeout = TimeSpan.FromSeconds(5),
                BaseAddress = new Uri($"http://{_deviceIp}/")
            };
        }
        return _httpClient;
    }

    public async Task<string?> GetStringAsync(string path, CancellationToken ct = default)
    {
        try
        {
            // The path is resolved against BaseAddress, so "status" and "/status" reach the same
            // URL.
            var resp = await EnsureClient().GetAsync(path, ct);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "USB GET 失败: {Path}", path);
            return null;
        }
    }

    public async Task<byte[]?> GetByteArrayAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var resp = await EnsureClient().GetAsync(path, ct);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "USB GET (bytes) 失败: {Path}", path);
            return null;
        }
    }

    public async Task<bool> PostAsync(string path, HttpContent content, CancellationToken ct = default)
    {
        try
        {
            var resp = await EnsureClient().PostAsync(path, content, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "USB POST 失败: {Path}", path);
            return false;
        }
    }

    public string GetStreamUrl(int port = 81) => $"http://{_deviceIp}:{port}/stream";

    // ── USB 网卡检测 ───────────────────────────────────────

    /// <summary>
    /// 检测 USB CDC-NCM 网卡（IP 段 192.168.5.x）
    /// </summary>
    public static NetworkInterface? DetectUsbInterface()
    {
        try
        {
            // The first matching interface wins. Any exception from the interface query is
            // swallowed and reported as no interface.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni =>
            {
                if (ni.OperationalStatus != OperationalStatus.Up)
                    return false;

                var properties = ni.GetIPProperties();
                return properties.UnicastAddresses.Any(ua =>
                    ua.Address.AddressFamily == AddressFamily.InterNetwork &&
                    IsInSubnet(ua.Address, "192.168.5.0", "255.255.255.0"));
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// 检查 IP 是否在指定子网内
    /// </summary>
    private static bool IsInSubnet(System.Net.IPAddress address, string networkAddress, string subnetMask)
    {
        var addressBytes = address.GetAddressBytes();
        var networkBytes = System.Net.IPAddress.Parse(networkAddress).GetAddressBytes();
        var maskBytes = System.Net.IPAddress.Parse(subnetMask).GetAddressBytes();

        if (addressBytes.Length != networkBytes.Length || addressBytes.Length != maskBytes.Length)
            return false;

        for (int i = 0; i < addressBytes.Length; i++)
        {
            if ((addressBytes[i] & maskBytes[i]) != (networkBytes[i] & maskBytes[i]))
                return false;
        }

        return true;
    }

    public void Dispose()
    {
        // Disposes the client, and with it its handler, if one was ever created.
        _httpClient?.Dispose();
    }
}
