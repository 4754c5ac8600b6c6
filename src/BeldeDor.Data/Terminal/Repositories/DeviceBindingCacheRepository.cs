/*
 * Keeps a single cached device binding row, always stored under Id 1. Get reads that row and
 * Upsert inserts or overwrites it.
 */
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

public class DeviceBindingCacheRepository
{
    private readonly TerminalDbContext _db;

    public DeviceBindingCacheRepository(TerminalDbContext db) => _db = db;

    public DeviceBindingCacheEntity? Get()
        => _db.DeviceBindingCache.FirstOrDefault(x => x.Id == 1);

    public void Upsert(DeviceBindingCacheEntity entity)
    {
        // This changes the caller's entity, so the values that are added or copied carry Id 1.
        entity.Id = 1;

        var existing = _db.DeviceBindingCache.FirstOrDefault(x => x.Id == 1);
        if (existing == null)
        {
            _db.DeviceBindingCache.Add(entity);
        }
        else
        {
            _db.Entry(existing).CurrentValues.SetValues(entity);
        }

        _db.SaveChanges();
    }
}
