/*
 * Checks that clearing the token on a fresh host leaves DeviceAuthService with no device serial.
 */
using beldedor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Services;

public class DeviceAuthServiceTests
{
    [Fact]
    public void After_the_token_is_cleared_there_is_no_device_serial()
    {
        var auth = TestHost.Start().GetRequiredService<DeviceAuthService>();
        auth.ClearToken();
        Assert.Null(auth.DeviceSerial);
    }
}
