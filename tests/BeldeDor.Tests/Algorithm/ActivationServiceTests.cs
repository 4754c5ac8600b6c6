using System.Net;
using beldedor.Interfaces;
using beldedor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Algorithm;

public class ActivationServiceTests
{
    /// <summary>Cloud stand-in: login accepts; activate answers per case; register per flag.</summary>
    static Loopback Cloud(string activate, Func<bool> registerOk) => new((ctx, _) => ctx.Request.Url!.AbsolutePath switch
    {
        "/api/v1/auth/login" => Loopback.Json(ctx, 200, "{\"token\":\"tok\",\"role\":\"operator\"}"),
        "/api/v1/devices/activate" when activate == "abort" => Cut(ctx),
        "/api/v1/devices/activate" when activate == "ok" => Loopback.Json(ctx, 200, "{\"deviceSerial\":\"OV-ACT-1\",\"claimToken\":\"c1\"}"),
        "/api/v1/devices/activate" => Loopback.Json(ctx, 400, "{\"error\":\"" + activate + "\"}"),
        "/api/v1/devices/register" => Loopback.Json(ctx, registerOk() ? 200 : 500, "{}"),
        _ => Loopback.Json(ctx, 404, "{}"),
    });

    /// <summary>Promises 100 bytes, sends 2, drops the connection.</summary>
    static async Task Cut(HttpListenerContext ctx)
    {
        ctx.Response.ContentLength64 = 100;
        await ctx.Response.OutputStream.WriteAsync(new byte[] { 0x7B, 0x22 });
        ctx.Response.Abort();
    }

    [Theory]
    [InlineData("ok", false, null, "activation_pending_register")]
    [InlineData("already_bound", true, "OV-FAC-1", "activation_already_bound")]
    [InlineData("already_bound", true, null, "activation_no_serial")]
    [InlineData("abort", true, null, "Cloud_Cause_Network")]
    public async Task Activate_maps_each_outcome(string activate, bool registerOk, string? factorySerial, string? errorKey)
    {
        Environment.SetEnvironmentVariable("OV_DEVICE_SERIAL", factorySerial);
        try
        {
            using var cloud = Cloud(activate, () => registerOk);
            var sp = TestHost.Start();
            sp.GetRequiredService<ICloudService>().ServerUrl = cloud.Url;
            var svc = sp.GetRequiredService<ActivationService>();

            var r = await svc.ActivateAsync("op", "pw", "CODE1");

            Assert.Equal(errorKey == null, r.Ok);
            Assert.Equal(errorKey, r.ErrorKey);
            Assert.Equal(activate == "ok" ? "OV-ACT-1" : factorySerial, r.DeviceSerial);
            Assert.Equal(r.Ok, svc.IsActivated);
            if (activate != "ok") return;
            var register = cloud.Requests.Last(q => q.Path == "/api/v1/devices/register").Body;
            Assert.Contains("BEGIN PUBLIC KEY", register);
            Assert.Contains("\"c1\"", register);
            // Registration pending: registering again after sign-in completes the activation
            registerOk = true;
            Assert.True(await svc.RetryRegisterAsync());
            Assert.True(svc.IsActivated);
            Assert.Equal("OV-ACT-1", svc.CurrentSerial);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OV_DEVICE_SERIAL", null);
        }
    }
}
