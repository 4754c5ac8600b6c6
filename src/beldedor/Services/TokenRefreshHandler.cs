/*
 * Wraps an inner HTTP handler so that a 401 on a request carrying a bearer token triggers one
 * token refresh and one resend with the new token. Tokens are stored outside, reached through the
 * getter and setter delegates. A semaphore serialises refreshes so concurrent 401s share one
 * refresh. If the refresh endpoint itself answers 401, both tokens are cleared and
 * OnSessionExpired is raised. Other refresh failures hand back the original 401 response.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Serilog;

namespace beldedor.Services;

/// <summary>
/// HttpClient 共享的 token 刷新包裹 handler ——
/// 业务调用任一接口遇 401 时自动 POST /api/v1/auth/refresh 静默换新 token 并重试一次；
/// 换不到（refresh 也 401）则清空 token 并通知调用方退回登录页。
/// </summary>
public class TokenRefreshHandler : DelegatingHandler
{
    private readonly Func<string?> _getServerUrl;
    private readonly Func<string?> _getToken;
    private readonly Action<string?> _setToken;
    private readonly Func<string?> _getRefreshToken;
    private readonly Action<string?> _setRefreshToken;
    private readonly SemaphoreSlim _mutex = new(1, 1);

    /// <summary>刷新失败 → token/refresh 都已清空、需让调用方退回登录页。</summary>
    internal Action? OnSessionExpired;

    public TokenRefreshHandler(
        HttpMessageHandler innerHandler,
        Func<string?> getServerUrl,
        Func<string?> getToken,
        Action<string?> setToken,
        Func<string?> getRefreshToken,
        Action<string?> setRefreshToken)
    {
        InnerHandler = innerHandler;
        _getServerUrl = getServerUrl;
        _getToken = getToken;
        _setToken = setToken;
        _getRefreshToken = getRefreshToken;
        _setRefreshToken = setRefreshToken;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The body is read into memory before the first send, so the retry can be built as a new
        // message carrying the same bytes and media type.
        var contentBytes = req.Content != null ? await req.Content.ReadAsByteArrayAsync(ct) : null;
        var contentType = req.Content?.Headers.ContentType?.MediaType;
        var resp = await base.SendAsync(req, ct);
        if (resp.StatusCode != HttpStatusCode.Unauthorized) return resp;

        var oldToken = req.Headers.Authorization?.Parameter;
        // A request without a bearer token gets its 401 back untouched, since there is nothing to
        // refresh.
        if (string.IsNullOrEmpty(oldToken)) return resp;

        var newToken = await RefreshAsync(oldToken, ct);
        if (newToken == null) return resp;
        resp.Dispose(); // 只把重试的响应交给调用方

        // Only the method, URI, body bytes, media type and request headers other than
        // Authorization are copied. Other content headers and request options are not carried
        // over.
        var retry = new HttpRequestMessage(req.Method, req.RequestUri);
        if (contentBytes is { Length: > 0 })
        {
            retry.Content = new ByteArrayContent(contentBytes);
            if (contentType != null)
                retry.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        }
        foreach (var h in req.Headers)
        {
            if (!string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                retry.Headers.TryAddWithoutValidation(h.Key, h.Value);
        }
        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", newToken);
        return await base.SendAsync(retry, ct);
    }

    /// <summary>串行刷新：其它并发请求若已刷过（token 变了）则复用，否则用 refresh_token 换新。</summary>
    private async Task<string?> RefreshAsync(string oldToken, CancellationToken ct)
    {
        await _mutex.WaitAsync(ct);
        try
        {
            // 可能别的并发请求已经刷完
            var current = _getToken();
            // If another request stored a different, non-empty token while this one waited, that
            // token is reused without calling the server.
            if (current != oldToken && !string.IsNullOrEmpty(current))
                return current;

            var refresh = _getRefreshToken();
            if (string.IsNullOrEmpty(refresh)) return null;

            using var request = new HttpRequestMessage(HttpMethod.Post,
                _getServerUrl()!.TrimEnd('/') + "/api/v1/auth/refresh");
            request.Content = JsonContent.Create(new { refresh_token = refresh });
            try
            {
                // This goes straight to the inner handler, so a 401 from the refresh endpoint
                // cannot start another refresh or wait on the semaphore this call already holds.
                using var resp = await SendToInnerAsync(request, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _setToken(null);
                        _setRefreshToken(null);
                        try { OnSessionExpired?.Invoke(); } catch { }
                    }
                    return null;
                }
                using var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>(ct);
                // Only the token field is read and stored. The stored refresh token is kept as it
                // was.
                var newToken = doc?.RootElement.GetProperty("token").GetString();
                if (!string.IsNullOrEmpty(newToken)) _setToken(newToken);
                return newToken;
            }
            catch (HttpRequestException)
            {
                // Network failures leave both tokens in place and do not raise OnSessionExpired,
                // so the caller just gets the original 401.
                return null;
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>直接交给内层 handler 发送，不再经过本 handler 的 401 重试逻辑。</summary>
    private Task<HttpResponseMessage> SendToInnerAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
        base.SendAsync(request, cancellationToken);
}
