/*
 * These tests run the terminal data repositories against a real SQLite file set up by
 * TerminalDbFixture, and check the rules the repositories enforce. Test records and usage log
 * entries are chained by hash. A licence use is deducted once per record, guarded by an expected
 * consumed count. The reagent lot cache keeps one row per product and lot, the telemetry queue is
 * capped and drops an event after five retries, and the device binding cache holds a single row.
 * xUnit builds a new class instance for each test, so each test gets its own fixture and database
 * file, initialized through IAsyncLifetime and deleted afterwards.
 */
using BeldeDor.Abstractions.Hashing;
using BeldeDor.Data.Terminal.Entities;
using BeldeDor.Data.Terminal.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Data;

public class RepositoryRuleTests : IAsyncLifetime
{
    readonly TerminalDbFixture _db = new();
    public Task InitializeAsync() => _db.InitializeAsync();
    public Task DisposeAsync() { _db.Dispose(); return Task.CompletedTask; }

    /// <summary>
    /// With needs a return value, so Do wraps the action in a lambda that returns 0. Each call
    /// resolves T in a new scope, so consecutive Do and Get calls never share a scope.
    /// </summary>
    void Do<T>(Action<T> f) where T : notnull => _db.With(sp => { f(sp.GetRequiredService<T>()); return 0; });
    /// <summary>
    /// Get resolves T in a fresh scope, runs f and hands back what f returns. Tests only read that
    /// value after the scope has ended.
    /// </summary>
    TResult Get<T, TResult>(Func<T, TResult> f) where T : notnull => _db.With(sp => f(sp.GetRequiredService<T>()));

    [Fact]
    public void Test_records_chain_their_hashes_and_list_with_the_operator_name()
    {
        // The initializer seeds an "admin" account, and its Id becomes the operator of the first
        // record.
        var adminId = Get<IUserRepository, int>(u => u.FindForLogin("admin")!.Id);
        // The first record carries lot "L1" as its last argument. Being first, it also starts the
        // hash chain.
        var id1 = Get<ITestRecordRepository, int>(r => r.CreateTestRecord(adminId, "S1", 11, "pk", 3, "Prod", 2, "c1", "", "L1"));
        // User id 999 matches no user. The listing below still returns this record, with an empty
        // operator name.
        var id2 = Get<ITestRecordRepository, int>(r => r.CreateTestRecord(999, "S2", 11, "pk", 3, "Prod", 2, "c1", "r"));
        // Only record 1 is completed, so record 2 stays "pending" and can't enter the backfill
        // list.
        Do<ITestRecordRepository>(r => r.CompleteTestRecord(id1, "completed", null));

        var (r1, r2) = Get<ITestRecordRepository, (TestRecord, TestRecord)>(r => (r.FindTestRecord(id1)!, r.FindTestRecord(id2)!));
        Assert.Equal("", r1.PrevHash);
        // The own hash is recomputed here from the previous hash, 11, 2, 3, the sample id and the
        // stored CreatedAt. The numbers go in a different order than CreateTestRecord takes them
        // (11, 3, 2).
        Assert.Equal(ChainHash.ComputeRecordOwnHash("", 11, 2, 3, "S1", r1.CreatedAt!), r1.OwnHash);
        // Record 2 links to record 1: its PrevHash is record 1's OwnHash.
        Assert.Equal(r1.OwnHash, r2.PrevHash);
        Assert.Equal(ChainHash.ComputeRecordOwnHash(r1.OwnHash!, 11, 2, 3, "S2", r2.CreatedAt!), r2.OwnHash);
        Assert.Equal(("L1", "completed", "pending"), (r1.LotNo, r1.CompletionStatus, r2.CompletionStatus));

        var recent = Get<ITestRecordRepository, List<(TestRecord Record, string OperatorName)>>(r => r.ListRecentWithOperator(10));
        // The list comes newest first: id2 before id1. The admin row shows the full name the
        // seeded account carries.
        Assert.Equal(new[] { (id2, ""), (id1, "管理员") }, recent.Select(x => (x.Record.Id, x.OperatorName)));
        var backfill = Get<ITestRecordRepository, List<(TestRecord Record, string OperatorName)>>(r => r.ListCompletedWithoutUsageLogWithOperator());
        // The backfill query returns completed records that have no usage log entry yet. Record 2
        // is pending, so only record 1 is returned.
        Assert.Equal((id1, "管理员"), Assert.Single(backfill.Select(x => (x.Record.Id, x.OperatorName))));
    }

