/*
 * Persists the terminal's single license record under Id 1 and a hash-chained log of license uses.
 * DeductUse runs in one transaction: it checks for duplicates, the balance and an expected
 * consumed count, then links a new log row to the previous row's hash and advances the counters.
 * ListUnsynced and MarkSynced hand log rows to a sync step and flag them afterwards.
 */
using BeldeDor.Abstractions;
using BeldeDor.Abstractions.Hashing;
using BeldeDor.Data.Terminal.Entities;
using Microsoft.EntityFrameworkCore;

namespace BeldeDor.Data.Terminal.Repositories;

public class LicenseRepository : ILicenseRepository, IRepositoryMarker
{
    private readonly TerminalDbContext _db;

    public LicenseRepository(TerminalDbContext db) => _db = db;

    public LicenseInfoEntity? GetLicenseInfo() => _db.LicenseInfos.Find(1);

    public void UpsertLicenseInfo(LicenseInfoEntity info)
    {
        info.Id = 1;
        info.UpdatedAt = DateTime.UtcNow.ToString("O");

        var existing = _db.LicenseInfos.Find(1);
        if (existing is null)
            _db.LicenseInfos.Add(info);
        else
            _db.Entry(existing).CurrentValues.SetValues(info);

        _db.SaveChanges();
    }

    public void AddUsageLog(int? testRecordId, string idempotencyKey, int balanceBefore, int balanceAfter,
        bool wasOffline, string consumedAt, string prevHash, string ownHash)
    {
        var isDup = _db.UsageLogs.Any(u => u.IdempotencyKey == idempotencyKey);
        // A repeated idempotency key returns silently, so the caller gets no signal that nothing
        // was written.
        if (isDup) return;

        _db.UsageLogs.Add(new UsageLogEntity
        {
            TestRecordId = testRecordId,
            IdempotencyKey = idempotencyKey,
            BalanceBefore = balanceBefore,
            BalanceAfter = balanceAfter,
            WasOffline = wasOffline ? 1 : 0,
            Synced = 0,
            ConsumedAt = consumedAt,
            PrevHash = prevHash,
            OwnHash = ownHash,
        });
        _db.SaveChanges();
    }

    /// <summary>
    /// The row with the highest Id is treated as the end of the chain. An empty log yields null,
    /// which DeductUse turns into an empty previous hash.
    /// </summary>
    public string? GetLastOwnHash()
    {
        return _db.UsageLogs
            .OrderByDescending(u => u.Id)
            .FirstOrDefault()?.OwnHash;
    }

    public (bool ok, int balanceBefore, int balanceAfter, string? error) DeductUse(
        int? testRecordId, string idempotencyKey, bool wasOffline, string consumedAt,
        int expectedConsumedBefore, string newLastKnownGoodUtc, string deviceSerial, string? newHmac)
    {
        // Each early return below leaves the transaction uncommitted, and disposing it rolls back,
        // so no partial change is kept.
        using var tx = _db.Database.BeginTransaction();

        var info = _db.LicenseInfos.Find(1);
        var isNew = info == null;
        if (info == null)
            info = new LicenseInfoEntity { Id = 1 };

        // Duplicates are detected here only by test record id, not by idempotency key. When
        // testRecordId is null this check is skipped.
        if (testRecordId.HasValue)
        {
            var isDup = _db.UsageLogs.AsNoTracking().Any(u => u.TestRecordId == testRecordId.Value);
            if (isDup)
                return (false, 0, 0, "License_AlreadyDeducted");
        }

        // The balance check applies only when TotalUses is positive. Otherwise deduction continues
        // and balances can go negative: TotalUses 0 and ConsumedUses 2 give -2 before and -3
        // after.
        if (info.TotalUses > 0 && info.ConsumedUses >= info.TotalUses)
            return (false, 0, 0, "License_NoBalance");

        // The caller passes the consumed count it read earlier, and any change since then rejects
        // the deduction.
        if (info.ConsumedUses != expectedConsumedBefore)
            return (false, 0, 0, "License_DeductConcurrency");

        // Example: TotalUses 10 and ConsumedUses 3 give balanceBefore 7 and balanceAfter 6, and
        // ConsumedUses becomes 4.
        var balanceBefore = info.TotalUses - info.ConsumedUses;
        var balanceAfter  = balanceBefore - 1;

        var prevHash = GetLastOwnHash() ?? "";
        var ownHash  = ChainHash.ComputeUsageLogOwnHash(prevHash, testRecordId?.ToString(),
            balanceBefore, balanceAfter, consumedAt);

        _db.UsageLogs.Add(new UsageLogEntity
        {
            TestRecordId = testRecordId,
            IdempotencyKey = idempotencyKey,
            BalanceBefore = balanceBefore,
            BalanceAfter = balanceAfter,
            WasOffline = wasOffline ? 1 : 0,
            Synced = 0,
            ConsumedAt = consumedAt,
            PrevHash = prevHash,
            OwnHash = ownHash,
        });

        info.ConsumedUses += 1;
        if (wasOffline)
            info.OfflineUsesSinceSync += 1;
        info.LastKnownGoodUtc = newLastKnownGoodUtc;
        info.DeviceSerial = deviceSerial;
        info.Hmac = newHmac;
        info.UpdatedAt = DateTime.UtcNow.ToString("O");

        if (isNew)
            _db.LicenseInfos.Add(info);

        _db.SaveChanges();
        tx.Commit();

        return (true, balanceBefore, balanceAfter, null);
    }

    public List<UsageLogEntity> ListUnsynced() =>
        _db.UsageLogs.Where(u => u.Synced == 0).ToList();

    public void MarkSynced(IEnumerable<int> ids)
    {
        var idList = ids.ToList();
        foreach (var u in _db.UsageLogs.Where(u => idList.Contains(u.Id)).ToList())
            u.Synced = 1;
        _db.SaveChanges();
    }

    public bool HasUsageLogWithNullTestRecordId()
        => _db.UsageLogs.Any(u => u.TestRecordId == null);
}
