/*
 * Read model for one test record row. It holds sample and product identity, hash-chain and reader
 * signature fields, a pet and clinic report snapshot, and two values filled in at query time. Two
 * computed properties turn the stored completion status and error fields into the text shown to
 * operators. Nothing in the class links or checks the hash or signature values; they are stored as
 * given.
 */
using beldedor.Resources;

namespace beldedor.Models;

/// <summary>检测记录（test_records 表的读模型）。OperatorName / HasAnalysis 由查询时填入。</summary>
public class TestRecord
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string SampleId { get; set; } = "";
    public string ProductKey { get; set; } = "";
    public string RecipeId { get; set; } = "";
    public string? Status { get; set; }
    public string? ErrorMessage { get; set; }
    public string CreatedAt { get; set; } = "";
    public string? CompletedAt { get; set; }
    public string? CloudId { get; set; }
    public string? ProducerName { get; set; }
    public int? ProductId { get; set; }
    public int? ProducerTenantId { get; set; }
    public int? ProductVersionSeq { get; set; }
    public string? CalibrationVersion { get; set; }
    public string? PrevHash { get; set; }
    public string? OwnHash { get; set; }
    /// <summary>"completed" / "cancelled" / "failed"（TestCompletionStatus.ToDbValue）。</summary>
    public string CompletionStatus { get; set; } = "completed";
    public string? ErrorKey { get; set; }
    public string? ReaderId { get; set; }
    public long? ReaderCounter { get; set; }
    public string? ImageHash { get; set; }
    public long? SeqNonce { get; set; }
    public string? ReaderSig { get; set; }
    public string? DetectionId { get; set; }
    public string? LotNo { get; set; }
    /// <summary>报告快照："dog" / "cat"。</summary>
    public string? Species { get; set; }
    public string? PetName { get; set; }
    public string? PetDescription { get; set; }
    public string? HospitalName { get; set; }
    public string? DoctorName { get; set; }
    public string? PhoneNumber { get; set; }
    public bool UploadAbandoned { get; set; }

    /// <summary>操作员（FullName ?? Username）。</summary>
    public string? OperatorName { get; set; }
    /// <summary>是否已有分析结果。</summary>
    public bool HasAnalysis { get; set; }

    /// <summary>
    /// Only "completed" and "cancelled" are matched. Any other value, including "failed" or an
    /// unexpected string, is shown as failed.
    /// </summary>
    public string StatusDisplay => CompletionStatus switch
    {
        "completed" => Common.Status_Completed,
        "cancelled" => Common.Status_Cancelled,
        _ => Common.Status_Failed,
    };

    /// <summary>
    /// Prefers the free-text message. When that is null or empty, the fixed ErrorKey is shown
    /// instead, and it may itself be null.
    /// </summary>
    public string? ErrorDisplay => string.IsNullOrEmpty(ErrorMessage) ? ErrorKey : ErrorMessage;
}