    [Fact]
    public void DeductUse_moves_the_balance_once_per_record_and_stops_at_zero()
    {
        // The licence starts with 2 total uses and nothing consumed.
        Do<ILicenseRepository>(l => l.UpsertLicenseInfo(new LicenseInfoEntity { TotalUses = 2 }));
        (bool, int, int, string?) Deduct(int rec, int expected) =>
            Get<ILicenseRepository, (bool, int, int, string?)>(l => l.DeductUse(rec, $"k{rec}", true, "2026-01-01T00:00:00Z", expected, "lkg", "SN", "h"));

        // Each tuple reads (ok, balance before, balance after, error key). The expected argument
        // must equal the uses consumed so far. Record 1 with expected 0 succeeds, moving the
        // balance from 2 to 1.
        Assert.Equal((true, 2, 1, null), Deduct(1, 0));
        // A second deduction for the same record is refused even with the correct expected count
        // of 1. Refusals report zeros for both balances.
        Assert.Equal((false, 0, 0, "License_AlreadyDeducted"), Deduct(1, 1));
        // Record 2 with the stale expected count 0, while 1 is already consumed, is reported as a
        // concurrency conflict.
        Assert.Equal((false, 0, 0, "License_DeductConcurrency"), Deduct(2, 0));
        // With the correct expected count of 1, the balance goes from 1 to 0.
        Assert.Equal((true, 1, 0, null), Deduct(2, 1));
        // At zero balance, a new record is refused for lack of balance.
        Assert.Equal((false, 0, 0, "License_NoBalance"), Deduct(3, 2));

        Get<ILicenseRepository, int>(l =>
        {
            var info = l.GetLicenseInfo()!;
            // Only the two successful deductions count. The serial and hmac strings from the
            // deduct calls are stored on the licence row.
            Assert.Equal((2, 2, "SN", "h"), (info.ConsumedUses, info.OfflineUsesSinceSync, info.DeviceSerial, info.Hmac));
            var logs = l.ListUnsynced().OrderBy(u => u.Id).ToList();
            Assert.Equal(2, logs.Count);
            // Usage log entries chain the same way as test records: the first has an empty
            // PrevHash, and the second points to the first's OwnHash.
            Assert.Equal(("", logs[0].OwnHash), (logs[0].PrevHash, logs[1].PrevHash));
            return 0;
        });
    }

    /// <summary>
    /// Lot builds a cache entry for product key "pk" and lot "LOT1". Only the id and status vary
    /// between calls. An empty FirstOfflineAt marks no offline use yet.
    /// </summary>
    static ReagentLotCacheEntity Lot(int id, string status) => new()
    {
        Id = id, ProductId = 5, ProductKey = "pk", LotNo = "LOT1", DetectionType = "spot", EnvelopeJson = "{}",
        Status = status, MaxOfflineUses = 10, MaxOfflineDays = 7, FirstOfflineAt = "", SyncedAt = "t0",
    };

