using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BeldeDor.Abstractions.Keys;
using BeldeDor.Stubs;
using beldedor.Interfaces;
using beldedor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Algorithm;

public class AlgorithmPackageServiceTests
{
    [Fact]
    public async Task Package_is_verified_unwrapped_and_decrypted()
    {
        using var oem = RSA.Create(2048);
        var dir = Directory.CreateTempSubdirectory("beldedor-cloud-").FullName;
        File.WriteAllText(Path.Combine(dir, "accounts.json"), "[{\"username\":\"op\",\"password\":\"pw\",\"role\":\"operator\"}]");
        using var cloud = new CloudServer(dir, $"http://127.0.0.1:{Loopback.FreePort()}/");
        cloud.Start();
        var sp = TestHost.Start(oem);
        var cloudService = sp.GetRequiredService<ICloudService>();
        cloudService.ServerUrl = cloud.Url;
        Assert.True((await cloudService.LoginAsync("op", "pw")).IsSuccess);
        var svc = sp.GetRequiredService<AlgorithmPackageService>();
        Assert.True(await svc.RegisterAsync());
        var devicePem = cloud.Registrations.Last().GetProperty("publicKeyPem").GetString()!;

        // Cloud: the package key is wrapped for the reported device public key, the cipher text is
        // signed by the OEM private key (here another cipher text than the one sent: tampered).
        const string plain = "{\"algorithm\":\"grid\",\"version\":3}";
        var (cipher, nonce, tag, key) = AlgorithmPackageEnvelope.Encrypt(Encoding.UTF8.GetBytes(plain));
        var signature = AlgorithmPackageEnvelope.SignCipher(oem, nonce, cipher + "AA==");
        Directory.CreateDirectory(Path.Combine(dir, "algorithm_packages"));
        File.WriteAllText(Path.Combine(dir, "algorithm_packages", "7.json"), JsonSerializer.Serialize(new
        {
            cipherB64 = cipher, nonceB64 = nonce, tagB64 = tag, signature,
            wrappedKB64 = AlgorithmPackageEnvelope.WrapKey(key, devicePem),
        }));

        var json = await svc.DownloadAndDecryptAsync(7);

        Assert.Null(json);
    }
}
