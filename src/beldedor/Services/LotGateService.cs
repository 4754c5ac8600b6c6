/*
 * Decides whether a reagent lot may be used for a single-step product. It combines the cached lot
 * card, a cloud pull when there is no cache or the offline allowance is used up, and a signature
 * check against the producer key ring. ResolveAsync gathers these facts into a LotGateInput, lets
 * LotGate.Evaluate decide, and rewrites the cache after a passing fresh pull. CountOfflineSuccess
 * follows a detection that ran on the cached card, and ErrorMessage turns an error key into text.
 */
namespace beldedor.Services;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldeDor.Core.Calibration;
using ReagentLotCacheEntity = BeldeDor.Data.Terminal.Entities.ReagentLotCacheEntity;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Security;
using Serilog;

/// 试剂批次校验集成层（单分词产品）：缓存 → 云端拉取刷新 → 离线凭据 → 本地验签。
public sealed class LotGateService
{
    private readonly IDatabaseService _database;
    private readonly ICloudService _cloud;
    private readonly ProducerKeyRing _keyRing;

    // 支持的检测类型白名单（与产品 algorithm_type 比对，忽略大小写）。
    private static readonly HashSet<string> _supportedDetectionTypes =
        new(StringComparer.OrdinalIgnoreCase) { "matrix_grid", "spot", "vica", "key" };

    public LotGateService(IDatabaseService database, ICloudService cloud, ProducerKeyRing keyRing)
    {
        _database = database;
        _cloud = cloud;
        _keyRing = keyRing;
    }

