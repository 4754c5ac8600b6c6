/*
 * Backs the terminal's operational state: key/value settings, a queue of record sync jobs, a list
 * of known devices and a buffer of telemetry events. Sync jobs move from pending to failed to dead
 * through UpdateSyncStatus. ListPendingSync returns pending jobs and failed jobs that can still be
 * retried, oldest first. EnsureSyncEnqueued repairs the queue for records that never got a job.
 * Telemetry follows a similar pattern with its own retry count, a synced flag and an overflow
 * trim.
 */
using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

public class OperationalRepository : IOperationalRepository, IRepositoryMarker
{
    private readonly TerminalDbContext _db;
    /// <summary>
    /// ListPendingSync, UpdateSyncStatus and EnsureSyncEnqueued all use this value, so a row turns
    /// dead at exactly the count where it stops being listed.
    /// </summary>
    private const int MaxRetries = 5;

    public OperationalRepository(TerminalDbContext db) => _db = db;

    public string? GetConfig(string key)
        => _db.AppConfigs.Find(key)?.Value;

    public void SetConfig(string key, string value)
    {
        var existing = _db.AppConfigs.Find(key);
        if (existing is null)
            _db.AppConfigs.Add(new AppConfig { Key = key, Value = value });
        else
            existing.Value = value;
        _db.SaveChanges();
    }

    public void EnqueueSync(int recordId, string action)
    {
        // Only a pending duplicate blocks the insert. A failed or dead row for the same record and
        // action still lets a new pending row be added.
        var alreadyPending = _db.SyncQueue.Any(s => s.RecordId == recordId && s.Action == action && s.Status == "pending");
        if (alreadyPending)
            return;

        _db.SyncQueue.Add(new SyncQueueItem
        {
            RecordId = recordId,
            Action = action,
            Status = "pending",
        });
        _db.SaveChanges();
    }

    /// <summary>
    /// AsEnumerable moves the tuple projection into memory, and a null RecordId is reported as 0.
    /// </summary>
    public List<(int Id, int RecordId, string Action)> ListPendingSync()
        => _db.SyncQueue
            .Where(s => s.Status == "pending" || (s.Status == "failed" && s.RetryCount < MaxRetries))
            .OrderBy(s => s.CreatedAt)
            .AsEnumerable()
            .Select(s => (s.Id, s.RecordId ?? 0, s.Action))
            .ToList();

    public void UpdateSyncStatus(int queueId, string status)
    {
        var e = _db.SyncQueue.Find(queueId);
        if (e is null) return;
        e.Status = status;
        // Example: a row at RetryCount 4 that is marked failed goes to 5 and becomes dead, so
        // ListPendingSync no longer returns it.
        if (status == "failed")
        {
            e.RetryCount += 1;
            if (e.RetryCount >= MaxRetries)
                e.Status = "dead";
        }
        _db.SaveChanges();
    }

    public void RemoveSync(int queueId)
    {
        var e = _db.SyncQueue.Find(queueId);
        if (e is null) return;
        _db.SyncQueue.Remove(e);
        _db.SaveChanges();
    }

    // Gap-fill helpers: test records whose enqueue was lost eventually reach the cloud
    // without manual operator intervention.

    public List<int> ListUnsyncedTerminalRecordIds() =>
        _db.TestRecords
            .Where(r => (r.CloudId == null || r.CloudId == "")
                     && r.UploadAbandoned == 0
                     && r.CompletionStatus != "pending")
            .OrderBy(r => r.Id)
            .Select(r => r.Id)
            .ToList();

