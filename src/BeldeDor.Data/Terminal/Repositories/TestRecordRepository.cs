/*
 * Stores test records and their images, analysis results and concentration results through
 * TerminalDbContext, and saves each change at once with SaveChanges. Records form a hash chain:
 * creation reads the newest record's OwnHash as PrevHash and derives the new OwnHash from it, so
 * two concurrent creations would share one PrevHash. Most update methods look a record up by id
 * and do nothing when it is missing. Timestamps are stored as round-trip "O" UTC strings, and date
 * filters compare those strings with string.Compare, which relies on that format sorting in time
 * order. Sync helpers mark records and images as uploaded and find synced data that is old enough
 * to clean up.
 */
namespace BeldeDor.Data.Terminal.Repositories;

using Microsoft.EntityFrameworkCore;
using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

public class TestRecordRepository : ITestRecordRepository, IRepositoryMarker
{
    private readonly TerminalDbContext _db;
    public TestRecordRepository(TerminalDbContext db) => _db = db;

    /// <summary>
    /// Creates a pending record linked to the previous record's hash and returns its
    /// database-generated Id. Empty producerName, calibrationVersion, recipeId and lotNo are stored
    /// as null.
    /// </summary>
    public int CreateTestRecord(int userId, string sampleId, int productId, string productKey,
        int producerTenantId, string producerName, int productVersionSeq, string calibrationVersion,
        string recipeId, string? lotNo = null)
    {
        // The same createdAt string goes into both the hash and the row, so the stored value
        // matches what was hashed.
        var createdAt = DateTime.UtcNow.ToString("O");
        var prevHash = GetLastOwnHash() ?? ""; // genesis = ""
        // The hash inputs are prevHash, product id, recipe version, producer tenant, sample id and
        // createdAt; userId, productKey and lotNo are not among them.
        var ownHash = BeldeDor.Abstractions.Hashing.ChainHash.ComputeRecordOwnHash(
            prevHash, productId, productVersionSeq, producerTenantId, sampleId, createdAt);
        var r = new TestRecord
        {
            UserId = userId, SampleId = sampleId, ProductKey = productKey, RecipeId = string.IsNullOrEmpty(recipeId) ? null : recipeId,
            Status = "pending", CreatedAt = createdAt,
            ProducerTenantId = producerTenantId, ProducerName = string.IsNullOrEmpty(producerName) ? null : producerName,
            ProductId = productId, ProductVersionSeq = productVersionSeq,
            CalibrationVersion = string.IsNullOrEmpty(calibrationVersion) ? null : calibrationVersion,
            PrevHash = prevHash, OwnHash = ownHash,
            CompletionStatus = "pending", LotNo = string.IsNullOrEmpty(lotNo) ? null : lotNo,
        };
        _db.TestRecords.Add(r);
        _db.SaveChanges();
        // Id is read after SaveChanges, which fills in the generated key.
        return r.Id;
    }

    /// <summary>
    /// Unlike creation, this stores an empty lotNo as it is instead of turning it into null.
    /// </summary>
    public void UpdateLotNo(int recordId, string? lotNo)
    {
        var r = _db.TestRecords.Find(recordId);
        if (r is null) return;
        r.LotNo = lotNo;
        _db.SaveChanges();
    }

    /// <summary>
    /// Copies report details onto the record, turning each empty string into null.
    /// </summary>
    public void UpdateReportSnapshot(int recordId, string? species, string? petName, string? petDescription,
        string? hospitalName, string? doctorName, string? phoneNumber)
    {
        var r = _db.TestRecords.Find(recordId);
        if (r is null) return;
        r.Species = string.IsNullOrEmpty(species) ? null : species;
        r.PetName = string.IsNullOrEmpty(petName) ? null : petName;
        r.PetDescription = string.IsNullOrEmpty(petDescription) ? null : petDescription;
        r.HospitalName = string.IsNullOrEmpty(hospitalName) ? null : hospitalName;
        r.DoctorName = string.IsNullOrEmpty(doctorName) ? null : doctorName;
        r.PhoneNumber = string.IsNullOrEmpty(phoneNumber) ? null : phoneNumber;
        _db.SaveChanges();
    }