    /// <summary>
    /// True only when the type is non-blank, whitelisted and equal to the product's AlgorithmType,
    /// all ignoring case; "SPOT" against a "spot" product passes, while "spot" against a "vica"
    /// product or a null AlgorithmType fails.
    /// </summary>
    private static bool IsDetectionTypeSupported(string? detectionType, CachedProduct product) =>
        !string.IsNullOrWhiteSpace(detectionType)
        && _supportedDetectionTypes.Contains(detectionType)
        && string.Equals(detectionType, product.AlgorithmType ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Three-state result: true or false is the envelope verification outcome, and false also
    /// covers a missing payload, envelope, key ring or producer key. Null means the check was
    /// skipped because OV_DEV is exactly "1".
    /// </summary>
    private bool? VerifyLotSignature(string envelopeJson, LotEnvelopePayload? payload)
    {
        if (payload == null || string.IsNullOrEmpty(envelopeJson)) return false;

        if (_keyRing == null || !_keyRing.IsConfigured)
        {
            // 开发模式（OV_DEV=1）显式旁路，生产环境 fail-closed。
            if (Environment.GetEnvironmentVariable("OV_DEV") == "1")
            {
                Log.Warning("lot 验签:keyring 未配置,OV_DEV=1 旁路(仅 dev;生产须配 producer_key_ring_path)");
                return null;
            }
            Log.Warning("lot 验签:keyring 未配置,fail-closed(生产须配 producer_key_ring_path)");
            return false;
        }

        // The key is chosen by the producer id inside the payload, so the payload must be parsed
        // first; the key is disposed when the method exits.
        using var producerPublic = _keyRing.Get(payload.ProducerId);
        if (producerPublic == null)
        {
            if (Environment.GetEnvironmentVariable("OV_DEV") == "1")
            {
                Log.Warning("lot 验签:producer {Id} 公钥缺失,OV_DEV=1 旁路", payload.ProducerId);
                return null;
            }
            Log.Warning("lot 验签:producer {Id} 公钥缺失,fail-closed", payload.ProducerId);
            return false;
        }
        return EnvelopeSigner.Verify(envelopeJson, producerPublic).SignatureValid;
    }

    /// <summary>
    /// Either limit forces a refresh. With MaxOfflineUses 5, a count of 5 is already exceeded; with
    /// MaxOfflineDays 3, a first offline use 3.5 days ago is exceeded. An empty or unparsable
    /// FirstOfflineAt leaves only the count check.
    /// </summary>
    private static bool IsOfflineExceeded(ReagentLotCacheEntity lot)
    {
        if (lot.OfflineUses >= lot.MaxOfflineUses) return true;
        if (!string.IsNullOrEmpty(lot.FirstOfflineAt) &&
            DateTime.TryParse(lot.FirstOfflineAt, out var first))
        {
            if ((DateTime.UtcNow - first).TotalDays >= lot.MaxOfflineDays) return true;
        }
        return false;
    }

    /// <summary>
    /// Only these three keys mark the cloud as unreachable; any other failure key counts as a
    /// reachable cloud that answered with an error.
    /// </summary>
    private static bool IsOfflineCloudError(string errorKey) =>
        errorKey == "Cloud_Cause_Network" || errorKey == "Cloud_Cause_Timeout" ||
        errorKey == "Cloud_Cause_NotLoggedIn";

    /// <summary>解析批次可用性。单分词产品（envelope.Steps 为空）。</summary>
    public async Task<(LotGateResult Result, LotEnvelopePayload? Payload)> ResolveAsync(
        CachedProduct product, string lotNo)
    {
        // Null becomes empty and spaces are trimmed, so the cache lookup, the cloud request and
        // the stored LotNo all use the same value.
        lotNo = (lotNo ?? "").Trim();
        var input = new LotGateInput { FormatValid = LotGate.IsValidLotNo(lotNo) };
        if (!input.FormatValid)
        {
            return (LotGateResult.Fail("lot_format_invalid"), null);
        }

        var cached = _database.GetReagentLot(product.ProductKey, lotNo);
        LotEnvelopePayload? payload = null;
        LotPullResp? freshLot = null;

        // Cached facts are filled in first. A successful cloud pull overwrites payload, type and
        // signature, but after a failed pull they stay as read from the cache, so Evaluate still
        // sees them.
        if (cached != null)
        {
            input.HasCache = true;
            input.CacheStatus = cached.Status;
            input.OfflineUsesExceeded = IsOfflineExceeded(cached);
            payload = LotEnvelopePayload.Parse(
                EnvelopeSigner.ExtractPayload(cached.EnvelopeJson) ?? "");
            input.DetectionTypeSupported = IsDetectionTypeSupported(payload?.DetectionType, product);
            input.SignatureValid = VerifyLotSignature(cached.EnvelopeJson, payload);
        }

        // A cache that exists and is within its offline limits is used without contacting the
        // cloud.
        if (cached == null || input.OfflineUsesExceeded)
        {
            // 需要云端拉取（刷新或首次获取）
            input.CloudAttempted = true;
            var pulled = await _cloud.GetLotAsync(product.Id, lotNo);
            if (pulled.IsSuccess)
            {
                freshLot = pulled.Value;
                input.CloudReachable = true;
                input.CloudOutcome = CloudLotOutcome.Ok;
                payload = LotEnvelopePayload.Parse(
                    EnvelopeSigner.ExtractPayload(freshLot.Envelope) ?? "");
                input.DetectionTypeSupported =
                    IsDetectionTypeSupported(payload?.DetectionType, product);
                input.SignatureValid = VerifyLotSignature(freshLot.Envelope, payload);
            }
            else
            {
                // 网络 / 超时 / 未登录视为云端不可达（离线）
                input.CloudReachable = !IsOfflineCloudError(pulled.ErrorKey);
                // Not-found and recalled take precedence over reachability. For example,
                // Cloud_Cause_Timeout becomes Unreachable, while any unlisted key from a reachable
                // cloud becomes Other.
                input.CloudOutcome = pulled.ErrorKey switch
                {
                    "lot_not_found" => CloudLotOutcome.NotFound,
                    "lot_recalled" => CloudLotOutcome.Recalled,
                    _ when !input.CloudReachable => CloudLotOutcome.Unreachable,
                    _ => CloudLotOutcome.Other,
                };
            }
        }

        var evaluated = LotGate.Evaluate(input);
        // 放行且本次从云端拉取到新卡片时写入本地缓存
        var freshPulled = evaluated.FreshPulled;
        // Writing only on a pass keeps a rejected card out of the cache; resetting OfflineUses and
        // FirstOfflineAt restarts both offline limits from this pull.
        if (evaluated.CanProceed && freshPulled && freshLot != null)
        {
            _database.UpsertReagentLot(new ReagentLotCacheEntity
            {
                Id = freshLot.Id,
                ProductId = product.Id,
                ProductKey = product.ProductKey,
                LotNo = freshLot.LotNo,
                DetectionType = freshLot.DetectionType,
                EnvelopeJson = freshLot.Envelope,
                Status = freshLot.Status,
                MaxOfflineUses = freshLot.MaxOfflineUses,
                MaxOfflineDays = freshLot.MaxOfflineDays,
                // 刷新获取后离线计数重新开始
                OfflineUses = 0,
                FirstOfflineAt = "",
                SyncedAt = DateTime.UtcNow.ToString("O"),
            });
        }

        // A non-null payload is returned only when CanProceed is true.
        return (evaluated, evaluated.CanProceed ? payload : null);
    }

    /// <summary>离线（未从云端刷新）检测成功后递增批次离线使用计数。</summary>
    public void CountOfflineSuccess(CachedProduct product, string lotNo, bool lotFreshPulled)
    {
        // A run on a freshly pulled card uses none of the offline allowance. Failures are logged
        // and swallowed, so the detection result stands.
        if (lotFreshPulled) return;
        try
        {
            _database.IncrementReagentLotOfflineUses(product.ProductKey, (lotNo ?? "").Trim());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "lot 离线计数递增失败(不阻断检测)");
        }
    }

    /// <summary>把错误键映射为本地化提示文本。</summary>
    public static string ErrorMessage(string errorKey) => errorKey switch
    {
        "lot_format_invalid" => Messages.Lot_FormatInvalid,
        "lot_not_cached" => Messages.Lot_NotCached,
        "lot_not_found" => Messages.Lot_NotFound,
        "lot_recalled" => Messages.Lot_Recalled,
        "lot_offline_exceeded" => Messages.Lot_OfflineExceeded,
        "lot_forbidden" => Messages.Lot_Forbidden,
        "signature_invalid" => Messages.Lot_SignatureInvalid,
        "detection_type_unsupported" => Messages.Lot_DetectionTypeUnsupported,
        _ => Messages.Lot_UnknownError,
    };
}
