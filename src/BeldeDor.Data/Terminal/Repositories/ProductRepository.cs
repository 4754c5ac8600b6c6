using BeldeDor.Data.Terminal.Entities;
using BeldeDor.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// 캐시된 제품 데이터 CRUD 리포지터리.
/// 단말기 오프라인 캐시 — 동기화된 데이터를 SQLite에 저장.
/// </summary>
public class ProductRepository : IProductRepository, IRepositoryMarker
{
    private readonly TerminalDbContext _db;

    public ProductRepository(TerminalDbContext db) => _db = db;

    /// <summary>
    /// 특정 product_key의 최신 version_seq 조회 (캐시에 없으면 null).
    /// </summary>
    public int? GetVersionSeq(string productKey)
    {
        // The largest Id counts as the latest row. The nullable cast makes an uncached key return
        // null instead of 0.
        return _db.Products
            .Where(p => p.ProductKey == productKey)
            .OrderByDescending(p => p.Id)
            .Select(p => (int?)p.VersionSeq)
            .FirstOrDefault();
    }

    /// <summary>
    /// 제품 캐시 Upsert.
    /// 서버의 제품 ID(int PK)와 로컬 SQLite ID를 동일하게 사용.
    /// 같은 ProductKey가 다른 ID로 이미 캐시된 경우, 기존 레코드를 교체해 ID 충돌 방지.
    /// </summary>
    public void Upsert(CachedProduct product)
    {
        // The time is stamped before branching, so every path stores it, including the replacing
        // insert.
        product.SyncedAt = DateTime.UtcNow.ToString("O");

        var byKey = _db.Products.FirstOrDefault(p => p.ProductKey == product.ProductKey);

        if (byKey == null)
        {
            // 새 제품 — 서버 ID 그대로 사용
            _db.Products.Add(product);
            _db.SaveChanges();
            return;
        }

        if (byKey.Id == product.Id)
        {
            // 동일 ID — 업데이트
            _db.Entry(byKey).CurrentValues.SetValues(product);
            _db.SaveChanges();
            return;
        }

        // 같은 ProductKey의 ID가 변경됨 → 기존 레코드 삭제 후 새 ID로 삽입
        using var tx = _db.Database.BeginTransaction();
        // The old row is removed and saved before the insert, so the ProductKey is free when the
        // new server ID is added. The transaction keeps both steps or neither.
        _db.Products.Remove(byKey);
        _db.SaveChanges();
        _db.Products.Add(product);
        _db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// 전체 캐시된 제품 목록 반환.
    /// </summary>
    public List<CachedProduct> ListAll()
    {
        return _db.Products
            .OrderBy(p => p.ProducerName)
            .ThenBy(p => p.ProductName)
            .ToList();
    }

    /// <summary>
    /// ID로 캐시된 제품 조회.
    /// </summary>
    public CachedProduct? FindById(int productId)
    {
        return _db.Products.Find(productId);
    }
}
