using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// Test kaydı + görsel + sync işlemlerine erişimi soyutlayan repository sözleşmesi.
/// </summary>
public interface ITestRecordRepository : IRepositoryMarker
{
    /// <summary>
    /// Returns the new record id that every recordId parameter below expects. Reader proof,
    /// detection id, barcode and report fields are written later through their own Update methods.
    /// </summary>
    int CreateTestRecord(int userId, string sampleId, int productId,
        string productKey, int producerTenantId, string producerName,
        int productVersionSeq, string calibrationVersion, string recipeId,
        string? lotNo = null);

    void AddImage(int recordId, string filename, string filePath,
        string imageType, int stepNumber, long fileSize);

    /// <summary>
    /// Cancelled completions are left out of the barcode dedupe lookup further down.
    /// </summary>
    void CompleteTestRecord(int recordId, string completionStatus, string? errorKey);

    string GetLastOwnHash();

    List<TestRecord> ListRecent(int limit);
    List<(TestRecord Record, string OperatorName)> ListRecentWithOperator(int limit);
    TestRecordImage? FindImage(int imageId);
    /// <summary>
    /// cloudUrl is stored per image, while MarkRecordSynced stores the record's cloudId separately.
    /// </summary>
    void MarkImageSynced(int imageId, string cloudUrl);
    void MarkRecordSynced(int recordId, string cloudId);
    List<TestRecordImage> ListImagesForRecord(int recordId);

    /// <paramref name="keepRecords"/>'tan eski ve <paramref name="keepDays"/>'dan eski
    /// kayıtların görsellerini TÜM kullanıcılar arasında aday olarak döner.
    List<TestRecordImage> ListExpiredImages(int keepRecords, int keepDays);

    /// <summary>
    /// success is an int, not a bool, and errorMessage may be null.
    /// </summary>
    void SaveAnalysisResult(int recordId, string imagePath, int numDots,
        string dotsJson, int processingTimeMs, int success, string? errorMessage);
    /// <summary>
    /// Latest implies that a record can hold more than one analysis row, and HasAnalysisResult
    /// checks for any.
    /// </summary>
    AnalysisResultEntity? GetLatestAnalysis(int recordId);
    bool HasAnalysisResult(int recordId);

    void AddConcentrationResults(int recordId, IEnumerable<ConcentrationResultEntity> results);
    /// <summary>
    /// Single-record form. The array overload leaves out records with no results instead of mapping
    /// them to an empty list.
    /// </summary>
    List<ConcentrationResultEntity> ListConcentrationResults(int recordId);

    /// <summary>
    /// Birden fazla test kaydının konsantrasyon sonuçlarını tek SQL'de toplu getirir.
    /// Keys: recordId, Value: Concentration list (boş üyelik varsa o record için entry yok).
    /// </summary>
    Dictionary<int, List<ConcentrationResultEntity>> ListConcentrationResults(int[] recordIds);

    /// <summary>
    /// Tamamlanmış olup usage_log'u OLMAYAN kayıtları listeler. Açılışta
    /// onarıma alınan kayıtlara domain lisans hiza kontrolüyle bakılır.
    /// Keys: (record, lotNo ?? kullanıcının ürün lisans anahtarı).
    /// </summary>
    List<int> FindCompletedRecordIdsWithoutUsageLog();
    /// <summary>
    /// Operator-joined form of the repair query above, and LicenseKey follows the lotNo fallback
    /// described there.
    /// </summary>
    List<(TestRecord Record, string LicenseKey)> ListCompletedWithoutUsageLogWithOperator();

    /// <summary>
    /// Test kaydı nesnesi FK leaf ilişki blokları için (analysis_results,
    /// concentration_results, recipe_snapshot, user) gerekli.
    /// Görsel/kalibrasyon/lisans bloklarından AYRI kalır — caller ownership pattern.
    /// </summary>
    TestRecord? FindTestRecord(int recordId);

    /// <summary>
    /// Reader kanıt zinciri alanlarını tek UPDATE ile günceller —
    /// CreateTestRecord imzasına DOKUNMADAN eklemeli yol.
    /// </summary>
    void UpdateReaderFields(int recordId, string? readerId, long? readerCounter,
        string? imageHash, long? seqNonce, string? readerSig);

    /// <summary>
    /// Yerel detection kanıtını opak bağlama anahtarıyla yazar — sunucu detection
    /// upsert anahtarıyla aynı (detectionId).
    /// </summary>
    void UpdateDetectionId(int recordId, string detectionId);

    /// <summary>
    /// Test kaydının lot numarasını sonradan günceller (sonuç ekranından düzenleme) —
    /// pet_health_tests.lot_number (lot tutarlılık kuralında zaten kullanılır).
    /// Yetki/audit çağıran katmandadır (AppStateService.UpdateTestLotNoAsync).
    /// </summary>
    void UpdateLotNo(int recordId, string? lotNo);

    /// <summary>
    /// Sonuç ekranının hayvan/sahip alanları için sonradan düzenlenebilir görünüm
    /// yazımı (UpdateLotNo ile aynı desen; yetki çağıran katmandadır —
    /// AppStateService.UpdateReportSnapshotAsync).
    /// </summary>
    void UpdateReportSnapshot(int recordId, string? species, string? petName,
        string? petDescription, string? hospitalName, string? doctorName, string? phoneNumber);

    /// <summary>
    /// Atomik "bu yüklemeyi artık deneme" işareti — yalnız id alır; bir satır
    /// etkilendiyse true döner (çağıran commit'i bunun üstüne koşullar).
    /// </summary>
    bool MarkUploadAbandoned(int recordId);

    /// <summary>
    /// Çözülen barkodu kayıt satırına yazar (sonuç ekranı/aktarma bunu okur).
    /// Sonradan düzenlenebilir (UpdateLotNo deseni) — yetki çağıran katmandadır.
    /// </summary>
    void UpdateBarcode(int recordId, string barcode);

    /// <summary>
    /// Barkod dedupe: aynı gün (yerel takvim) aynı çözülmüş barkod 2. kez ölçülürse
    /// mevcut kayıt döner; "bugün" dilimi repo içinde localNow'dan yerel gün
    /// sınırları olarak türetilir. Cancelled ölçümler dedupe setine girmez.
    /// </summary>
    TestRecord? FindFirstCompletedByBarcodeToday(string barcode, DateTime localNow);
}
