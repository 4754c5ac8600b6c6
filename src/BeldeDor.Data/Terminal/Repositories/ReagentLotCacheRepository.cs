using BeldeDor.Data.Terminal.Entities;
using Microsoft.EntityFrameworkCore;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// 시약 LOT 오프라인 캐시 CRUD 리포지터리.
/// 단말기 오프라인 시 시험 시작/완료를 LOT 단위로 카운트·차단·동기화하기 위한 로컬 저장.
/// </summary>
public class ReagentLotCacheRepository
{
    private readonly TerminalDbContext _db;

    public ReagentLotCacheRepository(TerminalDbContext db) => _db = db;

    /// <summary>
    /// 제품키 + LOT번호로 LOT 1건 조회 (없으면 null).
    /// </summary>
    public ReagentLotCacheEntity? Get(string productKey, string lotNo)
        => _db.ReagentLotCache.FirstOrDefault(x => x.ProductKey == productKey && x.LotNo == lotNo);

    /// <summary>
    /// 캐시된 모든 LOT 조회.
    /// </summary>
    public List<ReagentLotCacheEntity> ListAll()
        => _db.ReagentLotCache.ToList();

    /// <summary>
    /// 특정 제품의 캐시된 LOT 조회 (최신 동기화 순).
    /// </summary>
    public List<ReagentLotCacheEntity> ListByProduct(string productKey)
        => _db.ReagentLotCache
              .Where(x => x.ProductKey == productKey)
              .OrderByDescending(x => x.SyncedAt)
              .ToList();

    /// <summary>
    /// LOT 캐시 Upsert (ProductKey + LotNo가 동일하면 갱신, 아니면 신규).
    /// 기존 레코드가 있으면 그 PK를 유지한 채 값만 갱신.
    /// </summary>
    public void Upsert(ReagentLotCacheEntity entity)
    {
        var existing = _db.ReagentLotCache
                          .FirstOrDefault(x => x.ProductKey == entity.ProductKey && x.LotNo == entity.LotNo);

        if (existing == null)
        {
            _db.ReagentLotCache.Add(entity);
        }
        else
        {
            // Copying the tracked key first means SetValues leaves the primary key unchanged. The
            // caller's entity is modified in place.
            entity.Id = existing.Id;  // PK 보존
            _db.Entry(existing).CurrentValues.SetValues(entity);
        }

        _db.SaveChanges();
    }

    /// <summary>
    /// 오프라인 카운트 +1 (트랜잭션으로 감싸 경쟁 방지).
    /// 이번 호출로 증가된 값을 반환.
    /// </summary>
    public int IncrementOfflineUses(string productKey, string lotNo)
    {
        using var tx = _db.Database.BeginTransaction();
        var existing = _db.ReagentLotCache
                          .FirstOrDefault(x => x.ProductKey == productKey && x.LotNo == lotNo);
        if (existing == null)
        {
            // When the lot is not cached, nothing is written and 0 is returned. A call that finds
            // the lot returns the count after adding one, so on a reset lot the first call returns
            // 1.
            tx.Rollback();
            return 0;
        }
        existing.OfflineUses += 1;
        // Only the first increment after a reset records the time. For example, counts 1, 2 and 3
        // all keep the stamp from the call that produced 1.
        if (string.IsNullOrEmpty(existing.FirstOfflineAt))
            existing.FirstOfflineAt = DateTime.UtcNow.ToString("O");
        _db.SaveChanges();
        tx.Commit();
        return existing.OfflineUses;
    }

    /// <summary>
    /// 온라인 동기화 완료 후 오프라인 카운트 초기화.
    /// </summary>
    public void ResetOffline(string productKey, string lotNo)
    {
        var existing = _db.ReagentLotCache
                          .FirstOrDefault(x => x.ProductKey == productKey && x.LotNo == lotNo);
        if (existing == null) return;
        existing.OfflineUses = 0;
        // The field is cleared to empty so the next IncrementOfflineUses sees it as unset and
        // records a fresh first-use time.
        existing.FirstOfflineAt = "";
        existing.SyncedAt = DateTime.UtcNow.ToString("O");
        _db.SaveChanges();
    }

    /// <summary>
    /// LOT 회수(recalled) 처리 — 캐시 상태 즉시 변경.
    /// 동기화 전 단말기에서 회수된 LOT 사용 차단에 활용.
    /// </summary>
    public void MarkRecalled(int lotId)
    {
        // The lookup is by row Id, not by ProductKey and LotNo. An unknown Id is ignored without
        // error.
        var e = _db.ReagentLotCache.FirstOrDefault(x => x.Id == lotId);
        if (e == null) return;
        e.Status = "recalled";
        _db.SaveChanges();
    }
}
