using System.Security.Cryptography;

namespace BeldeDor.Abstractions.Security;

/// <summary>
/// 云端离线租约（license lease）的 ECDSA 签名密钥。
///
/// 密钥**不得**硬编码在源码里。优先级：
/// 1. 环境变量 `BELDEDOR_LEASE_KEY_PEM` —— 由部署方注入 PEM
///    私钥（PEM 里的换行可用 `\n` 字面量表示，加载时还原）。
/// 2. 否则生成**进程内随机**（ephemeral，仅开发/自检用）的 ECDSA-P256 私钥，
///    并打印警告 —— 此密钥**不可复算，禁止用于生产**。
/// </summary>
public static class CloudLeaseKey {
    private static readonly object _lock = new();
    private static ECDsa? _cached;

    /// <summary>加载租约签名私钥（缓存，进程内单例）。</summary>
    public static ECDsa Load() {
        // Double-checked: the fast path skips the lock once a key is cached.
        if (_cached is not null)
        {
            return _cached;
        }

        lock (_lock) {
            if (_cached is not null)
            {
                return _cached;
            }

            // 1) 环境变量注入（生产路径）
            string? pem = Environment.GetEnvironmentVariable("BELDEDOR_LEASE_KEY_PEM");
            if (!string.IsNullOrWhiteSpace(pem)) {
                // A literal backslash-n becomes a real newline, which ImportFromPem needs.
                pem = pem.Replace("\\n", "\n"); // env var 里 \n 为字面量，还原为真实换行
                var ecdsa = ECDsa.Create();
                // Invalid PEM throws here before _cached is set, so the next Load tries again.
                ecdsa.ImportFromPem(pem);
                _cached = ecdsa;
            } else {
                // 2) 开发后备：进程内随机生成（ephemeral，不可复算，禁止产线使用）。
                Console.WriteLine("WARN: BELDEDOR_LEASE_KEY_PEM unset — using ephemeral dev lease key (not prod-safe)");
                // A new key each process, so leases signed before a restart fail to verify after
                // it.
                _cached = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            }

            // Every caller gets this one shared instance, so none may dispose it.
            return _cached;
        }
    }
}
