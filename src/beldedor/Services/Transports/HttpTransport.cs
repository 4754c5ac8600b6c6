using System.Net.Http;
using Serilog;

namespace beldedor.Services.Transports;

/// <summary>
/// 统一的 HTTP 传输：按主机地址拼出完整 URL 访问设备。
/// </summary>
public class HttpTransport : IDeviceTransport, IDisposable
{
    private readonly HttpClient _httpClient;
    private string _host;
    private readonly ILogger _log = Log.ForContext<HttpTransport>();

    public string TransportName => "WiFi";
    public bool IsAvailable => true;

    /// <summary>默认：使用 UseProxy=false 的 handler 构造独立 HttpClient。</summary>
    public HttpTransport(string host, int timeoutSeconds = 5)
        : this(host, handler: null, timeoutSeconds)
    {
    }

    /// <summary>注入 HttpMessageHandler（含 token 刷新包裹 handler）：不注入时默认 UseProxy=false 的 handler。</summary>
    public HttpTransport(string host, HttpMessageHandler? handler, int timeoutSeconds = 5)
    {
        // A supplied handler is used as given, so its proxy setting applies. Otherwise a handler
        // with UseProxy off connects directly to the device. Disposing the HttpClient also
        // disposes whichever handler it holds.
        _httpClient = handler != null
            ? new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) }
            : new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        _host = host;
    }

    /// <summary>
    /// 更新设备主机地址（用于 AP 模式连接后切换 IP）
    /// </summary>
    public void UpdateHost(string host) => _host = host;

    private string MakeUri(string path) => $"http://{_host}/{path.TrimStart('/')}";

    public async Task<string?> GetStringAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.GetAsync(MakeUri(path), ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "HTTP GET 失败: {Path}", path);
            return null;
        }
    }

    public async Task<byte[]?> GetByteArrayAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.GetAsync(MakeUri(path), ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "HTTP GET (bytes) 失败: {Path}", path);
            return null;
        }
    }

    public async Task<bool> PostAsync(string path, HttpContent content, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.PostAsync(MakeUri(path), content, ct);
            // Only the status is reported and the response body is not read. A non-success code
            // returns false without throwing.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "HTTP POST 失败: {Path}", path);
            return false;
        }
    }

    public async Task<(HttpResponseMessage? response, string? errorBody)> SendGetWithErrorAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.GetAsync(MakeUri(path), ct);
            // On an error status the body text is returned instead of the response, so the caller
            // can show the device's message. An exception yields null for both values.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                return (null, body);
            }
            return (response, null);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "HTTP SEND(err) 失败: {Path}", path);
            return (null, null);
        }
    }

    public async Task<HttpResponseMessage?> SendAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.GetAsync(MakeUri(path), ct);
            // The successful response is handed to the caller, who owns it and is responsible for
            // disposing it.
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "HTTP SEND 失败: {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// 向设备发送 JSON POST（Content-Type: application/json）。
    /// </summary>
    public async Task PostJsonAsync(string path, object body, CancellationToken ct = default)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(body);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            // The status code is ignored, so an error response from the device is not reported to
            // the caller.
            await _httpClient.PostAsync(MakeUri(path), content, ct);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "HTTP POST (json) 失败: {Path}", path);
        }
    }

    /// <summary>
    /// 向设备发送原始文本 POST（Content-Type: text/plain）。
    /// </summary>
    public async Task PostRawAsync(string path, string textBody, CancellationToken ct = default)
    {
        try
        {
            using var content = new StringContent(textBody, System.Text.Encoding.UTF8, "text/plain");
            await _httpClient.PostAsync(MakeUri(path), content, ct);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "HTTP POST (raw) 失败: {Path}", path);
        }
    }

    public string GetStreamUrl(int port = 81) => $"http://{_host}:{port}/stream";

    /// <summary>
    /// 创建 OTA 专用 HttpClient（调用端 using Dispose，超时由参数传入）
    /// </summary>
    public HttpClient CreateOtaClient(TimeSpan timeout)
    {
        // Built with its own handler and with BaseAddress taken from the host at call time. It is
        // independent of _httpClient's timeout, and a later UpdateHost does not change an OTA
        // client already created.
        return new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = timeout,
            BaseAddress = new Uri($"http://{_host}/")
        };
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
