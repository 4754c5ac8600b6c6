/*
 * Connects a WPF WebView2 control to an IFenrevelBackend through JSON web messages on one named
 * channel. InitializeAsync must run first: it creates the core, maps the fenrevel.local virtual
 * host to the frontend folder (and optionally images.fenrevel.local), turns off host objects,
 * hooks the navigation, popup and message handlers, then loads index.html. Each request is checked
 * for origin, channel, type, id and an allow-listed method, passed to the backend, and answered
 * with a response carrying the same id. Publish pushes unsolicited events the same way. Send
 * marshals every outgoing message onto the view's dispatcher, and Dispose stops further sends and
 * unhooks the handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Fenrevel.Frontend;

/// <summary>
/// Code is sent to the page as error.code and the message as error.message; any other exception
/// type reaches the page only as the fixed OPERATION_FAILED reply.
/// </summary>
public sealed class FrontendException : Exception
{
    public string Code { get; }
    public FrontendException(string code, string safeUserMessage) : base(safeUserMessage) { Code = code; }
}

/// <summary>
/// WebView2 与 .NET 后端之间的桥 (fenrevel.client.v1)。
/// 只接受来自 https://fenrevel.local 的消息;JS 不能接触任何宿主对象。
/// </summary>
public sealed class FenrevelWebViewBridge : IDisposable
{
    private const string Channel = "fenrevel.client.v1";
    private const string Origin = "https://fenrevel.local";

    /// <summary>
    /// Ordinal comparison makes the check case-sensitive, so "Auth.Login" is rejected before the
    /// backend is called.
    /// </summary>
    private static readonly HashSet<string> Methods = new(StringComparer.Ordinal)
    {
        "app.bootstrap", "auth.login", "auth.logout", "auth.changePassword",
        "devices.scan", "devices.select", "devices.connect", "files.pickDirectory",
        "devices.stripCheckGet", "devices.stripCheckSet", "projects.sync",
        "tasks.start", "tasks.cancel", "tasks.retry", "tasks.get",
        "records.list", "records.get", "records.exportCsv", "records.updateReview",
        "reports.preview", "reports.export", "reports.print",
        "settings.save", "cloud.login", "cloud.activate",
        "algorithm.test", "algorithm.updatePackage", "calibrations.import",
        "quota.sync", "updates.check", "updates.install",
        "users.list", "users.create", "users.delete", "users.resetPassword"
    };

    private readonly WebView2 view;
    private readonly IFenrevelBackend backend;
    private bool disposed;
    private readonly JsonSerializerOptions json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public FenrevelWebViewBridge(WebView2 view, IFenrevelBackend backend)
    {
        this.view = view;
        this.backend = backend;
    }

    /// <summary>
    /// 把 <c>https://images.fenrevel.local</c> 映射到 <paramref name="rootDirectory"/> 指向的本地目录(目录不存在时创建)。
    /// 可安全重复调用;失败时忽略。
    /// </summary>
    public void RemapImageRoot(string rootDirectory)
    {
        try
        {
            if (string.IsNullOrEmpty(rootDirectory)) return;
            Directory.CreateDirectory(rootDirectory);
            // Because of the null-conditional call, using this before InitializeAsync has created
            // the core only creates the directory and maps nothing.
            view.CoreWebView2?.SetVirtualHostNameToFolderMapping("images.fenrevel.local", rootDirectory, CoreWebView2HostResourceAccessKind.Allow);
        }
        catch (Exception) { }
    }

    public async Task InitializeAsync(string absoluteFrontendDirectory, string? imageRootDirectory = null)
    {
        // CoreWebView2 is null until this completes, so every later line depends on it.
        await view.EnsureCoreWebView2Async();
        view.CoreWebView2.SetVirtualHostNameToFolderMapping("fenrevel.local", absoluteFrontendDirectory, CoreWebView2HostResourceAccessKind.Allow);
        if (!string.IsNullOrEmpty(imageRootDirectory) && Directory.Exists(imageRootDirectory))
        {
            view.CoreWebView2.SetVirtualHostNameToFolderMapping("images.fenrevel.local", imageRootDirectory, CoreWebView2HostResourceAccessKind.Allow);
        }
        // Handlers are attached before Navigate so the very first navigation and message already
        // pass through the filters.
        view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
        view.CoreWebView2.NavigationStarting += NavigationStarting;
        view.CoreWebView2.NewWindowRequested += NewWindowRequested;
        view.CoreWebView2.WebMessageReceived += MessageReceived;
        view.CoreWebView2.Navigate("https://fenrevel.local/index.html");
    }

    /// <summary>
    /// Only https, host fenrevel.local, port 443. Any other host, including images.fenrevel.local,
    /// fails.
    /// </summary>
    private static bool IsApp(string? source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var u) && u.Scheme == "https" && u.Host == "fenrevel.local" && u.IsDefaultPort;

    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Cancels every navigation outside the app origin, including external links and pages on
        // the images host.
        if (!IsApp(args.Uri)) args.Cancel = true;
    }

    private void NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marking it handled without supplying a new window suppresses the popup entirely.
        args.Handled = true;
    }

    private async void MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages from any other origin are dropped with no reply.
        if (!IsApp(args.Source)) return;
        string? id = null;
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            // GetProperty throws when a property is missing; the general catch then sees a null id
            // and sends nothing.
            if (root.GetProperty("channel").GetString() != Channel ||
                root.GetProperty("type").GetString() != "request") return;
            id = root.GetProperty("id").GetString();
            // With no usable id there is no way to address a reply, so the message is dropped
            // silently.
            if (string.IsNullOrEmpty(id) || id.Length > 128) return;
            var method = root.GetProperty("method").GetString();
            if (method is null || !Methods.Contains(method)) throw new FrontendException("METHOD_NOT_ALLOWED", "Unsupported operation");
            // Clone detaches params from the JsonDocument, which is disposed when the try block
            // ends, so the backend can keep it past this call.
            var parameters = root.GetProperty("params").Clone();
            object? result = await backend.InvokeAsync(method, parameters);
            Send(new { channel = Channel, type = "response", id, result });
        }
        catch (FrontendException ex)
        {
            // Only a FrontendException's own code and message are passed to the page.
            if (id is not null) Send(new { channel = Channel, type = "response", id, error = new { code = ex.Code, message = ex.Message } });
        }
        catch (Exception)
        {
            if (id is not null) Send(new { channel = Channel, type = "response", id, error = new { code = "OPERATION_FAILED", message = "Operation failed" } });
        }
    }

    public void Publish(string name, object? payload)
    {
        // Events carry a name and no id, so the page tells them apart from responses by type
        // "event".
        Send(new { channel = Channel, type = "event", name, payload });
    }

    private void Send(object payload)
    {
        if (disposed) return;
        // Serialization runs on the calling thread; only the post is queued onto the UI
        // dispatcher.
        string text = JsonSerializer.Serialize(payload, json);
        _ = view.Dispatcher.InvokeAsync(() =>
        {
            // disposed is checked again because Dispose can run between queuing and execution.
            if (!disposed) view.CoreWebView2?.PostWebMessageAsJson(text);
        });
    }

    public void Dispose()
    {
        disposed = true;
        // Only unhooks the handlers; the WebView2 control and its host mappings are left as they
        // are.
        if (view.CoreWebView2 is { } core)
        {
            core.WebMessageReceived -= MessageReceived;
            core.NavigationStarting -= NavigationStarting;
            core.NewWindowRequested -= NewWindowRequested;
        }
    }
}
