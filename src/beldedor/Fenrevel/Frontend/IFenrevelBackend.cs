using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Fenrevel.Frontend;

/// <summary>桥接到 .NET 后端的契约：请求分发、事件推送与图片根目录映射。</summary>
public interface IFenrevelBackend
{
    /// <summary>执行一个前端方法；FrontendException 的 code/message 原样回给页面。</summary>
    Task<object?> InvokeAsync(string method, JsonElement p);

    /// <summary>(name, payload) 事件，由宿主经 bridge Publish 推给页面。</summary>
    event Action<string, object?>? EventRaised;

    string ImageRootDirectory { get; }

    /// <summary>图片根目录变更（宿主调用 bridge RemapImageRoot）。</summary>
    event Action<string>? ImageRootChanged;
}
