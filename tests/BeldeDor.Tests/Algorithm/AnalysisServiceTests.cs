using beldedor.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Algorithm;

public class AnalysisServiceTests
{
    static IAnalysisService Analysis(IServiceProvider sp, string url)
    {
        var a = sp.GetRequiredService<IAnalysisService>();
        a.ApiUrl = url;   // 设置页同一路径
        return a;
    }

    static string Frame(string name)
    {
        var p = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
        File.WriteAllBytes(p, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        return p;
    }

    [Fact]
    public async Task Single_and_batch_post_the_contract_and_read_the_result()
    {
        using var algo = new Loopback((ctx, _) => Loopback.Json(ctx, 200, ctx.Request.Url!.AbsolutePath == "/health" ? "{\"status\":\"ok\"}" :
            "{\"success\":true,\"num_dots_detected\":1,\"dots\":[{\"dot_index\":0,\"grid_row\":1,\"grid_col\":1,\"radius\":30,\"gray_mean\":120.5}]}"));
        var a = Analysis(TestHost.Start(), algo.Url);

        Assert.True(await a.CheckHealthAsync());
        var one = await a.AnalyzeWithGracefulDegradationAsync(Frame("a.jpg"), 4, 20, 80, "grid", "", "{\"k\":1}");
        var two = await a.AnalyzeBatchWithGracefulDegradationAsync(new[] { Frame("b.jpg"), Frame("c.jpg") }, 4, 20, 80, "grid", null, null);

        Assert.True(one.Success);
        Assert.Equal(120.5, Assert.Single(one.Dots).GrayMean);
        Assert.True(two.Success);
        Assert.Equal(new[] { "/health", "/analyze", "/analyze/batch" }, algo.Requests.Select(r => r.Path));
        var single = algo.Requests[1].Body.Replace("\"", "");
        Assert.Contains("name=image; filename=", single);
        Assert.Contains("a.jpg", single);
        foreach (var part in new[] { "num_dots", "min_radius", "max_radius", "algorithm_type", "lot_detection_type", "lot_detection_params" })
            Assert.Contains("name=" + part, single);
        Assert.Equal(2, algo.Requests[2].Body.Replace("\"", "").Split("name=images;").Length - 1);
    }

    [Theory]
    [InlineData(500, "{\"success\":false,\"error\":\"no grid\"}", "no grid")]
    [InlineData(200, "{\"success\":false,\"error\":\"blurred\"}", "blurred")]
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
