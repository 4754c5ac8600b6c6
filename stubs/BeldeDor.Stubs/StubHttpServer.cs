// Shared plumbing of the stand-ins (not a stand-in itself): one HttpListener on one loopback
// address, a request loop, and JSON / file / multipart helpers.
using System.Net;
using System.Text;
using System.Text.Json;

namespace BeldeDor.Stubs;

public abstract class StubHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Base URL the server listens on, e.g. http://127.0.0.1:5100/.</summary>
    public string Url { get; }

    /// <summary>Only 127.0.0.0/8 (or localhost, taken as 127.0.0.1) is accepted.</summary>
    protected StubHttpServer(string url)
    {
        var uri = new Uri(url);
        var host = uri.Host == "localhost" ? "127.0.0.1" : uri.Host;
        if (!IPAddress.TryParse(host, out var ip) || !IPAddress.IsLoopback(ip))
            throw new ArgumentException($"stand-ins listen on loopback only, not {url}");
        Url = $"http://{host}:{uri.Port}/";
        _listener.Prefixes.Add(Url);
        // Requests addressed to localhost (the terminal's default algorithm URL) carry that host name.
        if (host == "127.0.0.1") _listener.Prefixes.Add($"http://localhost:{uri.Port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public void Stop()
    {
        if (_listener.IsListening) _listener.Stop();
    }

    public void Dispose()
    {
        Stop();
        _listener.Close();
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        try { await HandleAsync(ctx); }
        catch (Exception ex)
        {
            try { await JsonAsync(ctx, 500, new { error = ex.Message }); } catch { }
        }
        finally
        {
            try { ctx.Response.Close(); } catch { }
        }
    }

    protected abstract Task HandleAsync(HttpListenerContext ctx);

    // ---- helpers ----

    /// <summary>Matches "/a/{}/b" against a path; the {} segments come back unescaped.</summary>
    protected static bool Route(string path, string pattern, out string[] args)
    {
        var p = path.Trim('/').Split('/');
        var q = pattern.Trim('/').Split('/');
        var found = new List<string>();
        args = Array.Empty<string>();
        if (p.Length != q.Length) return false;
        for (int i = 0; i < p.Length; i++)
        {
            if (q[i] == "{}") found.Add(Uri.UnescapeDataString(p[i]));
            else if (!string.Equals(p[i], q[i], StringComparison.Ordinal)) return false;
        }
        args = found.ToArray();
        return true;
    }

    protected static async Task<byte[]> ReadBodyAsync(HttpListenerRequest req)
    {
        using var ms = new MemoryStream();
        await req.InputStream.CopyToAsync(ms);
        return ms.ToArray();
    }

    protected static async Task<JsonElement> ReadJsonAsync(HttpListenerRequest req)
    {
        var body = await ReadBodyAsync(req);
        using var doc = JsonDocument.Parse(body.Length == 0 ? "{}"u8.ToArray() : body);
        return doc.RootElement.Clone();
    }

    protected static Task JsonAsync(HttpListenerContext ctx, int status, object body, JsonSerializerOptions? options = null) =>
        BytesAsync(ctx, status, JsonSerializer.SerializeToUtf8Bytes(body, options), "application/json");

    protected static async Task BytesAsync(HttpListenerContext ctx, int status, byte[] bytes, string contentType)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>Serves a file as it is; a missing file is 404 with {"error": notFoundCode}.</summary>
    protected static Task FileAsync(HttpListenerContext ctx, string path, string contentType, string notFoundCode = "not_found") =>
        File.Exists(path)
            ? BytesAsync(ctx, 200, File.ReadAllBytes(path), contentType)
            : JsonAsync(ctx, 404, new { error = notFoundCode });

    public sealed record Part(string Name, string? FileName, byte[] Data)
    {
        public string Text => Encoding.UTF8.GetString(Data);
    }

    /// <summary>Splits a multipart/form-data body into its parts (name, file name, bytes).</summary>
    protected static List<Part> ParseMultipart(string? contentType, byte[] body)
    {
        var parts = new List<Part>();
        var b = contentType?.Split(';').Select(s => s.Trim())
            .FirstOrDefault(s => s.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase));
        if (b == null) return parts;
        var delimiter = Encoding.ASCII.GetBytes("--" + b["boundary=".Length..].Trim('"'));
        int pos = IndexOf(body, delimiter, 0);
        while (pos >= 0)
        {
            int start = pos + delimiter.Length;
            // "--" after the delimiter closes the body.
            if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
            start += 2; // CRLF
            int next = IndexOf(body, delimiter, start);
            if (next < 0) break;
            int headerEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), start);
            if (headerEnd < 0 || headerEnd > next) break;
            var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
            int dataStart = headerEnd + 4, dataEnd = next - 2; // CRLF before the delimiter
            var data = body[dataStart..Math.Max(dataStart, dataEnd)];
            parts.Add(new Part(HeaderParam(headers, "name") ?? "", HeaderParam(headers, "filename"), data));
            pos = next;
        }
        return parts;
    }

    private static string? HeaderParam(string headers, string key)
    {
        var line = headers.Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase));
        foreach (var item in (line ?? "").Split(';').Skip(1).Select(s => s.Trim()))
        {
            var eq = item.IndexOf('=');
            if (eq > 0 && item[..eq].Equals(key, StringComparison.OrdinalIgnoreCase))
                return item[(eq + 1)..].Trim('"');
        }
        return null;
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        var i = haystack.AsSpan(from).IndexOf(needle);
        return i < 0 ? -1 : i + from;
    }
}
