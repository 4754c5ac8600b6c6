using BeldeDor.Stubs;
using beldedor.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace BeldeDor.Tests.Algorithm;

public class AnalysisServiceTests
{
    static IAnalysisService Analysis(IServiceProvider sp, string url)
    {
        var a = sp.GetRequiredService<IAnalysisService>();
        a.ApiUrl = url;   // as the settings page sets it
        return a;
    }

    /// <summary>A 2×2 grid frame with a dark spot in the first cell only.</summary>
    static string Frame(string name)
    {
        var p = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
        using var image = new Image<L8>(40, 40, new L8(255));
        for (int y = 5; y < 15; y++)
            for (int x = 5; x < 15; x++)
                image[x, y] = new L8(0);
        image.SaveAsJpeg(p);
        return p;
    }

    [Fact]
    public async Task Single_and_batch_post_the_contract_and_read_the_result()
    {
        using var algo = new AlgorithmServer($"http://127.0.0.1:{Loopback.FreePort()}/");
        algo.Start();
        var a = Analysis(TestHost.Start(), algo.Url);

        Assert.True(await a.CheckHealthAsync());
        var one = await a.AnalyzeWithGracefulDegradationAsync(Frame("a.jpg"), 4, 20, 80, "grid", "", "{\"k\":1}");
        var two = await a.AnalyzeBatchWithGracefulDegradationAsync(new[] { Frame("b.jpg"), Frame("c.jpg") }, 4, 20, 80, "grid", null, null);

        Assert.True(one.Success, one.Error);
        Assert.Equal(new[] { true, false, false, false }, one.Dots.Select(d => d.Radius > 0));
        Assert.True(two.Success, two.Error);
        Assert.Equal(new[] { true, false, false, false }, two.Dots.Select(d => d.Radius > 0));
    }

    [Theory]
    [InlineData(500, "{\"success\":false,\"error\":\"no grid\"}", "no grid")]
    [InlineData(502, "<html>bad gateway</html>", "HTTP 502")]
    public async Task Engine_error_is_returned_as_failure(int status, string body, string error)
    {
        using var algo = new Loopback((ctx, _) => Loopback.Json(ctx, status, body));
        var a = Analysis(TestHost.Start(), algo.Url);

        var r = await a.AnalyzeWithGracefulDegradationAsync(Frame("a.jpg"), 4, 20, 80, "grid", null, null);

        Assert.False(r.Success);
        Assert.Equal(error, r.Error);
    }

    [Fact]
    public async Task Unreachable_service_degrades_and_health_is_false()
    {
        var a = Analysis(TestHost.Start(), $"http://127.0.0.1:{Loopback.FreePort()}");

        var r = await a.AnalyzeWithGracefulDegradationAsync(Frame("a.jpg"), 4, 20, 80, "grid", null, null);

        Assert.False(r.Success);
        Assert.False(string.IsNullOrEmpty(r.Error));
        Assert.False(await a.CheckHealthAsync());
    }
}
