using System.Text.Json;
using beldedor.Services;
using beldedor.WebUI;
using Microsoft.Extensions.DependencyInjection;

namespace BeldeDor.Tests;

/// <summary>
/// The program's own start (AppStartup.Start → AddBeldeDorServices) on a new data folder. The OEM
/// profile beside the tests (oem_profile.json) and OV_USB_GATEWAY_PREFIX=127.0 point every address
/// the code names at loopback.
/// </summary>
static class TestHost
{
    public const string AdminPassword = "admin-pass-2";

    public static IServiceProvider Start()
    {
        Environment.SetEnvironmentVariable("OV_USB_GATEWAY_PREFIX", "127.0");
        Environment.SetEnvironmentVariable("OV_DATA_DIR", Directory.CreateTempSubdirectory("beldedor-").FullName);
        return AppStartup.Start();
    }

    public static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    public static Task<object?> Call(this FenrevelBackend backend, string method, object? parameters = null)
        => backend.InvokeAsync(method, Json(parameters ?? new { }));

    /// <summary>Signs in the seeded admin through the backend and makes the required password change.</summary>
    public static async Task<FenrevelBackend> AdminAsync(IServiceProvider services)
    {
        var backend = services.GetRequiredService<FenrevelBackend>();
        await backend.Call("auth.login", new { username = "admin", password = "admin" });
        await backend.Call("auth.changePassword",
            new { currentPassword = "admin", newPassword = AdminPassword, confirmPassword = AdminPassword });
        return backend;
    }
}
