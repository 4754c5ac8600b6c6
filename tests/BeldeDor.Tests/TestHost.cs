using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using beldedor.Services;
using beldedor.WebUI;
using Fenrevel.Frontend;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests;

/// <summary>
/// The program's own start (AppStartup.Start → AddBeldeDorServices) on a data folder not made yet. The OEM
/// profile beside the tests (oem_profile.json) and OV_USB_GATEWAY_PREFIX=127.0 point every address
/// the code names at loopback.
/// </summary>
static class TestHost
{
    public const string AdminPassword = "admin-pass-2";

    /// <summary>
    /// A test acting as the OEM or producer hands in its public key or key ring folder: they go into
    /// the profile's security section only while the provider starts (the profile is read then), and
    /// the profile is put back as it was right after.
    /// </summary>
    public static IServiceProvider Start(RSA? oemKey = null, string? producerKeyRing = null)
    {
        Environment.SetEnvironmentVariable("OV_USB_GATEWAY_PREFIX", "127.0");
        // A data folder that does not exist yet, as on a new machine.
        var root = Directory.CreateTempSubdirectory("beldedor-").FullName;
        Environment.SetEnvironmentVariable("OV_DATA_DIR", Path.Combine(root, "app_data"));
        if (oemKey == null && producerKeyRing == null) return AppStartup.Start();

        var profile = Path.Combine(AppContext.BaseDirectory, "oem_profile.json");
        var original = File.ReadAllText(profile);
        var stamp = File.GetLastWriteTimeUtc(profile);
        var node = JsonNode.Parse(original)!;
        if (oemKey != null)
        {
            var pem = Path.Combine(root, "oem_pub.pem");
            File.WriteAllText(pem, oemKey.ExportSubjectPublicKeyInfoPem());
            node["security"]!["rsa_public_key_path"] = pem;
        }
        if (producerKeyRing != null) node["security"]!["producer_key_ring_path"] = producerKeyRing;
        File.WriteAllText(profile, node.ToJsonString());
        try { return AppStartup.Start(); }
        finally
        {
            File.WriteAllText(profile, original);
            File.SetLastWriteTimeUtc(profile, stamp);
        }
    }

    public static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    public static Task<object?> Call(this FenrevelBackend backend, string method, object? parameters = null)
        => backend.InvokeAsync(method, Json(parameters ?? new { }));

    public static Dictionary<string, object?> Dict(object? o) => Assert.IsType<Dictionary<string, object?>>(o);

    /// <summary>The error code of a backend call that is refused.</summary>
    public static async Task<string> Refused(FenrevelBackend backend, string method, object parameters)
        => (await Assert.ThrowsAsync<FrontendException>(() => backend.Call(method, parameters))).Code;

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
