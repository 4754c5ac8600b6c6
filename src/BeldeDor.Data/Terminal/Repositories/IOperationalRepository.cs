using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// Operasyonel tablolar: config, sync_queue, devices, telemetry_events.
/// </summary>
public interface IOperationalRepository : IRepositoryMarker
{
    /// <summary>
    /// Returns null when nothing is stored under the key.
    /// </summary>
    string? GetConfig(string key);
    void SetConfig(string key, string value);

    /// Kaydı sync_queue'ya ekler.
    void EnqueueSync(int recordId, string action);

    /// Ham satırı döner (kuyruğu yönetmek için, repository ham veriyi alır).
    /// Domain'e log basım abstraction'ı yok; raw row döndürülüp domain'de log'lanır.
    List<(int Id, int RecordId, string Action)> ListPendingSync();

    /// <summary>
    /// status is free text. EnsureSyncEnqueued's comment refers to the pending and dead states.
    /// </summary>
    void UpdateSyncStatus(int queueId, string status);
    void RemoveSync(int queueId);

    /// Henüz senkronize edilmemiş kayıtların id'leri.
    List<int> ListUnsyncedTerminalRecordIds();

    /// Manuel retry: dead olsa bile pending'e al (yeni deneme hakkı).
    bool EnsureSyncEnqueued(int recordId, string action, bool reviveDead);

    void SaveDevice(string name, string ip, int port);
    List<Device> ListRecentDevices(int limit);

    void EnqueueTelemetry(TelemetryEventEntity e);
    /// <summary>
    /// batchSize caps the rows returned, and each id is then passed to MarkTelemetrySynced or
    /// IncrementTelemetryRetry.
    /// </summary>
    List<TelemetryEventEntity> GetPendingTelemetry(int batchSize);
    void MarkTelemetrySynced(int id);
    void TrimTelemetryOverflow(int cap);
    bool IncrementTelemetryRetry(int id);
}
