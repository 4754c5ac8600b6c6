/*
 * Drives the cloud service against a loopback server, or no server at all, and checks two failure
 * paths: a 200 login answer that is not JSON, and an upload of an image file that does not exist.
 */
using beldedor.Interfaces;
using beldedor.Services;
using BeldeDor.Tests.Algorithm;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Services;

public class CloudServiceTests
{
    [Fact]
    public async Task A_login_answered_with_a_success_status_but_no_json_fails()
    {
        var sp = TestHost.Start();
        var db = sp.GetRequiredService<IDatabaseService>();
        // A proxy or portal page in front of the server answers 200 with HTML.
        using var cloud = new Loopback((ctx, _) => Loopback.Json(ctx, 200, "<html>Welcome</html>"));
        // Pointing cloud_server_url at the loopback makes LoginAsync talk to it.
        db.SetConfig("cloud_server_url", cloud.Url);
        var result = await sp.GetRequiredService<ICloudService>().LoginAsync("operator", "secret");
        Assert.False(result.IsSuccess);
    }

    [Fact]
    public async Task An_image_file_gone_before_upload_fails_the_upload()
    {
        var sp = TestHost.Start();
        sp.GetRequiredService<IDatabaseService>().SetConfig("cloud_auth_token", "token");
        var cloud = (CloudService)sp.GetRequiredService<ICloudService>();
        // A fresh GUID name under the temp folder gives a path with no file behind it.
        var result = await cloud.UploadImageAsync(1, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg"));
        Assert.False(result.IsSuccess);
    }
}
