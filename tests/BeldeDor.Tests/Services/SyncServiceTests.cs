/*
 * Drives SyncService against a cloud that a local Loopback handler answers, with the server
 * address and credentials written straight into the database config. The first test runs one queue
 * round by hand and checks two things: each record gets its own cloud id, and the pending queue
 * ends up empty. The second test starts the timer with a server address that makes the round's
 * re-login fail. It then corrects the address and waits for a later round to log in, which shows
 * that a failing round stops neither the process nor the timer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Options;
using beldedor.Services;
using BeldeDor.Tests.Algorithm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace BeldeDor.Tests.Services;

public class SyncServiceTests
{
    [Fact]
    public async Task A_sync_round_marks_each_record_by_its_own_id_and_consumes_its_queue_items()
    {
        var sp = TestHost.Start();
        var db = sp.GetRequiredService<IDatabaseService>();
        // Cloud on loopback: the batch answer gives each record the cloud id "90" + its sample id.
        using var cloud = new Loopback(async (ctx, body) =>
        {
            // Only the batch upload gets a real answer, and every other path gets 404. Calls that
            // the round makes elsewhere fail, but the check of record ids still holds.
            if (ctx.Request.Url!.AbsolutePath != "/api/v1/records/batch") { await Loopback.Json(ctx, 404, "{}"); return; }
            var results = JsonNode.Parse(body)!["records"]!.AsArray()
                .Select(r => new { ownHash = (string)r!["ownHash"]!, id = "90" + (string)r["sampleId"]!, status = "inserted" });
            await Loopback.Json(ctx, 200, JsonSerializer.Serialize(new { results }));
        });
        db.SetConfig("cloud_server_url", cloud.Url);
        db.SetConfig("cloud_auth_token", "token");
        // Three records: the round queues upload_record and upload_images for each, so queue ids
        // (1..6) and record ids (1..3) differ.
        var ids = new[] { "1", "2", "3" }.Select(sample =>
        {
            var id = db.CreateTestRecord(1, sample, 5, "ebi-a7", 1, "Producer", 1, "cal-1");
            db.CompleteTestRecord(id, TestCompletionStatus.Completed);
            return id;
        }).ToList();

        // The round also pushes a reader heartbeat: the reader must be the loopback one of oem_profile.json.
        Assert.StartsWith("127.", sp.GetRequiredService<IDeviceService>().Host);
        await sp.GetRequiredService<SyncService>().ProcessQueueAsync();

        // The check is done per record. If a service paired answers with queue ids (1..6) instead
        // of record ids (1..3), it would leave ids missing or wrong.
        Assert.All(ids, id => Assert.Equal("90" + db.GetTestRecord(id)!.SampleId, db.GetTestRecord(id)!.CloudId));
        Assert.Empty(db.GetPendingSyncItems());
    }

    [Fact]
    public async Task A_timer_round_that_throws_leaves_the_process_and_later_rounds_running()
    {
        var sp = TestHost.Start();
        var db = sp.GetRequiredService<IDatabaseService>();
        // The options instance is shared, so setting the delay to zero here, before Start, makes
        // the first timer round run at once. The 1.5 s wait then covers rounds that fail.
        sp.GetRequiredService<IOptions<TerminalOptions>>().Value.Sync.InitialDelaySeconds = 0;
        using var cloud = new Loopback((ctx, _) => ctx.Request.Url!.AbsolutePath == "/api/v1/auth/login"
            ? Loopback.Json(ctx, 200, """{"token":"t","role":"operator"}""")
            : Loopback.Json(ctx, 404, "{}"));
        // The server typed without "http://": the round's re-login throws.
        db.SetConfig("cloud_server_url", cloud.Url.Replace("http://", ""));
        db.SetConfig("cloud_username", "operator");
        db.SetConfig("cloud_password", "secret");
        var sync = sp.GetRequiredService<SyncService>();
        sync.Start(intervalSeconds: 1);
        try
        {
            await Task.Delay(1500);
            db.SetConfig("cloud_server_url", cloud.Url);
            // Polls at most 100 times at 100 ms, which is about 10 s, for a later round to log in
            // and store the token "t". The loop stops early as soon as the token appears.
            for (var i = 0; i < 100 && db.GetConfig("cloud_auth_token") != "t"; i++) await Task.Delay(100);
            Assert.Equal("t", db.GetConfig("cloud_auth_token"));
        }
        finally { sync.Stop(); }
    }
}
