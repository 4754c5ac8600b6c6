using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// Lisans durumu, kullanım log'ları ve senkronizasyon yönetimi için repository sözleşmesi.
/// </summary>
public interface ILicenseRepository : IRepositoryMarker
{
    LicenseInfoEntity? GetLicenseInfo();
    void UpsertLicenseInfo(LicenseInfoEntity info);
    /// <summary>
    /// Stores a row with hashes and balances computed by the caller. DeductUse is the path that
    /// also changes the balance, all in one transaction.
    /// </summary>
    void AddUsageLog(int? testRecordId, string idempotencyKey, int balanceBefore, int balanceAfter, bool wasOffline, string consumedAt, string prevHash, string ownHash);
    string GetLastOwnHash();

    /// <summary>
    /// Atomik + idempotent düşüm — tek SQLite transaction'ı içinde:
    /// (1) test kaydı zaten düşülmüşse, bakiye yoksa ya da consumed beklenenden farklıysa hiçbir şey
    /// yazmadan (false, 0, 0, hata anahtarı) döner;
    /// (2) yoksa: consumed/balance/dirty + last_known_good_utc + HMAC güncellenir +
    /// zincirdeki son hash ile usage_log row'u eklenir; (true, balanceBefore, balanceAfter, null) döner.
    /// Bu metot çağrılırken zincir/HMAC güvenlik kontrolleri zaten app/domain katmanında
    /// yapılmıştır; burada SADECE atomik güncelleme.
    /// </summary>
    (bool ok, int balanceBefore, int balanceAfter, string? error) DeductUse(
        int? testRecordId,
        string idempotencyKey,
        bool wasOffline,
        string consumedAt,
        int expectedConsumedBefore,
        string newLastKnownGoodUtc,
        string deviceSerial,
        string newHmac);

    /// <summary>
    /// Rows returned here supply the ids later passed to MarkSynced.
    /// </summary>
    List<UsageLogEntity> ListUnsynced();
    void MarkSynced(IEnumerable<int> ids);
    /// <summary>
    /// testRecordId is nullable in both write paths, and this reports whether any stored row lacks
    /// one.
    /// </summary>
    bool HasUsageLogWithNullTestRecordId();
}
