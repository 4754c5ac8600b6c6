namespace beldedor.Models;

/// <summary>
/// Result of a camera capture: JPEG bytes (null on failure), reader signing data,
/// detection linkage and an optional error key.
/// </summary>
public record CaptureResult(
    byte[]? Jpeg,
    string? ReaderId,
    long? ReaderCounter,
    string? ImageHash,
    long? SeqNonce,
    string? ReaderSig,
    string? DetectionId,
    bool? NewDetection,
    int? ShotIndex,
    string? ErrorKey = null);
