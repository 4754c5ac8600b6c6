using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// Cached ürün kataloğuna erişim — cache_product + (kalibrasyon) cache_calibration tabloları.
/// </summary>
public interface IProductRepository : IRepositoryMarker
{
    void Upsert(CachedProduct product);
    List<CachedProduct> ListAll();
    CachedProduct? FindById(int productId);
    /// <summary>
    /// Same signature as ICalibrationRepository.GetVersionSeq, since cache_calibration is reached
    /// through both.
    /// </summary>
    int? GetVersionSeq(string productKey);
}
