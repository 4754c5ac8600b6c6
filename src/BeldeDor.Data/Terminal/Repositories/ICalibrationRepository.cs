using BeldeDor.Abstractions;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// Uygulanmış kalibrasyonun (yapıcı .ovcal profili) kalıcı deposu — cache_calibration tablosu.
/// </summary>
public interface ICalibrationRepository : IRepositoryMarker
{
    /// <summary>
    /// Bir ürün için verilen (yapıcı üretimi .ovcal) kalibrasyon profilini upsert eder.
    /// </summary>
    void SaveProfile(string productKey, string ovcalJson, string algorithm,
        string? calibrationId = null, int? versionSeq = null,
        string? producerName = null, int? producerId = null);

    /// <summary>
    /// Bir ürün için saklı kalibrasyon profilinin orijinal .ovcal JSON'unu döner (yoksa null).
    /// </summary>
    string? GetProfileJson(string productKey);

    /// <summary>
    /// Saklı kalibrasyon profilinin sürüm numarasını döner (yoksa null).
    /// </summary>
    int? GetVersionSeq(string productKey);
}
