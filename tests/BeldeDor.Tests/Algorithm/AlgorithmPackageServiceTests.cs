using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BeldeDor.Abstractions.Keys;
using beldedor.Interfaces;
using beldedor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Algorithm;

public class AlgorithmPackageServiceTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Package_is_verified_unwrapped_and_decrypted(bool tampered)
    {
        using var oem = RSA.Create(2048);
        string? devicePem = null, package = null;
        using var cloud = new Loopback((ctx, body) =>
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/api/v1/devices/register")
                devicePem = JsonDocument.Parse(body).RootElement.GetProperty("publicKeyPem").GetString();
            return path switch
            {
                "/api/v1/auth/login" => Loopback.Json(ctx, 200, "{\"token\":\"tok\",\"role\":\"operator\"}"),
                "/api/v1/algorithm-packages/7" => Loopback.Json(ctx, 200, package!),
                _ => Loopback.Json(ctx, 200, "{}"),
            };
        });
        var sp = TestHost.Start(oem);
        var cloudService = sp.GetRequiredService<ICloudService>();
        cloudService.ServerUrl = cloud.Url;
        Assert.True((await cloudService.LoginAsync("op", "pw")).IsSuccess);
        var svc = sp.GetRequiredService<AlgorithmPackageService>();
        Assert.True(await svc.RegisterAsync());

        // 云端：包密钥按上报的设备公钥封装，密文由 OEM 私钥签名
        const string plain = "{\"algorithm\":\"grid\",\"version\":3}";
        var (cipher, nonce, tag, key) = AlgorithmPackageEnvelope.Encrypt(Encoding.UTF8.GetBytes(plain));
        var signature = AlgorithmPackageEnvelope.SignCipher(oem, nonce, tampered ? cipher + "AA==" : cipher);
        package = JsonSerializer.Serialize(new
        {
            cipherB64 = cipher, nonceB64 = nonce, tagB64 = tag, signature,
            wrappedKB64 = AlgorithmPackageEnvelope.WrapKey(key, devicePem!),
        });

        var json = await svc.DownloadAndDecryptAsync(7);

        Assert.Equal(tampered ? null : plain, json);
    }
}
