/*
 * Imports signed .ovcal calibrations from a file or a JSON string and verifies them with an RSA
 * key. The key comes from a producer keyring when one is configured, otherwise from a single
 * pinned key file. Expired calibrations are rejected; valid ones are stored through
 * IDatabaseService and cached per product key. CalculateConcentration turns a signal into a
 * concentration through the cached fitter. It loads the profile from the database on first use and
 * re-checks expiry before every computation. ComputeForAnalysis uses no calibration data.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Security;
using Serilog;
using BeldeDor.Core.Calibration;

namespace beldedor.Services;

/// <summary>标定服务：.ovcal 导入验签 + 浓度计算（5PL/4PL/指数）。宿主薄适配（POC 版）。</summary>
public class CalibrationService
{
    private readonly IDatabaseService _database;
    private readonly OemProfileService? _oemProfile;
    /// <summary>
    /// Cache keyed by the product key that LoadToMemory writes. A re-import replaces the whole
    /// entry, and the concurrent dictionary allows reads and writes from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoadedCalibration> _loadedProfiles = new();
    private readonly ILogger _log = Log.ForContext<CalibrationService>();
    // 多 producer keyring（链根 v=4 manifest）。已配置时，按导入标定
    // payload.header.producer_id 选对应 producer 公钥验签；未配置保留 pinned producer.pub（向后兼容）。
    private readonly ProducerKeyRing? _keyRing;

    public CalibrationService(IDatabaseService database, OemProfileService? oemProfile = null, ProducerKeyRing? keyRing = null)
    {
        _database = database;
        _oemProfile = oemProfile;
        _keyRing = keyRing;
    }

    /// <summary>读导入标定 payload.header.producer_id（验签前预读，仅用于从 keyring 选公钥）。ovcal 经 SignedEnvelope，payload 是字符串化 JSON。</summary>
    private static int? ExtractProducerId(string signedJson)
    {
        // The envelope's payload is itself a JSON string, so it is parsed twice. A parse failure,
        // a non-string payload or a non-integer producer_id throws inside the try and gives null,
        // the same as a missing or null field.
        try
        {
            using var env = JsonDocument.Parse(signedJson);
            if (!env.RootElement.TryGetProperty("payload", out var p)) return null;
            using var doc = JsonDocument.Parse(p.GetString()!);
            if (!doc.RootElement.TryGetProperty("header", out var h)) return null;
            if (!h.TryGetProperty("producer_id", out var id)) return null;
            return id.ValueKind == JsonValueKind.Null ? null : id.GetInt32();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 加载 pinned RSA 公钥（mac/win 共用，无底层 API 差异）。
    ///
    /// fail-closed：公钥必须来自客户端 OEM profile 的 Security.RsaPublicKeyPath
    /// pinning，绝不信任 .ovcal 文件内嵌的 public_key_pem（攻击者可换掉内嵌公钥自洽通过校验）。
    /// 客户端缺 pinned 路径或文件时返回 null，调用方据此拒绝导入——不再回退到内嵌公钥
    /// （那会让"改算法 / 篡改有效期"等中间人攻击重新可通过伪造公钥验签）。
    /// 相对路径相对 host 程序目录解析。
    /// </summary>
    public RSA? LoadPinnedPublicKey()
    {
        // Null also results when no OEM profile service was injected.
        var pinnedRel = _oemProfile?.Current.Security.RsaPublicKeyPath;
        if (string.IsNullOrEmpty(pinnedRel))
            return null; // 未配置 pinning → fail-closed

        var pinnedFull = Path.IsPathRooted(pinnedRel)
            ? pinnedRel
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pinnedRel);
        if (!File.Exists(pinnedFull))
            return null; // pinned 公钥文件缺失 → fail-closed

        // The caller owns the returned key and must dispose it. If the PEM import fails, the key
        // is disposed here and the exception propagates to the caller.
        var rsa = RSA.Create();
        try { rsa.ImportFromPem(File.ReadAllText(pinnedFull)); }
        catch { rsa.Dispose(); throw; }
        return rsa;
    }

    /// <summary>导入 .ovcal 文件：离线验签 → 存数据库 → 加载到内存。</summary>
    public bool ImportOvcal(string filePath)
    {
        try
        {
            // A read error lands in the catch below and returns false. The substring check that
            // follows is only a quick gate; the real check is OvcalSigner.Verify.
            var json = File.ReadAllText(filePath);
            // fail-closed：必须含签名字段。无签名即拒绝，绝不再
            // IsSigned==false 放行（那会让"删签名 + 改 public_key_pem + 篡改有效期"的
            // 中间人攻击通过，兼之绕过有效期检查）。
            if (!json.Contains("\"payload\"") || !json.Contains("\"signature\""))
            {
                _log.Warning("标定缺少签名，拒绝导入（fail-closed）: {Path}", filePath);
                return false;
            }
            // keyring 已配置 → 按 payload.header.producer_id 选对应 producer
            // 公钥（OEM 客户用 producer 自己的；reseller 用 rw001.pub）；producer_id 缺失/不在
            // keyring/公钥缺失 → fail-closed。CNAS POC 无 keyring（ProducerKeyRing null / 未配置）
            // 回退 pinned producer.pub（向后兼容）。
            RSA? verifyKey;
            // A configured keyring picks the key by producer id alone and never falls back to the
            // pinned key.
            if (_keyRing != null && _keyRing.IsConfigured)
            {
                var pid = ExtractProducerId(json);
                if (pid == null)
                {
                    _log.Warning("标定无 producer_id 且 keyring 已启用，拒绝导入（fail-closed）: {Path}", filePath);
                    return false;
                }
                verifyKey = _keyRing.Get(pid.Value);
                if (verifyKey == null)
                {
                    _log.Warning("producer {Id} 公钥缺失，拒绝导入（fail-closed）: {Path}", pid, filePath);
                    return false;
                }
            }
            else
            {
                // keyring 已注入但 manifest 未配置 producer_key_ring_path 时
                // 回退 pinned 等价于 header.KeyRingPath=null——记一次醒目警告，避免双 producer
                // 部署里 reseller 标定被继续当 strict-CNAS 放行（pinned 单 key → WrongKey）。
                if (_keyRing != null && !_keyRing.IsConfigured)
                {
                    _log.Warning("ProducerKeyRing 已注入但 producer_key_ring_path 未配置，回退 pinned RsaPublicKeyPath 验签——生产应配 producer_key_ring_path，否则所有 producer 标定共用单 key（信任模型退化为 POC 态）: {Path}", filePath);
                }
                verifyKey = LoadPinnedPublicKey();
                if (verifyKey == null)
                {
                    _log.Error("未配置验签公钥或公钥文件缺失，拒绝导入（fail-closed）: {Path}", filePath);
                    return false;
                }
            }
            // Whichever key was chosen is disposed when the method leaves, on every path from here
            // on.
            using var key = verifyKey;
            // Verify returns the parsed file together with the validity flag, and the file is only
            // used when the flag is true.
            var (file, valid) = OvcalSigner.Verify(json, key);
            if (!valid)
            {
                _log.Warning("校准文件签名验证失败，拒绝导入: {Path}", filePath);
                return false;
            }

            // Expiry is checked inside SaveAndLoad, after verification, so valid_until is read
            // from the verified payload.
            return SaveAndLoad(file);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "导入校准文件失败: {Path}", filePath);
            return false;
        }
    }

    /// <summary>从 JSON 字符串导入 .ovcal（HTTP 下载的内容，不落盘）。</summary>
    public bool ImportOvcalJson(string signedJson)
    {
        // Mirrors ImportOvcal without the file read and without a path in the log messages. Any
        // change to key selection has to be made in both methods.
        try
        {
            // fail-closed：同 ImportOvcal——必须含签名字段，否则拒绝。
            // HTTP 下载即使服务端漏签也不能当作已验签放行。
            if (!signedJson.Contains("\"payload\"") || !signedJson.Contains("\"signature\""))
            {
                _log.Warning("标定缺少签名，拒绝导入（fail-closed）");
                return false;
            }
            // 见 ImportOvcal——keyring 路径 / pinned producer.pub 回退。
            RSA? verifyKey;
            if (_keyRing != null && _keyRing.IsConfigured)
            {
                var pid = ExtractProducerId(signedJson);
                if (pid == null)
                {
                    _log.Warning("标定无 producer_id 且 keyring 已启用，拒绝导入（fail-closed）");
                    return false;
                }
                verifyKey = _keyRing.Get(pid.Value);
                if (verifyKey == null)
                {
                    _log.Warning("producer {Id} 公钥缺失，拒绝导入（fail-closed）", pid);
                    return false;
                }
            }
            else
            {
                if (_keyRing != null && !_keyRing.IsConfigured)
                {
                    _log.Warning("ProducerKeyRing 已注入但 producer_key_ring_path 未配置，回退 pinned RsaPublicKeyPath 验签——生产应配 producer_key_ring_path，否则所有 producer 标定共用单 key（信任模型退化为 POC 态）");
                }
                verifyKey = LoadPinnedPublicKey();
                if (verifyKey == null)
                {
                    _log.Error("未配置验签公钥或公钥文件缺失，拒绝导入（fail-closed）");
                    return false;
                }
            }
            using var key = verifyKey;
            var (file, valid) = OvcalSigner.Verify(signedJson, key);
            if (!valid)
            {
                _log.Warning("标定签名验证失败，拒绝导入");
                return false;
            }

            return SaveAndLoad(file);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "导入标定 JSON 失败");
            return false;
        }
    }

    /// <summary>验签通过后落库 + 加载到内存。</summary>
    private bool SaveAndLoad(OvcalFile file)
    {
        // C5 有效期：payload 级 header.valid_until（已纳入验签）。过期一律拒绝；
        // 30 天内到期仅提示，不阻止导入。无此字段 = 长期有效（向后兼容）。
        if (IsExpired(file, out var validUntil))
        {
            // An expired profile is neither stored nor cached.
            _log.Error("标定已过期({Until:yyyy-MM-dd})，拒绝导入: {Product}（试剂厂需重新标定发布）", validUntil, file.Header.ProductKey);
            return false;
        }
        // Example: a valid_until ten days ahead is not expired but is earlier than now plus 30
        // days, so a warning is logged and the import continues.
        if (validUntil is { } vu && vu < DateTime.UtcNow.AddDays(30))
        {
            _log.Warning("标定将于 {Until:yyyy-MM-dd} 过期（30 天内）: {Product}，请通知试剂厂更新", validUntil, file.Header.ProductKey);
        }

        _log.Information("导入校准: {Product}, 算法: {Algo}, 版本: {Ver}, R²={R2:F6}, 有效期至: {Until}",
            file.Header.ProductKey, file.CurveParams.Algorithm, file.Header.Version ?? "?", file.Header.RSquared,
            validUntil?.ToString("yyyy-MM-dd") ?? "未标注");

        // Stored before caching: if saving throws, the caller's catch returns false and the cache
        // stays as it was.
        _database.SaveCalibrationProfile(
            file.Header.ProductKey,
            file.ToJson(),
            file.CurveParams.Algorithm,
            file.Header.CalibrationId,
            file.Header.VersionSeq,
            file.Header.ProducerName,
            file.Header.ProducerId);

        // Replaces any earlier cache entry for the product key, so the next calculation uses the
        // re-imported curve.
        LoadToMemory(file.Header.ProductKey, file);

        return true;
    }

    /// <summary>
    /// 有效期判定（C5.3）：按本地 UTC 判定 header.valid_until；无此字段或无法解析视为未过期。
    /// </summary>
    private static bool IsExpired(OvcalFile file, out DateTime? until)
    {
        // until stays null when the field is missing or unparseable, so such files are neither
        // rejected nor warned about.
        until = null;
        var raw = file.Header.ValidUntil;
        if (string.IsNullOrEmpty(raw))
            return false;
        // RoundtripKind keeps a trailing Z as UTC. The parsed value is then compared directly with
        // DateTime.UtcNow.
        if (!DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var u))
            return false;
        until = u;
        return u < DateTime.UtcNow;
    }

    /// <summary>计算浓度：读 DotMapping→选曲线→ICurveFitter.Invert。</summary>
    public CalibrationResult CalculateConcentration(string productKey, double signal, int gridRow = 0, int gridCol = 0)
    {
        // Lookup order is first the composite key, e.g. "P1_2_3" for product P1 at row 2, column
        // 3, then the bare product key that LoadToMemory writes.
        var key = $"{productKey}_{gridRow}_{gridCol}";

        if (!_loadedProfiles.TryGetValue(key, out var cal) && !_loadedProfiles.TryGetValue(productKey, out cal))
        {
            // 从数据库加载
            var payload = _database.GetCalibrationProfileJson(productKey);
            // On a cache miss the stored JSON is parsed and cached. A parse error is logged and
            // ends as ConfigNotFound, the same as a missing database record.
            if (payload != null)
            {
                try
                {
                    var f = OvcalFile.FromJson(payload);
                    LoadToMemory(productKey, f);
                    _loadedProfiles.TryGetValue(productKey, out cal);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "数据库中的标定配置无法加载: {Product}", productKey);
                }
            }
            if (cal == null)
            {
                return new CalibrationResult { Success = false, Error = Errors.Calibration_ConfigNotFound };
            }
        }

        // Expiry is checked again here because profiles read back from the database never pass
        // through SaveAndLoad.
        try
        {
            // 计算前兜底：已过期的标定不得用于计算（防绕过导入拦截/处理数据库里的旧记录）。
            if (IsExpired(cal.File, out var expiredUntil))
            {
                return new CalibrationResult
                {
                    Success = false,
                    Signal = signal,
                    Error = $"标定已过期（{expiredUntil:yyyy-MM-dd}），请联网同步新标定后再检测",
                };
            }

            var fitter = SelectFitter(cal, gridRow, gridCol);
            var conc = fitter.Invert(signal, hint: 0.0);
            // A NaN or infinite inverse is reported as a failure rather than returned as a
            // concentration.
            if (double.IsNaN(conc) || double.IsInfinity(conc))
            {
                return new CalibrationResult { Success = false, Signal = signal, Error = Errors.Calibration_SignalOutOfRange };
            }

            bool isAbnormal = false;
            // Bounds are inclusive: with a range of 0 to 100, a value of 100 is normal and 120 is
            // abnormal, but Success stays true either way.
            if (cal.File.CurveParams.ConcentrationRange is { } range)
                isAbnormal = conc < range.Min || conc > range.Max;

            return new CalibrationResult
            {
                Success = true,
                Signal = signal,
                Concentration = conc,
                Unit = cal.File.CurveParams.ConcentrationUnit,
                IsAbnormal = isAbnormal,
                Algorithm = cal.File.CurveParams.Algorithm,
                RSquared = cal.File.Header.RSquared,
            };
        }
        catch (Exception ex)
        {
            _log.Error(ex, "浓度计算失败: Product={Product}, Signal={Signal}", productKey, signal);
            return new CalibrationResult { Success = false, Signal = signal, Error = string.Format(Errors.Calibration_CalculationFailed, ex.Message) };
        }
    }

    /// <summary>
    /// 浓度换算（POC 占位）：对行、列均非 0 的点，以 GrayMean 为信号值，
    /// 浓度 = 信号 × 2（au_x2，单位 AU）。analysis/Dots 为空或 productKey 为空时返回空列表。
    /// </summary>
    public List<ConcentrationResult> ComputeForAnalysis(AnalysisResult? analysis, string productKey)
    {
        var list = new List<ConcentrationResult>();
        // Returns an empty list for null analysis, null Dots or an empty productKey; productKey is
        // used for nothing else.
        if (analysis?.Dots == null || string.IsNullOrEmpty(productKey)) return list;

        foreach (var dot in analysis.Dots)
        {
            // Example: a dot with GrayMean 37.5 in row 1, column 2 yields 75 AU. Any dot in row 0
            // or column 0 is skipped.
            if (dot.GridRow == 0 || dot.GridCol == 0) continue; // 第 0 行/列不换算
            double gray = dot.GrayMean;
            list.Add(new ConcentrationResult
            {
                DotIndex = dot.DotIndex,
                GridRow = dot.GridRow,
                GridCol = dot.GridCol,
                Signal = gray,
                Concentration = gray * 2.0, // au_x2 占位（A→AU 换算）
                Unit = "AU",
                IsAbnormal = false,
                Algorithm = "au_x2",
                Success = true,
            });
        }

        return list;
    }

    /// <summary>加载所有校准配置到内存。</summary>
    public void LoadAllProfiles()
    {
        // Only logs. Profiles enter the cache on import or on demand in CalculateConcentration.
        _log.Information("校准服务已初始化");
    }

    /// <summary>
    /// 把 .ovcal 的 curve_parameters + standards_data 装入内存：主曲线建 fitter；
    /// 多曲线 curve_params 中系数非空的各建 fitter 入 CurveFitters（按 mapping 选）。
    /// </summary>
    private void LoadToMemory(string productKey, OvcalFile file)
    {
        var cal = new LoadedCalibration
        {
            File = file,
            Fitter = BuildFitter(file.CurveParams, file.StandardsData),
        };
        // The i-th multi-curve entry is stored under key i, and entries without coefficients are
        // skipped, so SelectFitter falls back to the main fitter for that index. These fitters get
        // an empty standards list, so they always use the signed coefficients.
        for (int i = 0; i < file.CurveParamsList.Count; i++)
        {
            var cp = file.CurveParamsList[i];
            if (cp.Parameters.Length == 0) continue;
            cal.CurveFitters[i] = BuildFitter(cp, new List<OvcalStandard>());
        }
        _loadedProfiles[productKey] = cal;
        _log.Debug("校准配置已加载: {Product}, 算法: {Algo}, 多曲线分支: {N}", productKey, file.CurveParams.Algorithm, cal.CurveFitters.Count);
    }

    /// <summary>建 fitter：有标准品重拟合，否则装签名内系数。</summary>
    private static ICurveFitter BuildFitter(OvcalCurveParams cp, List<OvcalStandard> standards)
    {
        var fitter = CurveFitterFactory.Create(cp.Algorithm);
        // Standards take precedence: the curve is refitted from their signal/concentration pairs
        // and cp.Parameters is ignored. With neither standards nor parameters, the fitter is
        // returned unfitted.
        if (standards.Count > 0)
        {
            fitter.Fit(
                standards.Select(s => s.Signal).ToArray(),
                standards.Select(s => s.Concentration).ToArray());
        }
        else if (cp.Parameters.Length != 0)
        {
            fitter.LoadParameters(cp.Parameters, null);
        }
        return fitter;
    }

    /// <summary>按 (gridRow,gridCol) 的 mapping.curve_params_index 选曲线；0/缺 → 主曲线。</summary>
    private static ICurveFitter SelectFitter(LoadedCalibration cal, int gridRow, int gridCol)
    {
        var mapping = cal.File.DotMapping.FirstOrDefault(m => m.GridRow == gridRow && m.GridCol == gridCol);
        // A missing mapping gives index 0, and index 0 always selects the main fitter, even when
        // CurveFitters has an entry 0.
        int idx = mapping?.CurveParamsIndex ?? 0;
        if (idx != 0 && cal.CurveFitters.TryGetValue(idx, out var alt))
            return alt;
        return cal.Fitter;
    }
}

/// <summary>浓度计算结果。</summary>
public class CalibrationResult
{
    public bool Success { get; set; }
    public double Signal { get; set; }
    public double Concentration { get; set; }
    /// <summary>
    /// Failure results never set Unit, so they keep this default.
    /// </summary>
    public string Unit { get; set; } = "ng/mL";
    public bool IsAbnormal { get; set; }
    public string Algorithm { get; set; } = "";
    public double RSquared { get; set; }
    public string? Error { get; set; }
}

/// <summary>已加载到内存的标定（主曲线与多曲线分支）。</summary>
internal class LoadedCalibration
{
    /// <summary>
    /// Set together with Fitter in LoadToMemory's object initializer.
    /// </summary>
    public OvcalFile File { get; set; } = null!;

    /// <summary>主曲线 fitter（来自 curve_parameters；有 standards 则重拟合）。</summary>
    public ICurveFitter Fitter { get; set; } = null!;

    /// <summary>多曲线：mapping.curve_params_index → fitter（多曲线系数即用型）。</summary>
    public Dictionary<int, ICurveFitter> CurveFitters { get; } = new();
}
