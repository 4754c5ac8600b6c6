using System.Text;
using BeldeDor.Abstractions.Storage;
using Xunit;

namespace BeldeDor.Tests.Abstractions;

public class ObjectStorageTests
{
    static Stream Text(string s) => new MemoryStream(Encoding.UTF8.GetBytes(s));

    static async Task<string> Read(BeldeDor.Abstractions.IObjectStorage st, string key)
    {
        await using var s = await st.GetObjectAsync(key);
        return await new StreamReader(s).ReadToEndAsync();
    }

    [Fact]
    public async Task LocalFileObjectStorage_puts_gets_lists_older_deletes_and_gives_urls()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var st = new LocalFileObjectStorage(root, "/media/");
        await st.PutObjectAsync("a/b/old.png", Text("old"), "image/png");
        await st.PutObjectAsync("new.txt", Text("v1"), "text/plain");
        await st.PutObjectAsync("new.txt", Text("v2"), "text/plain");
        File.SetLastWriteTimeUtc(Path.Combine(root, "a", "b", "old.png"), DateTime.UtcNow.AddDays(-10));

        Assert.Equal("v2", await Read(st, "new.txt"));
        Assert.Equal(new[] { "a/b/old.png" }, await st.ListObjectsOlderThanAsync(DateTimeOffset.UtcNow.AddDays(-1)));
        Assert.Equal("/media/a/b/old.png", st.GetAccessUrl("a/b/old.png"));
        Assert.Equal(new[] { "new.txt" }, Directory.GetFiles(root).Select(Path.GetFileName)); // no temp file left

        await st.DeleteObjectAsync("a/b/old.png");
        await st.DeleteObjectAsync("missing");
        await Assert.ThrowsAsync<FileNotFoundException>(() => st.GetObjectAsync("a/b/old.png"));
    }

    [Fact]
    public async Task ImageDiscardingObjectStorage_keeps_only_release_artifacts()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var inner = new LocalFileObjectStorage(root, "media");
        var st = new ImageDiscardingObjectStorage(inner);

        await st.PutObjectAsync("images/1.png", Text("img"), "image/png");
        await st.PutObjectAsync("app-releases-old/x", Text("x"), "application/octet-stream");
        await st.PutObjectAsync("app-releases/1.0.zip", Text("zip"), "application/zip");
        Assert.Equal(new[] { "app-releases/1.0.zip" }, await inner.ListObjectsOlderThanAsync(DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.Equal("zip", await Read(st, "app-releases/1.0.zip"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => st.GetObjectAsync("images/1.png"));
        Assert.Equal("/media/images/1.png", st.GetAccessUrl("images/1.png"));

        await inner.PutObjectAsync("images/2.png", Text("img"), "image/png");
        Assert.Equal(new[] { "images/2.png" }, await st.ListObjectsOlderThanAsync(DateTimeOffset.UtcNow.AddMinutes(1)));
        await st.DeleteObjectAsync("images/2.png");
        await st.DeleteObjectAsync("app-releases/1.0.zip");
        Assert.Equal(new[] { "images/2.png" }, await inner.ListObjectsOlderThanAsync(DateTimeOffset.UtcNow.AddMinutes(1)));
    }
}