    /// <summary>
    /// Returns true only when it changed the queue by inserting or reviving a row. Returns false
    /// when a retriable row already exists or when dead rows were left alone.
    /// </summary>
    public bool EnsureSyncEnqueued(int recordId, string action, bool reviveDead)
    {
        var items = _db.SyncQueue
            .Where(s => s.RecordId == recordId && s.Action == action)
            .ToList();

        // Path 1 — there's already a row that is either pending or could be retried
        // by ListPendingSync (failed with RetryCount < MaxRetries). Nothing to do.
        if (items.Any(s => s.Status == "pending" || (s.Status == "failed" && s.RetryCount < MaxRetries)))
            return false;

        // Path 2 — existing row(s) are no longer retried (e.g. dead). Two cases:
        //
        //   reviveDead == false → idempotent mode: leave the rows as they are.
        //
        //   reviveDead == true  → explicit recovery: reset the first row back to pending
        //   with RetryCount = 0 so the next drain retries it, and remove duplicate rows
        //   for the same (recordId, action).
        if (items.Count > 0)
        {
            if (!reviveDead) return false;

            // The query has no ordering, so the row that is kept is whichever one the database
            // returns first.
            var first = true;
            foreach (var item in items)
            {
                if (first)
                {
                    item.Status = "pending";
                    item.RetryCount = 0;
                    first = false;
                }
                else
                {
                    _db.SyncQueue.Remove(item);
                }
            }
            _db.SaveChanges();
            return true;
        }

        // Path 3 — no row exists in any state for this (recordId, action):
        // insert a fresh pending row.
        _db.SyncQueue.Add(new SyncQueueItem
        {
            RecordId = recordId,
            Action = action,
            Status = "pending",
        });
        _db.SaveChanges();
        return true;
    }

    // Known Devices
    public void SaveDevice(string name, string ip, int port)
    {
        // Devices are identified by IP address and port, and a new name for the same endpoint
        // replaces the old one.
        var existing = _db.Devices.FirstOrDefault(d => d.IpAddress == ip && d.Port == port);
        // UTC round-trip strings have a fixed layout, so ListRecentDevices can sort LastSeen as
        // text and still get the newest first.
        var now = DateTime.UtcNow.ToString("O");

        if (existing is null)
        {
            _db.Devices.Add(new Device
            {
                DeviceName = name,
                IpAddress = ip,
                Port = port,
                LastSeen = now,
            });
        }
        else
        {
            existing.DeviceName = name;
            existing.LastSeen = now;
        }

        _db.SaveChanges();
    }

    public List<Device> ListRecentDevices(int limit)
        => _db.Devices
            .OrderByDescending(d => d.LastSeen)
            .Take(limit)
            .ToList();

    // Telemetry
    public void EnqueueTelemetry(TelemetryEventEntity e)
    {
        _db.TelemetryEvents.Add(e);
        _db.SaveChanges();
    }

    public List<TelemetryEventEntity> GetPendingTelemetry(int batchSize)
        => _db.TelemetryEvents
            .Where(x => x.Synced == 0 && x.Dead == 0)
            .OrderBy(x => x.CreatedAt)
            .Take(batchSize)
            .ToList();

    public void MarkTelemetrySynced(int id)
    {
        var e = _db.TelemetryEvents.Find(id);
        if (e is null)
            return;

        e.Synced = 1;
        _db.SaveChanges();
    }

    public bool IncrementTelemetryRetry(int id)
    {
        var e = _db.TelemetryEvents.Find(id);
        if (e is null)
            return false;

        e.RetryCount += 1;
        // A literal 5, separate from MaxRetries, marks the event dead. The return value tells the
        // caller whether the event has now been given up.
        if (e.RetryCount >= 5)
            e.Dead = 1;

        _db.SaveChanges();
        return e.Dead == 1;
    }

    public void TrimTelemetryOverflow(int cap)
    {
        // Only unsynced, non-dead events count toward the cap, and synced or dead rows are never
        // trimmed here.
        var total = _db.TelemetryEvents.Count(x => x.Synced == 0 && x.Dead == 0);
        if (total <= cap)
            return;

        // Example: 120 pending events with a cap of 100 remove the 20 with the earliest CreatedAt.
        var toDelete = _db.TelemetryEvents
            .Where(x => x.Synced == 0 && x.Dead == 0)
            .OrderBy(x => x.CreatedAt)
            .Take(total - cap)
            .ToList();

        _db.TelemetryEvents.RemoveRange(toDelete);
        _db.SaveChanges();
    }
}
