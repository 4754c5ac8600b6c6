using System.Security.Cryptography;
using System.Text.Json;
using BeldeDor.Abstractions.Security;
using BeldeDor.Core.Calibration;
using BeldeDor.Stubs;
using beldedor.WebUI;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace BeldeDor.Tests.EndToEnd;

/// <summary>
/// The three stand-ins on their default loopback addresses, and the cloud's data folder written as an
/// OEM and a reagent producer would: the test's OEM key signs the producer key manifest and the
/// firmware, the producer key signs the calibration and the lot. The OEM profile beside the tests pins
/// the OEM public key and gives each start a new, empty producer key ring (filled only by the sync).
/// Nothing here provisions a licence.
/// </summary>
public sealed class Parties : IDisposable
{
    public const string CloudUrl = "http://127.0.0.1:5100", ReaderIp = "127.0.42.1", Serial = "OV-STUB-0001";
    public const string ProductKey = "A7-CANINE", Producer = "North Reagents", LotNo = "LOT-20250101-001";
    public const int ProducerId = 3;
    public const string RecipeJson = """
        [{"step_id":1,"step_name":"white","action":"set_white_light","params":{"value":1}},
         {"step_id":2,"step_name":"ring","action":"set_light","params":{"ch":"white","state":"on","pwm":80}},
         {"step_id":3,"step_name":"shot","action":"capture","params":{}},
         {"step_id":4,"step_name":"dots","action":"analyze","params":{"num_dots":121}}]
        """;
    /// <summary>4PL (A, B, C, D) of the signed calibration; its signal at 10 is 1.05.</summary>
    static readonly double[] Curve = { 0.1, 1.5, 10, 2.0 };

    public RSA Oem { get; } = RSA.Create(2048);
    public RSA ProducerKey { get; } = RSA.Create(2048);
    public byte[] Firmware { get; } = RandomNumberGenerator.GetBytes(4096);
    public string CloudDir { get; }
    public string Jpeg { get; }
    public string Ring { get; private set; } = "";
    public CloudServer Cloud { get; }
    public ReaderServer Reader { get; }
    public AlgorithmServer Algorithm { get; }

    readonly string _root = Directory.CreateTempSubdirectory("beldedor-e2e-").FullName;

    public Parties()
    {
        CloudDir = Path.Combine(_root, "cloud");
        Jpeg = Path.Combine(_root, "strip.jpg");
        WriteStripJpeg(Jpeg);

        Write("accounts.json", new[] { new { username = "op", password = "pw", role = "operator" } });
        Write("producers.json", new[] { new { producerTenantId = ProducerId, producerName = Producer } });
        var pem = ProducerKey.ExportSubjectPublicKeyInfoPem();
        Write($"producer_keys/{ProducerId}.pem", pem);
        var manifest = ProducerKeyManifestBuilder.BuildJson(new(1, "2025-01-01T00:00:00Z",
            new() { new(ProducerId, Producer, ProducerKeyManifestBuilder.HashPubKey(pem), "active") }));
        Write("producer_key_manifest.json", new { manifestJson = manifest, signature = ProducerKeyManifestBuilder.Sign(manifest, Oem), version = 1, signedAt = "2025-01-01T00:00:00Z" });
        Write($"devices/{Serial}.json", new
        {
            device_binding = new { main_product_id = 1, producer_tenant_id = ProducerId, producer_name = Producer },
            products = new[] { new { id = 1, productName = "A7 canine allergen" } },
        });
        Write("products/1.json", new
        {
            id = 1, producerTenantId = ProducerId, versionSeq = 1, producer = Producer, productKey = ProductKey,
            productName = "A7 canine allergen", algorithmType = "matrix_grid", version = "1.0", recipeJson = RecipeJson,
            calibration = OvcalSigner.Sign(Calibration(ProductKey), ProducerKey), calibrationId = "cal-1", calibrationVersion = "1.0",
        });
        var lot = JsonSerializer.Serialize(new
        {
            lot_no = LotNo, product_key = ProductKey, producer_id = ProducerId, detection_type = "matrix_grid",
            detection_params = new { num_dots = 121 }, issued_at = "2025-01-01T00:00:00Z",
        });
        Write("lots/1/lot-001.json", new { id = 11, lotNo = LotNo, detectionType = "matrix_grid", envelope = EnvelopeSigner.Sign(lot, ProducerKey), maxOfflineUses = 10, maxOfflineDays = 7, status = "active" });
        Write("activation_codes.json", new[] { new { code = "ACT-0001", deviceSerial = Serial, claimToken = "claim-1", status = "active" } });
        Write("algorithm_packages.json", new[] { new { id = "1", producer = Producer, product = ProductKey, version = "1.0" } });
        Write("app_version.json", new { version = "99.0.0", downloadUrl = "/downloads/beldedor.exe", releaseNotes = "notes", publishedAt = "2025-01-01" });
        Directory.CreateDirectory(Path.Combine(CloudDir, "firmware"));
        File.WriteAllBytes(Path.Combine(CloudDir, "firmware", "fw.bin"), Firmware);
        var sha = Convert.ToHexString(SHA256.HashData(Firmware)).ToLowerInvariant();
        Write("firmware/version.json", new
        {
            version = "1.0.0", url = "/api/firmware/fw.bin", size = Firmware.Length, sha256 = sha,
            md5 = Convert.ToHexString(MD5.HashData(Firmware)).ToLowerInvariant(),
            signature = FirmwareOtaSignature.Sign(Oem.ExportPkcs8PrivateKeyPem(), "1.0.0", sha),
        });

        Cloud = new CloudServer(CloudDir, CloudUrl + "/");
        Reader = new ReaderServer(Jpeg, $"http://{ReaderIp}:80/", Serial, "0.9.0");
        Algorithm = new AlgorithmServer("http://127.0.0.1:8000/");
        Cloud.Start(); Reader.Start(); Algorithm.Start();
    }