    [Fact]
    public void Reagent_lot_upsert_keeps_one_row_per_product_and_lot_and_counts_offline_uses()
    {
        Do<ReagentLotCacheRepository>(r => r.Upsert(Lot(40, "active")));
        // The same product key and lot arrive with a different id. The existing row is updated in
        // place: id 40 stays and the status becomes "revoked".
        Do<ReagentLotCacheRepository>(r => r.Upsert(Lot(41, "revoked")));
        var lot = Assert.Single(Get<ReagentLotCacheRepository, List<ReagentLotCacheEntity>>(r => r.ListAll()));
        Assert.Equal((40, "revoked"), (lot.Id, lot.Status));

        // IncrementOfflineUses returns the new count. The first increment also stamps
        // FirstOfflineAt.
        Assert.Equal(1, Get<ReagentLotCacheRepository, int>(r => r.IncrementOfflineUses("pk", "LOT1")));
        var first = Get<ReagentLotCacheRepository, string>(r => r.Get("pk", "LOT1")!.FirstOfflineAt);
        Assert.NotEqual("", first);
        Assert.Equal(2, Get<ReagentLotCacheRepository, int>(r => r.IncrementOfflineUses("pk", "LOT1")));
        // Later increments keep the first offline timestamp.
        Assert.Equal(first, Get<ReagentLotCacheRepository, string>(r => r.Get("pk", "LOT1")!.FirstOfflineAt));
        // For a lot that isn't cached, the call returns 0.
        Assert.Equal(0, Get<ReagentLotCacheRepository, int>(r => r.IncrementOfflineUses("pk", "OTHER")));

        // ResetOffline sets the counter back to 0 and clears the timestamp.
        Do<ReagentLotCacheRepository>(r => r.ResetOffline("pk", "LOT1"));
        lot = Get<ReagentLotCacheRepository, ReagentLotCacheEntity>(r => r.Get("pk", "LOT1")!);
        Assert.Equal((0, ""), (lot.OfflineUses, lot.FirstOfflineAt));
    }

    [Fact]
    public void Telemetry_queue_trims_the_oldest_pending_and_retries_until_dead()
    {
        // Five events are queued with timestamps one second apart, and the queue is trimmed to 3
        // after each insert.
        for (var i = 0; i < 5; i++)
        {
            var t = $"2026-01-01T00:00:0{i}Z";
            Do<IOperationalRepository>(o =>
            {
                o.EnqueueTelemetry(new TelemetryEventEntity { EventId = $"e{i}", ContentHash = "h", DeviceSerial = "SN",
                    AppVersion = "1.0.0", EventType = "app.start", Timestamp = t, DataJson = "{}", ErrorJson = "", CreatedAt = t });
                o.TrimTelemetryOverflow(3);
            });
        }
        var pending = Get<IOperationalRepository, List<TelemetryEventEntity>>(o => o.GetPendingTelemetry(10));
        // The two oldest events, e0 and e1, were dropped. The rest come back oldest first.
        Assert.Equal(new[] { "e2", "e3", "e4" }, pending.Select(e => e.EventId));

        // Once marked synced, e2 leaves the pending list.
        Do<IOperationalRepository>(o => o.MarkTelemetrySynced(pending[0].Id));
        // Retrying e3 five times returns false four times, then true on the fifth call, when the
        // event is given up as dead.
        var dead = Enumerable.Range(0, 5).Select(_ => Get<IOperationalRepository, bool>(o => o.IncrementTelemetryRetry(pending[1].Id))).ToList();
        Assert.Equal(new[] { false, false, false, false, true }, dead);
        // With e2 synced and e3 dead, only e4 is still pending.
        Assert.Equal("e4", Assert.Single(Get<IOperationalRepository, List<TelemetryEventEntity>>(o => o.GetPendingTelemetry(10))).EventId);
        // An id that matches no event returns false.
        Assert.False(Get<IOperationalRepository, bool>(o => o.IncrementTelemetryRetry(-1)));
    }

    [Fact]
    public void Device_binding_cache_is_one_row_overwritten_in_place()
    {
        // No binding row exists before the first upsert.
        Assert.Null(Get<DeviceBindingCacheRepository, DeviceBindingCacheEntity?>(r => r.Get()));
        foreach (var (id, name) in new[] { (7, "A"), (8, "B") })
            Do<DeviceBindingCacheRepository>(r => r.Upsert(new DeviceBindingCacheEntity
                { MainProductId = id, ProducerTenantId = 3, ProducerName = "P", MainProductName = name, UpdatedAt = "t" }));
        var b = Get<DeviceBindingCacheRepository, DeviceBindingCacheEntity?>(r => r.Get())!;
        // The row keeps Id 1, and the second upsert's values replace the first's.
        Assert.Equal((1, 8, "B"), (b.Id, b.MainProductId, b.MainProductName));
    }
}
