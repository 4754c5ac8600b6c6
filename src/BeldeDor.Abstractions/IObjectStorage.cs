/*
 * Declares object storage keyed by string: upload a stream with a content type, read it back as a
 * stream, delete it, get an access URL, and list the keys older than a cutoff.
 */
using System.Threading;
using System.Threading.Tasks;

using System;

using System.Collections.Generic;

namespace BeldeDor.Abstractions;

/// <summary>Object storage abstraction.</summary>
public interface IObjectStorage
{
    Task PutObjectAsync(string key, Stream content, string contentType, CancellationToken ct = default);
    Task<Stream> GetObjectAsync(string key, CancellationToken ct = default);
    Task DeleteObjectAsync(string key, CancellationToken ct = default);
    string GetAccessUrl(string key);

    // 列出存储中早于 cutoff 的对象键名（用于 GC/清理）
    Task<List<string>> ListObjectsOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default);
}
