/*
 * These tests drive the backend's bridge jobs by name through the backend that Parties.StartAsync
 * returns. That backend runs the program's services against the reader, cloud, key ring and
 * algorithm service that the Parties class fixture provides. Each test starts its own backend,
 * signed in to the cloud when it asks, and calls jobs with anonymous-object arguments. Results are
 * read through Dict and List, and refusals through Refused, whose error code is compared. Some
 * tests resolve services directly to seed records or to run the recipe executor past the point
 * where a detection through the backend stops at the licence check. Parties is one instance shared
 * by every test in the class, so what it records, such as cloud registrations, builds up across
 * tests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BeldeDor.Abstractions.Keys;
using BeldeDor.Core.Calibration;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Services;
using beldedor.WebUI;
using Fenrevel.Frontend;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BeldeDor.Tests.TestHost;

namespace BeldeDor.Tests.EndToEnd;

/// <summary>Each bridge job of the backend that the start method builds, against the stand-ins.</summary>
public class BridgeJobTests(Parties parties) : IClassFixture<Parties>
{
    /// <summary>
    /// List fails the test unless the value is enumerable, then gives its items as objects.
    /// </summary>
    static IEnumerable<object?> List(object? o) => Assert.IsAssignableFrom<System.Collections.IEnumerable>(o).Cast<object?>();
    /// <summary>
    /// Str returns a string property of a JSON element, or null when the property is missing or
    /// holds another kind of value, so checks on recorded payloads never throw.
    /// </summary>
    static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>A completed record with one image, as the recipe executor leaves it.</summary>
    static int CompletedRecord(IServiceProvider services, string image)
    {
        var db = services.GetRequiredService<IDatabaseService>();
        // The sample id gets six hex characters of a new GUID, so repeated calls in one database
        // don't collide. The first listed user is the operator.
        var id = db.CreateTestRecord(db.GetUsers()[0].Id, "S-" + Guid.NewGuid().ToString("N")[..6], 1, Parties.ProductKey,
            Parties.ProducerId, Parties.Producer, 1, "1.0", "product_1_v1", Parties.LotNo);
        db.AddImage(id, Path.GetFileName(image), image, "white", 3);
        // Completing the record lets it show as "completed" and be picked up by sync.
        db.CompleteTestRecord(id, TestCompletionStatus.Completed);
        return id;
    }

    [Fact]
    public async Task Devices_scan_finds_the_reader_on_a_usb_slot_then_select_and_connect()
    {
        var (_, backend) = await parties.StartAsync();
        // The scan finds exactly one device. Its id is the reader's address and its name is the
        // serial the reader reports.
        var found = Dict(Assert.Single(List(await backend.Call("devices.scan"))));
        Assert.Equal(Parties.ReaderIp, found["id"]);
        Assert.Equal(Parties.Serial, found["name"]);

        // An id the scan did not find is refused with NOT_FOUND.
        Assert.Equal("NOT_FOUND", await Refused(backend, "devices.select", new { deviceId = "127.0.43.1" }));
        // A successful select returns an empty object.
        Assert.Empty(Dict(await backend.Call("devices.select", new { deviceId = Parties.ReaderIp })));
        var device = Dict(await backend.Call("devices.connect", new { deviceId = Parties.ReaderIp }));
        Assert.Equal("connected", device["status"]);
        // The reported firmware, 0.9.0, is the current version the firmware check compares
        // against.
        Assert.Equal("0.9.0", device["firmware"]);
    }

    [Fact]
    public async Task Strip_check_reads_the_reader_gate_and_keeps_the_preference()
    {
        var (_, backend) = await parties.StartAsync();
        var got = Dict(await backend.Call("devices.stripCheckGet"));
        // At first the preference is off, the device reports gate value 1, and both support flags
        // are true.
        Assert.Equal((false, (int?)1, true, true), ((bool)got["pref"]!, (int?)got["device"], (bool)got["supported"]!, (bool)got["fwSupported"]!));

        // Setting the preference returns the new value, and the following get reads it back.
        Assert.Equal(true, Dict(await backend.Call("devices.stripCheckSet", new { enabled = true }))["pref"]);
        Assert.Equal(true, Dict(await backend.Call("devices.stripCheckGet"))["pref"]);
        // enabled must be a JSON boolean, so the string "1" is refused as invalid input.
        Assert.Equal("INVALID_INPUT", await Refused(backend, "devices.stripCheckSet", new { enabled = "1" }));
    }

    [Fact]
    public async Task Cloud_login_refuses_a_wrong_password_and_connects_with_the_right_one()
    {
        var (_, backend) = await parties.StartAsync();
        Assert.Equal("CLOUD_CONNECT_FAILED", await Refused(backend, "cloud.login",
            new { server = Parties.CloudUrl, username = "op", password = "wrong" }));
        var cloud = Dict(await backend.Call("cloud.login", new { server = Parties.CloudUrl, username = "op", password = "pw" }));
        Assert.Equal(("connected", "op", Parties.CloudUrl), ((string)cloud["status"]!, (string)cloud["username"]!, (string)cloud["server"]!));
    }

    [Fact]
    public async Task Cloud_activate_claims_the_serial_of_the_code_and_registers_the_device_key()
    {
        var (_, backend) = await parties.StartAsync(cloudLogin: true);
        // An unknown code comes back with the lower-case code "not_found".
        Assert.Equal("not_found", await Refused(backend, "cloud.activate", new { code = "NO-SUCH-CODE" }));
        var activated = Dict(await backend.Call("cloud.activate", new { code = "ACT-0001" }));
        Assert.Equal(Parties.Serial, activated["serial"]);
        // After activation, the bootstrap payload reports the cloud as activated.
        Assert.Equal(true, Dict(Dict(await backend.Call("app.bootstrap"))["cloud"])["activated"]);
        // Registrations accumulate across the tests sharing Parties, so the check picks the latest
        // one made with claim token "claim-1". Its public key must be PEM-encoded.
        var registration = parties.Cloud.Registrations.Last(r => Str(r, "claimToken") == "claim-1");
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", Str(registration, "publicKeyPem"));
    }

    [Fact]
    public async Task Projects_sync_for_the_connected_readers_serial_caches_producer_keys_products_lots_and_fits_the_signed_calibration()
    {
        var (services, backend) = await parties.StartAsync();
        // devices.connect (in StartAsync) took the serial the reader reports in place of the generated one.
        Assert.Equal(Parties.Serial, services.GetRequiredService<IDeviceSerialProvider>().Serial);
        // Saved credentials, as cloud.login leaves them: projects.sync signs in with them itself.
        var db = services.GetRequiredService<IDatabaseService>();
        db.SetConfig("cloud_username", "op");
        db.SetConfig("cloud_password", "pw");
        Assert.Equal(true, Dict(await backend.Call("projects.sync"))["ok"]);

        // The sync writes the producer's public key into the key ring folder, as a file named
        // after the producer id.
        Assert.True(File.Exists(Path.Combine(parties.Ring, $"{Parties.ProducerId}.pem")));
        // The bootstrap lists exactly one project, with the calibration version and the single lot
        // cached by the sync.
        var project = Dict(Assert.Single(List(Dict(await backend.Call("app.bootstrap"))["projects"])));
        Assert.Equal(Parties.ProductKey, project["id"]);
        Assert.Equal("1.0", Dict(project["calibration"])["version"]);
        var batch = Dict(Assert.Single(List(project["batches"])));
        Assert.Equal((Parties.LotNo, "active"), ((string)batch["id"]!, (string)batch["status"]!));
        // The standards were refitted by the 4PL fitter: the curve's signal at 10 reads back as 10.
        var conc = services.GetRequiredService<CalibrationService>().CalculateConcentration(Parties.ProductKey, 1.05);
        Assert.True(conc.Success, conc.Error);
        // The precision argument 3 compares to three decimal places.
        Assert.Equal(10, conc.Concentration, 3);
        Assert.Equal("AU", conc.Unit);
    }

    [Fact]
    public async Task Calibrations_import_takes_a_file_signed_by_a_synced_producer_and_refuses_another_signer()
    {
        var (services, backend) = await parties.StartAsync(cloudLogin: true);
        // Signed signs the calibration for product "B2-FELINE" with the given key, then
        // base64-encodes the UTF-8 text, which is the form the import job takes.
        string Signed(RSA key) => Convert.ToBase64String(Encoding.UTF8.GetBytes(OvcalSigner.Sign(Parties.Calibration("B2-FELINE"), key)));
        // A file signed with the producer key is accepted, and the calibration profile is stored
        // under its product key.
        Assert.Equal(true, Dict(await backend.Call("calibrations.import", new { name = "b2.ovcal", base64 = Signed(parties.ProducerKey) }))["ok"]);
        Assert.NotNull(services.GetRequiredService<IDatabaseService>().GetCalibrationProfileJson("B2-FELINE"));

        // A freshly generated key is unknown to the terminal, so a file it signs is refused.
        using var stranger = RSA.Create(2048);
        Assert.Equal("CALIBRATION_FAILED", await Refused(backend, "calibrations.import", new { name = "x.ovcal", base64 = Signed(stranger) }));
    }

    [Fact]
    public async Task Quota_sync_is_refused_by_the_licence_stand_in_and_leaves_no_quota()
    {
        var (_, backend) = await parties.StartAsync(cloudLogin: true);
        // The quota job reports that no task may start and gives no remaining count. The cloud
        // still received at least one usage sync request.
        var quota = Dict(await backend.Call("quota.sync"));
        Assert.Equal(false, quota["canStart"]);
        Assert.Null(quota["remaining"]);
        Assert.NotEmpty(parties.Cloud.UsageSyncs);
    }

    [Fact]
    public async Task Tasks_start_with_a_signed_lot_stops_at_the_licence_check_and_leaves_no_task()
    {
        var (_, backend) = await parties.StartAsync(cloudLogin: true);
        // A refused start throws FrontendException instead of returning a result, so its code and
        // message are read from the exception.
        var refused = await Assert.ThrowsAsync<FrontendException>(() => backend.Call("tasks.start", new
        {
            requestId = "r-1", projectId = Parties.ProductKey, batch = Parties.LotNo, species = "canine",
            source = "device", deviceId = Parties.ReaderIp,
        }));
        // The message must match the one LicenseService.BlockReasonMessage gives for
        // "not_provisioned".
        Assert.Equal(("LICENSE_BLOCKED", LicenseService.BlockReasonMessage("not_provisioned")), (refused.Code, refused.Message));

        // Afterwards no task "t-r1" exists: get and retry answer NOT_FOUND, and cancel answers
        // INVALID_STATE.
        Assert.Equal("NOT_FOUND", await Refused(backend, "tasks.get", new { taskId = "t-r1" }));
        Assert.Equal("INVALID_STATE", await Refused(backend, "tasks.cancel", new { taskId = "t-r1" }));
        Assert.Equal("NOT_FOUND", await Refused(backend, "tasks.retry", new { taskId = "t-r1", requestId = "r-2" }));
    }

    [Fact]
    public async Task Records_list_get_and_update_review()
    {
        var (services, backend) = await parties.StartAsync();
        // Bridge jobs take record ids as strings.
        var id = CompletedRecord(services, parties.Jpeg).ToString();
        var listed = Dict(Assert.Single(List(await backend.Call("records.list"))));
        // The listed record shows its id, "completed" status and lot number.
        Assert.Equal((id, "completed", Parties.LotNo), ((string)listed["id"]!, (string)listed["status"]!, (string)listed["batch"]!));

        var reviewed = Dict(await backend.Call("records.updateReview", new
        {
            recordId = id, profile = new { pet_name = "Rex", clinic_name = "North Clinic" }, clinicalAdvice = "Recheck in two weeks",
        }));
        // The update returns the review, including the stored advice.
        Assert.Equal("Recheck in two weeks", reviewed["advice"]);
        var got = Dict(await backend.Call("records.get", new { recordId = id }));
        // The profile comes back from records.get as a string-to-string dictionary.
        Assert.Equal("Rex", Assert.IsType<Dictionary<string, string>>(got["profile"])["pet_name"]);
        Assert.Equal("Recheck in two weeks", got["advice"]);
        // An id that matches no record is refused with NOT_FOUND.
        Assert.Equal("NOT_FOUND", await Refused(backend, "records.get", new { recordId = "9999" }));
    }

    [Fact]
    public async Task Algorithm_test_reaches_the_algorithm_service()
    {
        var (_, backend) = await parties.StartAsync();
        Assert.Equal("connected", Dict(await backend.Call("algorithm.test"))["status"]);
    }

    [Fact]
    public async Task Algorithm_update_package_downloads_unwraps_and_decrypts_the_first_package()
    {
        var (_, backend) = await parties.StartAsync(cloudLogin: true);
        // The cloud wraps the package key for the device key that cloud.login registered, and the OEM signs it.
        var devicePem = Str(parties.Cloud.Registrations.Last(), "publicKeyPem")!;
        const string plain = "{\"algorithm\":\"matrix_grid\",\"version\":2}";
        // Encrypt returns the ciphertext, nonce, tag and the key that encrypted them.
        var (cipher, nonce, tag, key) = AlgorithmPackageEnvelope.Encrypt(Encoding.UTF8.GetBytes(plain));
        // Package 1 holds the encrypted parts, the OEM signature over nonce and ciphertext, and
        // the package key wrapped for the device's public key.
        parties.Write("algorithm_packages/1.json", new
        {
            cipherB64 = cipher, nonceB64 = nonce, tagB64 = tag, signature = AlgorithmPackageEnvelope.SignCipher(parties.Oem, nonce, cipher),
            wrappedKB64 = AlgorithmPackageEnvelope.WrapKey(key, devicePem), deviceSerial = Parties.Serial,
        });
        var done = Dict(await backend.Call("algorithm.updatePackage"));
        // The package has id 1. Its decrypted size equals plain.Length because the JSON is ASCII,
        // one byte per character.
        Assert.Equal((true, 1, plain.Length), ((bool)done["ok"]!, (int)done["id"]!, (int)done["bytes"]!));
    }

    [Fact]
    public async Task Updates_check_finds_the_newer_app_release()
    {
        var (_, backend) = await parties.StartAsync();
        var update = Dict(await backend.Call("updates.check"));
        // Release 99.0.0 is reported as an available update.
        Assert.Equal((true, "99.0.0"), ((bool)update["available"]!, (string)update["version"]!));
    }

    [Fact]
    public async Task Firmware_check_finds_the_signed_release_and_apply_pushes_it_to_the_reader()
    {
        var (_, backend) = await parties.StartAsync();
        var check = Dict(await backend.Call("updates.check", new { target = "firmware" }));
        // Firmware 1.0.0 is offered over the reader's current 0.9.0.
        Assert.Equal((true, "1.0.0", "0.9.0"), ((bool)check["available"]!, (string)check["version"]!, (string)check["current"]!));
        Assert.Equal(true, Dict(await backend.Call("updates.install", new { target = "firmware" }))["ok"]);
        // The reader received exactly the firmware bytes Parties holds.
        Assert.Equal(parties.Firmware, parties.Reader.OtaImage);
    }

    [Fact]
    public async Task Sync_uploads_a_record_its_images_and_telemetry()
    {
        var (services, _) = await parties.StartAsync(cloudLogin: true);
        var sync = services.GetRequiredService<SyncService>();
        sync.Stop(); // the timer from sign-in; this test runs the round itself
        // The image is copied into the directory named by the OV_DATA_DIR environment variable
        // before the record points at it.
        var image = Path.Combine(Environment.GetEnvironmentVariable("OV_DATA_DIR")!, "upload.jpg");
        File.Copy(parties.Jpeg, image);
        var id = CompletedRecord(services, image);
        sync.EnqueueRecord(id);
        // Startup telemetry is captured so the same round also uploads an event.
        services.GetRequiredService<TelemetryService>().CaptureStartup();

        // One queue round uploads the record, its image and the telemetry.
        await sync.ProcessQueueAsync();

        var db = services.GetRequiredService<IDatabaseService>();
        var record = db.GetTestRecord(id)!;
        // A successful upload stores the cloud's id on the record.
        Assert.False(string.IsNullOrEmpty(record.CloudId));
        // The cloud received a record carrying the terminal's own hash.
        Assert.Contains(parties.Cloud.Records, r => Str(r, "ownHash") == record.OwnHash);
        // The last uploaded image path contains images, then the record's cloud id, then the file
        // name.
        Assert.Contains(Path.Combine("images", record.CloudId, "upload.jpg"), parties.Cloud.Images.Last());
        // The single image is marked synced.
        Assert.True(Assert.Single(db.GetImagesForRecord(id)).Synced);
        Assert.Contains(parties.Cloud.Telemetry, e => Str(e, "eventType") == "app.startup");
    }

    /// <summary>The product's recipe run past the licence check, as a detection runs it.</summary>
    static Task<RecipeResult> DetectAsync(IServiceProvider services, string recipeJson = Parties.RecipeJson)
    {
        // The recipe is built in code, and its steps come from recipeJson, Parties.RecipeJson
        // unless a test passes its own.
        var recipe = new Recipe
        {
            RecipeId = "product_1_v1", RecipeName = "A7 canine allergen", ProductKey = Parties.ProductKey, AlgorithmType = "matrix_grid",
            ProductId = 1, ProducerTenantId = Parties.ProducerId, ProducerName = Parties.Producer, ProductVersionSeq = 1, CalibrationVersion = "1.0",
            Steps = new(JsonSerializer.Deserialize<List<RecipeStep>>(recipeJson)!),
        };
        var db = services.GetRequiredService<IDatabaseService>();
        // The recipe runs with the first user as operator, sample "S-REC" and the Parties lot.
        return services.GetRequiredService<RecipeExecutorService>().ExecuteAsync(recipe, db.GetUsers()[0].Id, "S-REC", Parties.LotNo);
    }

    /// <summary>
    /// The code behind the licence check, called directly (a detection through the backend ends at the
    /// check): lights, capture, analysis by the algorithm stand-in, concentrations, record and image.
    /// </summary>
    [Fact]
    public async Task Recipe_execution_lights_captures_analyses_and_saves_the_record()
    {
        var (services, _) = await parties.StartAsync();
        var db = services.GetRequiredService<IDatabaseService>();
        // The capture counter is read before the run so the run's captures can be counted.
        var shots = parties.Reader.Counter;

        var result = await DetectAsync(services);

        Assert.True(result.IsSuccess, result.Error);
        // The run turned the white light on and took exactly one capture.
        Assert.Equal((1, "on", shots + 1), (parties.Reader.WhiteLight, (string?)parties.Reader.Lights["white"]["state"], parties.Reader.Counter));
        var id = result.RecordId!.Value;
        var record = db.GetTestRecord(id)!;
        // The saved record is completed and carries the reader serial and the lot.
        Assert.Equal(("completed", Parties.Serial, Parties.LotNo), (record.CompletionStatus, record.ReaderId, record.LotNo));
        var image = Assert.Single(db.GetImagesForRecord(id));
        Assert.Equal("white", image.ImageType);
        // The stored image has the same bytes as the JPEG the reader served.
        Assert.Equal(File.ReadAllBytes(parties.Jpeg), File.ReadAllBytes(image.FilePath));
        var analysis = db.GetAnalysisResult(id)!;
        // The analysis found 121 dots, and the strip passes AllergenMaps validation.
        Assert.Equal(121, analysis.Dots.Count);
        Assert.True(AllergenMaps.IsStripValid(analysis));
        var concentrations = db.GetConcentrationResults(id);
        // There are 100 concentrations. Each one equals twice its signal to six places, and at
        // least one signal is above 20.
        Assert.Equal(100, concentrations.Count);
        Assert.All(concentrations, c => Assert.Equal(c.Signal * 2, c.Concentration!.Value, 6));
        Assert.Contains(concentrations, c => c.Signal > 20);
    }

    /// <summary>A temporary frame, then two kept captures, analysed fused or from the last capture.</summary>
    [Theory]
    [InlineData("true")]
    [InlineData("false")]
    public async Task Recipe_execution_removes_the_temporary_frame_and_keeps_every_record_image(string fuse)
    {
        var (services, _) = await parties.StartAsync();
        // The $$$ raw string keeps JSON braces literal; only the triple-braced fuse is
        // interpolated. Step 1 captures a frame without keeping it, steps 2 and 3 capture
        // normally, and step 4 analyses 121 dots with use_captured_frames set to the fuse value.
        var result = await DetectAsync(services, $$$"""
            [{"step_id":1,"action":"capture","params":{"keep":"false"}},{"step_id":2,"action":"capture"},{"step_id":3,"action":"capture"},
             {"step_id":4,"action":"analyze","params":{"num_dots":121,"use_captured_frames":"{{{fuse}}}"}}]
            """);

        Assert.True(result.IsSuccess, result.Error);
        var images = services.GetRequiredService<IDatabaseService>().GetImagesForRecord(result.RecordId!.Value);
        // Only the two kept captures become record images, and both files exist.
        Assert.Equal(2, images.Count);
        Assert.All(images, i => Assert.True(File.Exists(i.FilePath), i.FilePath));
        // The unkept frame, S-REC_step1.jpg, is gone from the image folder.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(images[0].FilePath)!, "S-REC_step1.jpg")));
    }

    [Fact]
    public async Task Reports_preview_shows_the_final_grades_and_advice_and_a_grade_revision_changes_them()
    {
        var (services, backend) = await parties.StartAsync();
        // The record comes from a full detection, so it has grades to review.
        var id = (await DetectAsync(services)).RecordId!.Value.ToString();
        await backend.Call("records.updateReview", new { recordId = id, clinicalAdvice = "Recheck in two weeks" });
        // Grades reads result.finalGrades from a records.get result as an int array.
        static int[] Grades(object? record) => Assert.IsType<int[]>(Dict(Dict(record)["result"])["finalGrades"]);
        async Task<JsonElement> Report()
        {
            var html = (string)Dict(await backend.Call("reports.preview", new { recordId = id }))["html"]!;
            // The preview HTML embeds the report data as base64 JSON inside the element with id
            // "a7-data". The regex captures that text.
            var data = System.Text.RegularExpressions.Regex.Match(html, "id=\"a7-data\"[^>]*>([A-Za-z0-9+/=]+)<").Groups[1].Value;
            return JsonDocument.Parse(Convert.FromBase64String(data)).RootElement;
        }

        var grades = Grades(await backend.Call("records.get", new { recordId = id }));
        Assert.Contains(grades, g => g > 0);
        var report = await Report();
        Assert.Equal(grades, report.GetProperty("final_grades").EnumerateArray().Select(g => g.GetInt32()));
        Assert.Equal("Recheck in two weeks", report.GetProperty("clinical_advice").GetString());

        // (grade + 1) % 5 always differs from the grade and stays between 0 and 4: 2 becomes 3, 4
        // becomes 0.
        var revised = (grades[0] + 1) % 5;
        // The revision targets position "A1", which the checks below read back as the first grade.
        await backend.Call("records.updateReview", new { recordId = id, revisions = new[] { new { position = "A1", finalGrade = revised, reason = "visual check" } } });
        Assert.Equal(revised, Grades(await backend.Call("records.get", new { recordId = id }))[0]);
        // The revised grade also appears in a freshly rendered report.
        Assert.Equal(revised, (await Report()).GetProperty("final_grades")[0].GetInt32());
    }
}
