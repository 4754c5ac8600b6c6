/*
 * Decides whether a lot may be used for a detection run, from facts the caller has already
 * gathered. These cover format validity, local cache state, the cloud lookup outcome,
 * detection-type support, signature validity and whether offline uses are exceeded. Evaluate is a
 * pure function from LotGateInput to LotGateResult that returns a fixed error key for the first
 * failing check. Without a cache the lot needs a reachable cloud lookup. With a cache it proceeds
 * without the cloud unless it is recalled, unsupported or badly signed, or offline uses are
 * exceeded, which again requires a reachable cloud.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace beldedor.Services;

/// <summary>
/// Plain mutable fields filled by the caller; unset fields keep their defaults, so an unfilled
/// input reads as invalid format and fails first.
/// </summary>
public sealed class LotGateInput
{
    public bool FormatValid;
    public bool HasCache;
    public string? CacheStatus;
    public bool CloudAttempted;    // 尝试过云端（调用方在 offline_uses 超限 OR 无 cache 时为真）
    public bool CloudReachable;    // FetchAsync 返回 != null
    public CloudLotOutcome CloudOutcome;
    public bool DetectionTypeSupported;
    public bool? SignatureValid;   // null 表示 D1 未含该 lot（待验证，放行 + 不标 verified）
    public bool OfflineUsesExceeded;
}

/// <summary>
/// ErrorKey is set only by Fail; FreshPulled is true only for the cloud-backed proceed paths.
/// </summary>
public sealed class LotGateResult
{
    public bool CanProceed { get; init; }
    public string? ErrorKey { get; init; }
    public bool FreshPulled { get; init; }

    public static LotGateResult Proceed(bool fresh) => new() { CanProceed = true, FreshPulled = fresh };
    public static LotGateResult Fail(string key) => new() { CanProceed = false, ErrorKey = key };
}

internal static class LotGate
{
    public const string ErrFormatInvalid = "lot_format_invalid";
    public const string ErrNotCached = "lot_not_cached";
    public const string ErrNotFound = "lot_not_found";
    public const string ErrRecalled = "lot_recalled";
    public const string ErrOfflineExceeded = "lot_offline_exceeded";
    public const string ErrForbidden = "lot_forbidden";
    public const string ErrSignatureInvalid = "signature_invalid";
    public const string ErrDetectionTypeUnsupported = "detection_type_unsupported";

    // 格式校验（LotManagementPanel.lotNoRegex 同款安全）
    private static readonly Regex _lotNoRegex = new(@"^LOT-\d{8}-\d{3}$", RegexOptions.Compiled);
    /// <summary>
    /// The pattern checks the shape and TryParseExact checks that the eight digits after "LOT-"
    /// (indices 4 to 11) form a real date, so digits with 13 in the month position match the
    /// pattern but fail.
    /// </summary>
    public static bool IsValidLotNo(string? lotNo) =>
        !string.IsNullOrWhiteSpace(lotNo)
        && _lotNoRegex.IsMatch(lotNo)
        && DateTime.TryParseExact(lotNo[4..12], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    // 7 分支 gating 求值（纯决策，输出化）。调用方（VisionControlPanel.PrepareStartAsync）负责
    // 取证（Step1 云端批取 → 刷新 snapshot；Step2 TrySync → 刷新 offlineUsesExceeded）后传入。
    public static LotGateResult Evaluate(LotGateInput i)
    {
        // Format is checked before anything else, so an invalid number never reaches cache or
        // cloud facts.
        if (!i.FormatValid) return LotGateResult.Fail(ErrFormatInvalid);

        if (!i.HasCache)
        {
            // 无正向缓存：必须 cloud 授权 fresh pull。offline_uses_exceeded 不改变此分支入口条件
            // （调用方负责保证云端不可达时 CloudAttempted=true）
            if (!i.CloudAttempted || !i.CloudReachable) return LotGateResult.Fail(ErrNotCached);
            // Reached only with a reachable cloud; the cloud outcome is judged before type support
            // and signature.
            if (i.CloudOutcome == CloudLotOutcome.NotFound) return LotGateResult.Fail(ErrNotFound);
            if (i.CloudOutcome == CloudLotOutcome.Recalled) return LotGateResult.Fail(ErrRecalled);
            if (i.CloudOutcome == CloudLotOutcome.Forbidden) return LotGateResult.Fail(ErrForbidden);
            if (!i.DetectionTypeSupported) return LotGateResult.Fail(ErrDetectionTypeUnsupported);
            // Only an explicit false fails; null proceeds.
            if (i.SignatureValid == false) return LotGateResult.Fail(ErrSignatureInvalid);
            return LotGateResult.Proceed(fresh: true);
        }

        // 有正向缓存：recalled 本地软拦截（不受 offline_uses 约束）
        if (i.CacheStatus == "recalled") return LotGateResult.Fail(ErrRecalled);
        // Reached when CacheStatus is anything other than exactly "recalled", null included. Type
        // and signature are checked before the offline rule, so these failures win even when
        // offline uses are exceeded.
        if (!i.DetectionTypeSupported) return LotGateResult.Fail(ErrDetectionTypeUnsupported);
        if (i.SignatureValid == false) return LotGateResult.Fail(ErrSignatureInvalid);

        // Over the offline limit, a cached lot without a reachable cloud fails as
        // lot_offline_exceeded rather than lot_not_cached. The cloud outcomes are tested with
        // Recalled before NotFound, and below this block a cached lot within the limit proceeds
        // with FreshPulled false.
        if (i.OfflineUsesExceeded)
        {
            // 在线续验（Step1 已按 offline_uses 决策刷新 cache；fresh 不实际使用，仅记录取证）
            if (!i.CloudAttempted || !i.CloudReachable) return LotGateResult.Fail(ErrOfflineExceeded);
            if (i.CloudOutcome == CloudLotOutcome.Recalled) return LotGateResult.Fail(ErrRecalled);
            if (i.CloudOutcome == CloudLotOutcome.NotFound) return LotGateResult.Fail(ErrNotFound);
            if (i.CloudOutcome == CloudLotOutcome.Forbidden) return LotGateResult.Fail(ErrForbidden);
            return LotGateResult.Proceed(fresh: true);
        }

        // 正常续用：零云端
        return LotGateResult.Proceed(fresh: false);
    }
}
