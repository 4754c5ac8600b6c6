/*
 * Wraps another IObjectStorage so that only keys under the two release prefixes reach it. Writes
 * and deletes of any other key report success without doing anything, and reads of them throw.
 * Listing returns only the keys outside those prefixes, so release artifacts never show up as
 * stale.
 */
namespace BeldeDor.Abstractions.Storage;

/// <summary>
/// 装饰器: **云端不存图片**。只有 <see cref="RetainedPrefixes"/> 下的对象
/// (`app-releases/`、`firmware-releases/` 发布制品)透传给 inner;
/// 其余对象的写入/删除静默空操作, 读取抛 <see cref="FileNotFoundException"/>。
///
/// GetAccessUrl 始终透传到 inner, 维持接口契约。
/// </summary>
public sealed class ImageDiscardingObjectStorage : IObjectStorage {
    private readonly IObjectStorage _inner;
    /// <summary>
    /// Prefix matching is ordinal and case-sensitive, so "App-Releases/x" is not retained. The
    /// trailing slash also keeps "app-releases-old/x" out.
    /// </summary>
    private static readonly string[] RetainedPrefixes = ["app-releases/", "firmware-releases/"];

    public ImageDiscardingObjectStorage(IObjectStorage inner) {
        _inner = inner;
    }

    /// <summary>
    /// A null key counts as not retained: a put or delete on it returns success and a get throws,
    /// and none of them reach inner.
    /// </summary>
    private static bool IsRetained(string key) =>
        key != null && RetainedPrefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal));

    public Task PutObjectAsync(string key, Stream content, string contentType, CancellationToken ct = default) {
        if (!IsRetained(key))
        {
            // 图片静默丢弃 + 返成功: 调用方无须改动
            return Task.CompletedTask;
        }

        return _inner.PutObjectAsync(key, content, contentType, ct);
    }

    public Task<Stream> GetObjectAsync(string key, CancellationToken ct = default) {
        if (!IsRetained(key))
        {
            throw new FileNotFoundException($"对象未保留(云端不存图,非 app-releases/): {key}");
        }

        return _inner.GetObjectAsync(key, ct);
    }

    public Task DeleteObjectAsync(string key, CancellationToken ct = default) {
        if (!IsRetained(key))
        {
            return Task.CompletedTask;
        }

        return _inner.DeleteObjectAsync(key, ct);
    }

    public string GetAccessUrl(string key) => _inner.GetAccessUrl(key);

    public async Task<List<string>> ListObjectsOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default) {
        var all = await _inner.ListObjectsOlderThanAsync(cutoff, ct);
        // Drops retained keys from inner's list, so a cleanup pass driven by this result never
        // deletes releases. For example, "firmware-releases/a.bin" is removed from the list while
        // "old/x.jpg" stays.
        return [.. all.Where(k => !IsRetained(k))];
    }
}
