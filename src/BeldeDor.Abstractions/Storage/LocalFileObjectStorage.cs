/*
 * Stores each object as a file at the root joined with its key. Puts stream into a uniquely named
 * temp file and then rename it over the target. Gets open the file directly, and deletes remove it
 * if present. Listing walks the whole tree and returns forward-slash keys relative to the root for
 * files last written before a cutoff.
 */
namespace BeldeDor.Abstractions.Storage;

/// <summary>
/// 本地文件系统**对象存储实现**。抽象在, 换 S3 = 仅换 impl。
///
/// <para><b>key 即相对路径:</b> {rootDir}/{key}, 目录自动创建。</para>
///
/// <para><b>urlPrefix:</b> GetAccessUrl 返回的相对 URL 前缀(如 "media")。</para>
///
/// <para><b>线程/进程安全:</b> 写走临时文件 + 原子 rename, 避免读到半截。
/// 同一 key 并发写 = last-write-wins。</para>
/// </summary>
public sealed class LocalFileObjectStorage : IObjectStorage {
    private readonly string _rootDir;
    private readonly string _urlPrefix;

    /// <param name="rootDir">本地文件根目录(如 data/files)。不存在则自动创建。</param>
    /// <param name="urlPrefix">访问 URL 前缀(前导/尾随 / 会被去掉),如 "media"。</param>
    public LocalFileObjectStorage(string rootDir, string urlPrefix) {
        _rootDir = rootDir;
        // Trimming makes "/media/" and "media" behave the same, e.g. GetAccessUrl("a/b.png")
        // returns "/media/a/b.png".
        _urlPrefix = urlPrefix.Trim('/');
        Directory.CreateDirectory(_rootDir);
    }

    private string PathOf(string key) => Path.Combine(_rootDir, key);

    /// <inheritdoc />
    public async Task PutObjectAsync(string key, Stream content, string contentType, CancellationToken ct = default) {
        string path = PathOf(key);
        // A nested key such as "x/y/z.bin" needs its parent folders created before the temp file
        // can be opened inside them.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // 先写临时文件 + 原子 rename, 避免读到半截
        string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try {
            // CreateNew fails rather than overwrite if the random temp name already exists. The
            // using block ends before the Move, so the file is flushed and closed when it is
            // renamed.
            await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true)) {
                await content.CopyToAsync(fs, ct);
            }
            File.Move(tmp, path, overwrite: true);
        } finally {
            // Runs on every exit. After a successful Move the temp is gone, so this only removes
            // leftovers from a failed or cancelled copy. Cleanup errors are swallowed so they do
            // not replace the original exception.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <inheritdoc />
    public Task<Stream> GetObjectAsync(string key, CancellationToken ct = default) {
        string path = PathOf(key);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"对象不存在: {key}", path);
        }

        // The caller owns the returned stream and must dispose it. FileShare.Read lets other
        // readers open the same file meanwhile.
        Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return Task.FromResult(stream);
    }

    /// <inheritdoc />
    public Task DeleteObjectAsync(string key, CancellationToken ct = default) {
        string path = PathOf(key);
        // Deleting a missing key succeeds silently, the same way the decorator treats unretained
        // keys.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public string GetAccessUrl(string key) => "/" + _urlPrefix + "/" + key;

    /// <inheritdoc />
    public Task<List<string>> ListObjectsOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default) {
        var stale = new List<string>();
        if (!Directory.Exists(_rootDir))
        {
            return Task.FromResult(stale); // 空根目录: 没有任何对象 = 没有过期对象
        }

        // Forcing a trailing separator means the prefix test below cannot match a sibling such as
        // "files2" for root "files", and the slice starts just after the separator.
        string root = Path.GetFullPath(_rootDir).EndsWith(Path.DirectorySeparatorChar) ? Path.GetFullPath(_rootDir) : Path.GetFullPath(_rootDir) + Path.DirectorySeparatorChar;
        var cutoffUtc = cutoff.UtcDateTime;
        foreach (string file in Directory.EnumerateFiles(_rootDir, "*", SearchOption.AllDirectories)) {
            ct.ThrowIfCancellationRequested();
            // Only files strictly older than the cutoff are collected; one written exactly at the
            // cutoff is kept.
            if (File.GetLastWriteTimeUtc(file) >= cutoffUtc)
            {
                continue; // 新于 cutoff 的保留, 只收陈旧的
            }

            // 相对根目录的 key; 不在根目录下时退回文件名。
            string full = Path.GetFullPath(file);
            // For example, root "/srv/files/" and file "/srv/files/a/b.png" give the key
            // "a/b.png".
            string rel = full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full[root.Length..] : Path.GetFileName(full);
            // 返回 key 用正斜杠(不随 OS 路径分隔符变化)。
            rel = rel.Replace('\\', '/');
            stale.Add(rel);
        }
        return Task.FromResult(stale);
    }
}
