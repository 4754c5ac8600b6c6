using System.Security.Cryptography;
using System.Text.Json;
using BeldeDor.Abstractions.Security;
using beldedor.Interfaces;
using beldedor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Algorithm;

public class AlgorithmLaunchGateTests
{
    static readonly string ExeDir = Path.Combine(AppContext.BaseDirectory, "algorithm");
    static readonly string Exe = Path.Combine(ExeDir, "beldedor-algorithm.exe");
    static readonly string Manifest = Path.Combine(ExeDir, "algorithm.manifest");

    static void Clean()
    {
        File.Delete(Exe);
        File.Delete(Manifest);
    }

    /// <summary>
    /// AlgorithmProcessService.Start through the registered gate. The licence (fresh database:
    /// not provisioned) refuses on every path, so the accepted path is seen as the manifest check
    /// passing and the gate stopping at the licence; the dev flag skips only the manifest.
    /// </summary>
    [Theory]
    [InlineData(false, null, false, "exe_not_found")]
    [InlineData(true, "other-bytes", false, "manifest_hash_mismatch")]
    [InlineData(true, "exe", false, "license_refused")]
    [InlineData(true, null, true, "license_refused")]
    public void Start_is_refused_by_the_gate(bool exe, string? manifestOver, bool devFlag, string reason)
    {
        Directory.CreateDirectory(ExeDir);
        Clean();
        using var oem = RSA.Create(2048);
        var exeBytes = new byte[] { 1, 2, 3 };
        if (exe) File.WriteAllBytes(Exe, exeBytes);
        if (manifestOver != null)
        {
            var hashed = manifestOver == "exe" ? exeBytes : new byte[] { 9 };
            var sha = Convert.ToHexString(SHA256.HashData(hashed)).ToLowerInvariant();
            File.WriteAllText(Manifest,
                JsonSerializer.Serialize(IntegrityManifest.Sign(oem, sha, "1.0.0")));
        }
        Environment.SetEnvironmentVariable("OV_DEV", devFlag ? "1" : null);
        try
        {
            var sp = TestHost.Start(oem);
            var proc = sp.GetRequiredService<AlgorithmProcessService>();
            (bool, string?)? seen = null;
            proc.StatusChanged += (ok, why) => seen = (ok, why);

            proc.Start();

            Assert.Equal((false, reason), seen);
            Assert.False(proc.LastKnownHealthy);
            Assert.Contains(sp.GetRequiredService<IDatabaseService>().GetPendingTelemetry(50),
                e => e.EventType == "algorithm.failed" && e.DataJson.Contains(reason));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OV_DEV", null);
            Clean();
        }
    }
}
