using beldedor.Interfaces;
using BeldeDor.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Services;

public class DeviceServiceTests
{
    [Fact]
    public async Task A_capture_the_reader_refuses_is_not_saved()
    {
        var sp = TestHost.Start();
        // No image to serve: the reader stand-in answers capture with 500 {"err":"E_CAMERA"}.
        using var reader = new ReaderServer(Path.Combine(Path.GetTempPath(), "missing.jpg"));
        reader.Start();
        // The path sits in the data folder named by OV_DATA_DIR.
        var file = Path.Combine(Environment.GetEnvironmentVariable("OV_DATA_DIR")!, "shot.jpg");

        Assert.False(await sp.GetRequiredService<IDeviceService>().CaptureAndSaveAsync(file));
        Assert.False(File.Exists(file));
    }
}