    public void UpdateBarcode(int recordId, string? barcode)
    {
        var r = _db.TestRecords.Find(recordId);
        if (r is null) return;
        r.Barcode = string.IsNullOrEmpty(barcode) ? null : barcode;
        _db.SaveChanges();
    }

    /// <summary>
    /// Returns the lowest-Id completed record with this barcode created between local midnight and
    /// localNow. Example: at 14:30 local time in UTC+9, the bounds run from 15:00 UTC on the
    /// previous day to 05:30 UTC today.
    /// </summary>
    public TestRecord? FindFirstCompletedByBarcodeToday(string barcode, DateTime localNow)
    {
        // Both bounds are formatted as "O" UTC strings like CreatedAt, so the string comparison
        // orders them by time.
        var utcStart = localNow.Date.ToUniversalTime().ToString("O");
        var utcEnd = localNow.ToUniversalTime().ToString("O");
        return _db.TestRecords
            .Where(r => r.Barcode == barcode && r.CompletionStatus == "completed"
                && string.Compare(r.CreatedAt, utcStart) >= 0 && string.Compare(r.CreatedAt, utcEnd) <= 0)
            .OrderBy(r => r.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks the newest record by Id, not by CreatedAt, and returns null on an empty table.
    /// </summary>
    public string? GetLastOwnHash() =>
        _db.TestRecords.OrderByDescending(r => r.Id).FirstOrDefault()?.OwnHash;

    /// <summary>
    /// Marks a record that was never uploaded as abandoned and removes its sync queue entries. It
    /// returns false when the record is missing or already has a CloudId, and true otherwise,
    /// including on repeat calls.
    /// </summary>
    public bool MarkUploadAbandoned(int recordId)
    {
        var r = _db.TestRecords.Find(recordId);
        if (r is null) return false;
        // 실이행된 전송은 유실 판정할 수 없으므로 보유(안전 쪽으로만 실패한다).
        if (!string.IsNullOrEmpty(r.CloudId)) return false;
        if (r.UploadAbandoned != 0) return true; // 멱등
        r.UploadAbandoned = 1;
        // Every queue entry for this record is removed in the same save as the flag.
        var open = _db.SyncQueue.Where(s => s.RecordId == recordId).ToList();
        _db.SyncQueue.RemoveRange(open);
        _db.SaveChanges();
        return true;
    }

    /// <summary>
    /// Image rows start unsynced, with capture time set to UTC now, until MarkImageSynced sets
    /// Synced to 1.
    /// </summary>
    public void AddImage(int recordId, string filename, string filePath, string imageType, int stepNumber, long fileSize)
    {
        _db.Images.Add(new TestRecordImage
        {
            TestRecordId = recordId, Filename = filename, FilePath = filePath,
            CaptureTime = DateTime.UtcNow.ToString("O"), ImageType = imageType, StepNumber = stepNumber,
            FileSize = fileSize, Synced = 0,
        });
        _db.SaveChanges();
    }

    /// <summary>
    /// Sets the final status and error key and stamps CompletedAt with UTC now. A status of
    /// "completed" makes the record visible to the barcode lookup and to the usage-log queries.
    /// </summary>
    public void CompleteTestRecord(int recordId, string completionStatus, string? errorKey)
    {
        var r = _db.TestRecords.Find(recordId);
        if (r is null) return;
        r.CompletionStatus = completionStatus;
        r.ErrorKey = errorKey;
        r.CompletedAt = DateTime.UtcNow.ToString("O");
        _db.SaveChanges();
    }

    /// <summary>
    /// Returns records newest first by Id, capped at limit.
    /// </summary>
    public List<TestRecord> ListRecent(int limit) =>
        _db.TestRecords.OrderByDescending(r => r.Id).Take(limit).ToList();

    public TestRecordImage? FindImage(int imageId) => _db.Images.Find(imageId);

    /// <summary>
    /// Sets Synced to 1 even when cloudUrl is null.
    /// </summary>
    public void MarkImageSynced(int imageId, string? cloudUrl)
    {
        var i = _db.Images.Find(imageId);
        if (i is null) return;
        i.CloudUrl = cloudUrl;
        i.Synced = 1;
        _db.SaveChanges();
    }

    /// <summary>
    /// Setting CloudId makes MarkUploadAbandoned refuse this record, and a non-null SyncedAt makes
    /// its images eligible for ListExpiredImages.
    /// </summary>
    public void MarkRecordSynced(int recordId, string cloudId)
    {
        var r = _db.TestRecords.Find(recordId);
        if (r is null) return;
        r.CloudId = cloudId;
        r.SyncedAt = DateTime.UtcNow.ToString("O");
        _db.SaveChanges();
    }

    /// <summary>
    /// Images are ordered by capture step.
    /// </summary>
    public List<TestRecordImage> ListImagesForRecord(int recordId) =>
        _db.Images.Where(i => i.TestRecordId == recordId).OrderBy(i => i.StepNumber).ToList();

    /// <summary>
    /// Returns images of synced records that fall outside the keepRecords newest by CreatedAt or
    /// were created more than keepDays ago. Example: with keepRecords 100 and keepDays 30, a synced
    /// record ranked 50th but 40 days old is expired, while an unsynced record never is.
    /// </summary>
    public List<TestRecordImage> ListExpiredImages(int keepRecords, int keepDays)
    {
        var cutoff = DateTime.UtcNow.AddDays(-keepDays).ToString("O");
        // Ids of the newest keepRecords records, whatever their sync state, are loaded first and
        // then used in the next query's Contains.
        var recentRecordIds = _db.TestRecords.OrderByDescending(r => r.CreatedAt).Take(keepRecords).Select(r => r.Id).ToList();
        var expiredRecordIds = _db.TestRecords
            .Where(r => r.SyncedAt != null && (!recentRecordIds.Contains(r.Id) || (r.CreatedAt != null && string.Compare(r.CreatedAt, cutoff) < 0)))
            .Select(r => r.Id).ToList();
        // Images without a TestRecordId are never returned.
        return _db.Images.Where(i => i.TestRecordId.HasValue && expiredRecordIds.Contains(i.TestRecordId!.Value)).ToList();
    }

    /// <summary>
    /// Appends a row on each call, so earlier analyses for the record remain.
    /// </summary>
    public void SaveAnalysisResult(int recordId, string imagePath, int numDots, string? dotsJson,
        int processingTimeMs, int success, string? errorMessage)
    {
        _db.AnalysisResults.Add(new AnalysisResultEntity
        {
            TestRecordId = recordId, ImagePath = imagePath, NumDotsDetected = numDots,
            DotsJson = dotsJson, ProcessingTimeMs = processingTimeMs, Success = success,
            ErrorMessage = errorMessage, AnalyzedAt = DateTime.UtcNow.ToString("O"),
        });
        _db.SaveChanges();
    }

    /// <summary>
    /// Returns the latest row by Id, whether or not it succeeded.
    /// </summary>
    public AnalysisResultEntity? GetLatestAnalysis(int recordId) =>
        _db.AnalysisResults.Where(a => a.TestRecordId == recordId)
            .OrderByDescending(a => a.Id).FirstOrDefault();

    public bool HasAnalysisResult(int recordId) =>
        _db.AnalysisResults.Any(a => a.TestRecordId == recordId && a.Success == 1);

    /// <summary>
    /// Sets each result's TestRecordId to recordId before adding, replacing any value it had.
    /// </summary>
    public void AddConcentrationResults(int recordId, IEnumerable<ConcentrationResultEntity> results)
    {
        foreach (var r in results) r.TestRecordId = recordId;
        _db.ConcentrationResults.AddRange(results);
        _db.SaveChanges();
    }

    public List<ConcentrationResultEntity> ListConcentrationResults(int recordId) =>
        _db.ConcentrationResults.Where(c => c.TestRecordId == recordId).ToList();

    /// <summary>
    /// Batch variant that groups results per record id. Ids with no results are left out of the
    /// dictionary, and an empty array returns an empty dictionary without querying.
    /// </summary>
    public Dictionary<int, List<ConcentrationResultEntity>> ListConcentrationResults(int[] recordIds)
    {
        if (recordIds.Length == 0) return new Dictionary<int, List<ConcentrationResultEntity>>();
        // Grouping runs in memory after AsEnumerable, so only the Contains filter runs in the
        // database.
        return _db.ConcentrationResults
            .Where(c => recordIds.Contains(c.TestRecordId))
            .AsEnumerable()
            .GroupBy(c => c.TestRecordId)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    public TestRecord? FindTestRecord(int recordId) => _db.TestRecords.Find(recordId);

    /// <summary>
    /// Overwrites all five reader fields, including with nulls.
    /// </summary>
    public void UpdateReaderFields(int recordId, string? readerId, long? readerCounter,
        string? imageHash, long? seqNonce, string? readerSig)
    {
        var r = _db.TestRecords.Find(recordId);
        if (r is null) return;
        r.ReaderId = readerId;
        r.ReaderCounter = readerCounter;
        r.ImageHash = imageHash;
        r.SeqNonce = seqNonce;
        r.ReaderSig = readerSig;
        _db.SaveChanges();
    }

    public void UpdateDetectionId(int recordId, string? detectionId)
    {
        var r = _db.TestRecords.Find(recordId);
        if (r is null) return;
        r.DetectionId = detectionId;
        _db.SaveChanges();
    }

    /// <summary>
    /// Lists failed records plus pending or status-less ones not yet synced, newest CreatedAt
    /// first, each with the operator's FullName, or null when no user matches. The left join keeps
    /// records whose UserId is null or unknown.
    /// </summary>
    public List<(TestRecord Record, string? OperatorName)> ListIncompleteWithOperator(int limit)
    {
        var rows = (from r in _db.TestRecords
                    where r.CompletionStatus == TestRecord.Statuses.Failed
                       || ((r.CompletionStatus == null || r.CompletionStatus == TestRecord.Statuses.Pending)
                           && r.SyncedAt == null)
                    join u in _db.Users on r.UserId equals (int?)u.Id into users
                    from u in users.DefaultIfEmpty()
                    orderby r.CreatedAt descending
                    select new { Record = r, OperatorName = u != null ? u.FullName : (string?)null })
            .Take(limit)
            .ToList();
        // Tuple literals are not allowed in a query expression tree, so rows are projected to an
        // anonymous type and turned into tuples after ToList.
        return rows.Select(x => (x.Record, x.OperatorName)).ToList();
    }

    /// <summary>
    /// Newest first; operator is FullName, else Username, "" when the user is gone.
    /// </summary>
    public List<(TestRecord Record, string OperatorName)> ListRecentWithOperator(int limit) =>
        WithOperator(_db.TestRecords.OrderByDescending(r => r.Id).Take(limit));

    /// <summary>
    /// FindCompletedRecordIdsWithoutUsageLog's rows with their operator (as above), oldest first.
    /// </summary>
    public List<(TestRecord Record, string LicenseKey)> ListCompletedWithoutUsageLogWithOperator() =>
        WithOperator(_db.TestRecords.Where(r => r.CompletionStatus == "completed" && !_db.UsageLogs.Any(l => l.TestRecordId == r.Id))
            .OrderBy(r => r.Id));

    /// <summary>
    /// Shared by both operator listings, this takes ordering and limits from the caller's query,
    /// and its left join keeps records that have no matching user.
    /// </summary>
    private List<(TestRecord, string)> WithOperator(IQueryable<TestRecord> records)
    {
        var rows = (from r in records
                    join u in _db.Users on r.UserId equals (int?)u.Id into users
                    from u in users.DefaultIfEmpty()
                    select new { Record = r, OperatorName = u != null ? (u.FullName ?? u.Username) : "" })
            .ToList();
        return rows.Select(x => (x.Record, x.OperatorName)).ToList();
    }

    /// <summary>
    /// Returns the ids of completed records that no usage log row points at, in no set order.
    /// </summary>
    public List<int> FindCompletedRecordIdsWithoutUsageLog() =>
        _db.TestRecords.Where(r => r.CompletionStatus == "completed")
            .Where(r => !_db.UsageLogs.Any(u => u.TestRecordId == r.Id))
            .Select(r => r.Id).ToList();
}