    /// <summary>Writes a file of the cloud's data folder (text as is, anything else as JSON).</summary>
    public void Write(string relative, object value)
    {
        var path = Path.Combine(CloudDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, value as string ?? JsonSerializer.Serialize(value));
    }

    /// <summary>A calibration with standards on the known 4PL curve (refitted on import).</summary>
    public static OvcalFile Calibration(string productKey)
    {
        double[] conc = { 1, 2.5, 5, 10, 25, 50, 100 };
        var curve = CurveFitterFactory.Create("4pl");
        curve.LoadParameters(Curve, conc);
        var file = new OvcalFile
        {
            Header = { ProductKey = productKey, Algorithm = "4pl", VersionSeq = 1, ProducerId = ProducerId, CalibrationId = "cal-1", Version = "1.0" },
            CurveParams = { Algorithm = "4pl", ConcentrationUnit = "AU" },
        };
        foreach (var c in conc) file.StandardsData.Add(new OvcalStandard { Concentration = c, Signal = curve.Evaluate(c) });
        return file;
    }

    /// <summary>The program's start on a new data folder, the admin signed in, the reader connected (its serial taken from it), optionally signed in to the cloud.</summary>
    public async Task<(IServiceProvider Services, FenrevelBackend Backend)> StartAsync(bool cloudLogin = false)
    {
        Ring = Directory.CreateTempSubdirectory("beldedor-ring-").FullName;
        var services = TestHost.Start(Oem, Ring);
        var backend = await TestHost.AdminAsync(services);
        await backend.Call("devices.connect", new { deviceId = ReaderIp });
        if (cloudLogin) await backend.Call("cloud.login", new { server = CloudUrl, username = "op", password = "pw" });
        return (services, backend);
    }

    /// <summary>An 11×11 strip: dark marks in row 0 and column 0, lighter dots of varied gray in the test cells.</summary>
    static void WriteStripJpeg(string path)
    {
        const int cell = 30;
        using var image = new Image<L8>(11 * cell, 11 * cell, new L8(255));
        for (int r = 0; r < 11; r++)
            for (int c = 0; c < 11; c++)
            {
                var gray = new L8((byte)(r == 0 || c == 0 ? 40 : 235 - 10 * ((r + c) % 10)));
                for (int y = -8; y <= 8; y++)
                    for (int x = -8; x <= 8; x++)
                        if (x * x + y * y <= 64) image[c * cell + cell / 2 + x, r * cell + cell / 2 + y] = gray;
            }
        image.SaveAsJpeg(path, new JpegEncoder { Quality = 95 });
    }

    public void Dispose()
    {
        Cloud.Dispose(); Reader.Dispose(); Algorithm.Dispose();
    }
}
