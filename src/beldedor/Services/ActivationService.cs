/*
 * Binds this terminal to a cloud account. ActivateAsync logs in and trades an activation code for
 * a device serial and claim token. It stores both with a registered flag of "0", then registers
 * the signing key's public PEM. Three config entries carry this state between runs, so a failed
 * registration can be retried at a later login without activating again. CurrentSerial and
 * IsActivated read the same entries.
 */
using BeldeDor.Abstractions;
using beldedor.Interfaces;
using Serilog;

namespace beldedor.Services;

/// <summary>激活结果。Ok=false 时 ErrorKey 为云端 error.code / Cloud_Cause_* / activation_*，Error 为原文。</summary>
public sealed record ActivationResult(bool Ok, string? DeviceSerial, string? ErrorKey, string? Error);

/// <summary>
/// 设备激活：云端登录 → 激活码换取设备 serial + claim token → 以设备密钥公钥 PEM 注册。
/// 注册失败时保留 claim token（activation_pending_register），登录后经 RetryRegisterAsync 补注册。
/// 激活得到的 serial 与待注册 claim token 存本地配置。
/// </summary>
public class ActivationService
{
    /// <summary>
    /// Config keys. RegisteredKey holds "1" only after the cloud accepts the public key.
    /// </summary>
    private const string SerialKey = "activation_serial";
    private const string ClaimKey = "activation_claim_token";
    private const string RegisteredKey = "activation_registered";

    private readonly ICloudService _cloud;
    private readonly IDatabaseService _db;
    private readonly IKeyProvider _keyProvider;
    private readonly IDeviceSerialProvider _serials;
    private readonly ILogger _log = Log.ForContext<ActivationService>();

    public ActivationService(ICloudService cloud, IDatabaseService db, IKeyProvider keyProvider, IDeviceSerialProvider serials)
    {
        _cloud = cloud;
        _db = db;
        _keyProvider = keyProvider;
        _serials = serials;
    }

    /// <summary>出厂身份：序列号由环境注入或设备烧录（device_serial.txt），而非首启自动生成的 DEV-*。</summary>
    public bool HasFactoryIdentity => !_serials.Serial.StartsWith("DEV-", StringComparison.Ordinal);

    /// <summary>激活所得 serial；未激活时为出厂身份的序列号（无则 null）。</summary>
    public string? CurrentSerial
    {
        get
        {
            // A stored activation serial wins. Otherwise a factory serial is returned, and a
            // generated DEV- serial yields null.
            var s = _db.GetConfig(SerialKey);
            if (!string.IsNullOrEmpty(s)) return s;
            return HasFactoryIdentity ? _serials.Serial : null;
        }
    }

    /// <summary>已激活且公钥已注册。</summary>
    public bool IsActivated => !string.IsNullOrEmpty(_db.GetConfig(SerialKey)) && _db.GetConfig(RegisteredKey) == "1";

    public async Task<ActivationResult> ActivateAsync(string username, string password, string code)
    {
        var login = await _cloud.LoginAsync(username, password);
        if (!login.IsSuccess)
            return new ActivationResult(false, null, login.ErrorKey, login.Error);

        // machine nonce：本机冻结序列号，云端据此识别同机重复激活
        var act = await _cloud.ActivateDeviceAsync(code, _serials.Serial);
        if (!act.IsSuccess)
        {
            // 已绑定视为幂等成功，但须有本机 serial 才能继续
            if (act.ErrorKey == "already_bound")
            {
                // When already bound, the result stays Ok=false. It carries the local serial under
                // activation_already_bound, or activation_no_serial when there is none.
                var current = CurrentSerial;
                return current != null
                    ? new ActivationResult(false, current, "activation_already_bound", act.Error)
                    : new ActivationResult(false, null, "activation_no_serial", act.Error);
            }
            return new ActivationResult(false, null, act.ErrorKey, act.Error);
        }

        // The serial is persisted before registration so RetryRegisterAsync can read it. A null
        // claim token is stored as an empty string.
        var serial = act.Value!.DeviceSerial;
        _db.SetConfig(SerialKey, serial);
        _db.SetConfig(ClaimKey, act.Value.ClaimToken ?? "");
        _db.SetConfig(RegisteredKey, "0");
        _log.Information("设备激活成功: {Serial}", serial);
        // A failed registration still returns the serial, with activation_pending_register. The
        // claim token stays stored for the next retry.
        if (!await RetryRegisterAsync())
            return new ActivationResult(false, serial, "activation_pending_register", null);
        return new ActivationResult(true, serial, null, null);
    }

    /// <summary>补注册：已激活未注册时以设备公钥 + claim token 注册；成功清 token。无待注册返回 true。</summary>
    public async Task<bool> RetryRegisterAsync()
    {
        var serial = _db.GetConfig(SerialKey);
        // Returns true with no work when not activated or already registered, so it can be called
        // on every login.
        if (string.IsNullOrEmpty(serial) || _db.GetConfig(RegisteredKey) == "1") return true;
        var claim = _db.GetConfig(ClaimKey);
        var key = await _keyProvider.GetSigningKeyAsync();
        // An empty stored token is sent as null.
        if (!await _cloud.RegisterDeviceAsync(serial, key.ExportSubjectPublicKeyInfoPem(), string.IsNullOrEmpty(claim) ? null : claim))
        {
            _log.Warning("设备公钥注册失败，待下次登录重试: {Serial}", serial);
            return false;
        }
        // On failure neither entry changes. On success the flag is set and the now-used token is
        // cleared.
        _db.SetConfig(RegisteredKey, "1");
        _db.SetConfig(ClaimKey, "");
        return true;
    }
}
