using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using beldedor.Services;
using BeldeDor.Stubs;
using BeldeDor.Tests.Algorithm;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Services;

/// <summary>Firmware update against a loopback cloud (its release manifest as given) and the reader stand-in.</summary>
public class FirmwareUpdateServiceTests
{
    /// <summary>
    /// Random bytes shared by both tests; the sha256 in the first manifest is computed over them.
    /// </summary>
    static readonly byte[] Firmware = RandomNumberGenerator.GetBytes(4096);

    /// <summary>A cloud whose manifest is <paramref name="manifest"/>; the image goes chunked (no content length), and after <paramref name="sent"/> bytes the rest waits a while.</summary>
    static Loopback Cloud(object manifest, int sent = 4096) => new(async (ctx, _) =>
    {
        if (ctx.Request.Url!.AbsolutePath == "/api/firmware/version.json") { await Loopback.Json(ctx, 200, JsonSerializer.Serialize(manifest)); return; }
        // Chunked sending leaves out Content-Length, so the client cannot learn the size from the
        // headers.
        ctx.Response.SendChunked = true;
        await ctx.Response.OutputStream.WriteAsync(Firmware.AsMemory(0, sent));
        await ctx.Response.OutputStream.FlushAsync();
        // With sent at 1024 of 4096 the handler stalls three seconds, keeping the download open
        // long enough to be cancelled.
        if (sent < Firmware.Length) await Task.Delay(3000);
    });

    static FirmwareUpdateService Start(Loopback cloud)
    {
        var sp = TestHost.Start(RSA.Create(2048));
        sp.GetRequiredService<beldedor.Interfaces.IDatabaseService>().SetConfig("cloud_server_url", cloud.Url);
        return sp.GetRequiredService<FirmwareUpdateService>();
    }

    [Fact]
    public async Task A_release_without_signature_is_not_pushed_and_the_log_gives_the_bytes_downloaded()
    {
        using var reader = new ReaderServer("none.jpg");
        reader.Start();
        // The manifest carries an uppercase hex sha256 that matches the image, but no signature
        // field.
        using var cloud = Cloud(new { version = "1.0.0", url = "/fw.bin", sha256 = Convert.ToHexString(SHA256.HashData(Firmware)) });
        var firmware = Start(cloud);

        Assert.Equal(FirmwareCheckStatus.HasUpdate, await firmware.CheckFirmwareUpdateAsync());
        Assert.False(await firmware.PerformUpdateAsync());
        Assert.Null(reader.OtaImage);
        var log = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("OV_DATA_DIR")!, "logs")).Single();
        using var text = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains("固件下载完成: 4096 bytes", await text.ReadToEndAsync());
    }

    [Fact]
    public async Task Cancelling_during_the_download_leaves_no_temporary_file()
    {
        using var reader = new ReaderServer("none.jpg");
        reader.Start();
        // size 8192 is twice what is ever sent, and only the first 1024 bytes arrive before the
        // pause.
        using var cloud = Cloud(new { version = "1.0.0", url = "/fw.bin", size = 8192 }, sent: 1024);
        var firmware = Start(cloud);
        var before = Directory.GetFiles(Path.GetTempPath(), "beldedor_fw_*.bin");
        using var cts = new CancellationTokenSource();
        // Cancelling from the first progress report stops the download while it is under way.
        firmware.ProgressChanged += _ => cts.Cancel();

        Assert.Equal(FirmwareCheckStatus.HasUpdate, await firmware.CheckFirmwareUpdateAsync());
        Assert.False(await firmware.PerformUpdateAsync(cts.Token));
        // The listing must match the one taken before, so any partial file must have been deleted.
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "beldedor_fw_*.bin"));
    }
}
