/*
 * Decides whether the algorithm executable may start, and if so supplies a launch token and the
 * device public key PEM to hand to it. Evaluate runs its checks in a fixed order and stops at the
 * first refusal. Each refusal is logged through Refused and returns a reason key.
 */
using System.Security.Cryptography;
using BeldeDor.Abstractions;
using BeldeDor.Abstractions.Security;
using Serilog;

namespace beldedor.Services;

/// <summary>闸门判定：Allowed 时带上一次性 launch token 与验它用的设备公钥 PEM；拒绝时 Reason 为原因键。</summary>
public sealed record AlgorithmLaunchDecision(bool Allowed, string? Token, string? PublicKeyPem, string? Reason)
{
    public static AlgorithmLaunchDecision Refuse(string reason) => new(false, null, null, reason);
}

/// <summary>
/// 算法 exe 启动闸门（token > 开发 flag > exe + 签名 manifest）：
/// 1. exe 必须存在；
/// 2. launch token：设备密钥签发（一次性 + TTL），由算法端验；签不出即拒；
/// 3. 开发 flag（OV_DEV=1）：开发版 exe 无签名 manifest，跳过第 4 步；
/// 4. exe 旁的 algorithm.manifest：OEM pinned 公钥验签 + exe SHA256 比对；
/// 授权（LicenseService.CanLaunchAlgorithmService）每条路径都检查，开发 flag 也不例外。
/// </summary>
public class AlgorithmLaunchGate
{
    private readonly string _manifestPath;
    private readonly bool _devFlag;
    private readonly LaunchTokenService _tokens;
    private readonly LicenseService _license;
    private readonly IKeyProvider _keyProvider;
    private readonly AppPaths _paths;
    private readonly OemProfileService? _oem;
    private readonly ILogger _log = Log.ForContext<AlgorithmLaunchGate>();

    public string ExePath { get; }
    public bool ExeFound => File.Exists(ExePath);

    public AlgorithmLaunchGate(string algorithmExe, string manifestPath, bool devFlag, LaunchTokenService tokens,
        LicenseService license, IKeyProvider keyProvider, AppPaths paths, OemProfileService? oem)
    {
        ExePath = algorithmExe;
        _manifestPath = manifestPath;
        _devFlag = devFlag;
        _tokens = tokens;
        _license = license;
        _keyProvider = keyProvider;
        _paths = paths;
        _oem = oem;
    }

    public AlgorithmLaunchDecision Evaluate()
    {
        // Checked first so no token is issued for a missing executable.
        if (!ExeFound) return Refused("exe_not_found");

        string token, publicPem;
        try
        {
            // The token is issued for the serial resolved from the base data path, and the async
            // key load is waited on synchronously. Any exception in either step refuses with
            // token_failed.
            token = _tokens.Issue(DeviceSerialProvider.Resolve(_paths.BaseDataPath));
            publicPem = _keyProvider.GetSigningKeyAsync().GetAwaiter().GetResult().ExportSubjectPublicKeyInfoPem();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "launch token 签发失败");
            return Refused("token_failed");
        }

        if (!_devFlag)
        {
            // A missing manifest or missing OEM key refuses before any cryptographic work. The
            // signature is verified before the executable hash, so the hash is compared only once
            // the manifest itself checks out.
            var manifest = IntegrityManifest.ReadFromFile(_manifestPath);
            if (manifest == null) return Refused("manifest_missing");
            // using var disposes the key when the if block ends.
            using var pub = FirmwareUpdateService.LoadOemPublicKey(_oem?.Current.Security.RsaPublicKeyPath);
            if (pub == null) return Refused("manifest_key_missing");
            if (!manifest.VerifySignature(pub)) return Refused("manifest_signature_invalid");
            if (!manifest.VerifyAgainstExe(File.ReadAllBytes(ExePath))) return Refused("manifest_hash_mismatch");
        }
        else
        {
            _log.Warning("开发 flag（OV_DEV=1）：跳过 manifest 校验，授权照查");
        }

        // The licence check runs last on both branches, so the dev flag skips only the manifest
        // checks.
        if (!_license.CanLaunchAlgorithmService) return Refused("license_refused");
        return new AlgorithmLaunchDecision(true, token, publicPem, null);
    }

    private AlgorithmLaunchDecision Refused(string reason)
    {
        _log.Warning("算法 exe 启动被闸门拒绝: {Reason}（{Exe}）", reason, ExePath);
        return AlgorithmLaunchDecision.Refuse(reason);
    }
}
