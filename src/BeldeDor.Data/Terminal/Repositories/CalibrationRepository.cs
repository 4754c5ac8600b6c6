/*
 * Keeps one calibration profile per product key and reads back the parameters JSON and version
 * sequence of the active one. SaveProfile inserts or replaces a row and marks it active in both
 * cases, and the readers only see rows whose IsActive is 1.
 */
using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

public class CalibrationRepository : ICalibrationRepository, IRepositoryMarker
{
    private readonly TerminalDbContext _db;

    public CalibrationRepository(TerminalDbContext db) => _db = db;

    public void SaveProfile(string productKey, string ovcalJson, string algorithm,
        string? calibrationId = null, int? versionSeq = null,
        string? producerName = null, int? producerId = null)
    {
        // The lookup ignores IsActive, so an inactive row for the key is reused and reactivated
        // rather than duplicated.
        var existing = _db.CalibrationProfiles.FirstOrDefault(p => p.ProductKey == productKey);
        if (existing is null)
        {
            _db.CalibrationProfiles.Add(new CalibrationProfileEntity
            {
                ProductKey = productKey,
                Algorithm = algorithm ?? "",
                ParametersJson = ovcalJson,
                IsActive = 1,
                CalibrationId = calibrationId,
                VersionSeq = versionSeq,
                ProducerName = producerName,
                ProducerId = producerId,
                ImportedAt = DateTime.UtcNow.ToString("O"),
            });
        }
        else
        {
            // Every field is overwritten, nulls included, so leaving out calibrationId or
            // versionSeq on a resave clears the stored values.
            existing.Algorithm = algorithm ?? "";
            existing.ParametersJson = ovcalJson;
            existing.IsActive = 1;
            existing.ImportedAt = DateTime.UtcNow.ToString("O");
            existing.CalibrationId = calibrationId;
            existing.VersionSeq = versionSeq;
            existing.ProducerName = producerName;
            existing.ProducerId = producerId;
        }
        _db.SaveChanges();
    }

    public string? GetProfileJson(string productKey)
    {
        return _db.CalibrationProfiles
            .Where(p => p.ProductKey == productKey && p.IsActive == 1)
            .Select(p => p.ParametersJson)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns null both when no active profile exists and when the active profile has no
    /// VersionSeq, and callers cannot tell these apart from the result.
    /// </summary>
    public int? GetVersionSeq(string productKey)
    {
        return _db.CalibrationProfiles
            .Where(p => p.ProductKey == productKey && p.IsActive == 1)
            .Select(p => p.VersionSeq)
            .FirstOrDefault();
    }
}
