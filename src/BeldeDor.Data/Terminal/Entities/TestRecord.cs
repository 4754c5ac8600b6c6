/*
 * Entity for one test in test_records: who ran it, the sample, product, producer and lot used,
 * status and timestamps, cloud sync fields, a PrevHash/OwnHash chain, reader fields (id, counter,
 * image hash, nonce, signature) and the details copied into the report (species, pet, hospital,
 * doctor, phone).
 */
namespace BeldeDor.Data.Terminal.Entities;

/// <summary>
/// Local test record (test_records). Times are UTC round-trip "O" strings.
/// </summary>
public class TestRecord
{
    /// <summary>completion_status values the repositories compare against.</summary>
    public static class Statuses
    {
        /// <summary>
        /// Only these two values are named here; "completed" comes from the database default that
        /// TerminalDbContext sets on CompletionStatus.
        /// </summary>
        public const string Pending = "pending";
        public const string Failed = "failed";
    }

    public int Id { get; set; }
    public int? UserId { get; set; }
    public string SampleId { get; set; } = "";
    public string? SampleInfo { get; set; }
    public string? RecipeId { get; set; }
    public string? ProductKey { get; set; }
    public string? Status { get; set; }
    public string? Remark { get; set; }
    public string? ErrorMessage { get; set; }
    public string? CreatedAt { get; set; }
    public string? CompletedAt { get; set; }
    public string? SyncedAt { get; set; }
    public string? CloudId { get; set; }
    public string? StripInsertTime { get; set; }
    public int? ProducerTenantId { get; set; }
    public string? ProducerName { get; set; }
    public int? ProductId { get; set; }
    public int? ProductVersionSeq { get; set; }
    public string? CalibrationVersion { get; set; }
    /// <summary>
    /// ICloudService.UploadRecordsBatchAsync returns its per-record results keyed by the own hash,
    /// so OwnHash is how an upload answer is matched back to a record.
    /// </summary>
    public string? PrevHash { get; set; }
    public string? OwnHash { get; set; }
    /// <summary>Left null on insert, the database default "completed" applies.</summary>
    public string CompletionStatus { get; set; } = null!;
    public string? ErrorKey { get; set; }
    public string? ReaderId { get; set; }
    public long? ReaderCounter { get; set; }
    public string? ImageHash { get; set; }
    public long? SeqNonce { get; set; }
    public string? ReaderSig { get; set; }
    public string? DetectionId { get; set; }
    public string? LotNo { get; set; }
    public string? Species { get; set; }
    public string? PetName { get; set; }
    public string? PetDescription { get; set; }
    public string? HospitalName { get; set; }
    public string? DoctorName { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// Int flag whose database default is 0, as configured in TerminalDbContext.
    /// </summary>
    public int UploadAbandoned { get; set; }
    public string? Barcode { get; set; }
}
