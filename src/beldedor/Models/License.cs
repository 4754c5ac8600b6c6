/*
 * Models the local license mirror, the offline usage ledger with its hash-chain fields, and the
 * request and response shapes used to report usage to the platform. UsageLogReq carries the same
 * key, timestamp, balance and hash fields as a ledger entry, but its TestRecordId is a string
 * rather than a nullable int, and its balances are nullable.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beldedor.Models;

/// <summary>
/// 本机授权记录（本机唯一一行）。
/// TotalUses/ConsumedUses 是本地镜像，不是"客户余额"——平台才是。离线账本（UsageLogs）始终本地。
/// </summary>
public class LicenseInfo
{
    public int TotalUses { get; set; }
    /// <summary>
    /// Remaining subtracts this from TotalUses with no clamp, so it goes negative when consumption
    /// exceeds the total; for example, 10 total and 12 consumed gives -2.
    /// </summary>
    public int ConsumedUses { get; set; }
    public string? LastSyncAt { get; set; }
    public string? DeviceSerial { get; set; }
    public string? Hmac { get; set; }
    public int OfflineUsesSinceSync { get; set; }
    public string? LastKnownGoodUtc { get; set; }

    /// <summary>剩余可用次数（= Total - Consumed）。</summary>
    public int Remaining => TotalUses - ConsumedUses;
}

/// <summary>
/// 离线预授的本地账本条目。
/// 每次检测完成后，终端写一条到本地 sqlite。
/// Synced: false=尚未上报, true=已上报平台。
/// </summary>
public class UsageLogEntry
{
    public int Id { get; set; }
    public string IdempotencyKey { get; set; } = "";
    public int? TestRecordId { get; set; }
    public string ConsumedAt { get; set; } = "";
    public int BalanceBefore { get; set; }
    public int BalanceAfter { get; set; }
    public bool WasOffline { get; set; }
    public bool Synced { get; set; }
    /// <summary>链式防篡改：前一条的 OwnHash，genesis 为 null。</summary>
    public string? PrevHash { get; set; }
    /// <summary>链式自身哈希。</summary>
    public string? OwnHash { get; set; }
}

/// <summary>POST /v1/license/sync-usage 出参 entry。</summary>
public class UsageLogReq
{
    public string TestRecordId { get; set; } = "";
    public string IdempotencyKey { get; set; } = "";
    public string ConsumedAt { get; set; } = "";
    /// <summary>
    /// These are nullable, unlike the int balances on UsageLogEntry, so an entry can be sent
    /// without balance values.
    /// </summary>
    public int? BalanceBefore { get; set; }
    public int? BalanceAfter { get; set; }
    public string? PrevHash { get; set; }
    public string? OwnHash { get; set; }
}

/// <summary>POST /v1/license/sync-usage 回参。</summary>
public class LicenseSyncResp
{
    public int TotalUses { get; set; }
    public int ConsumedUses { get; set; }
    /// <summary>平台真值账户余额。</summary>
    public int RemainingUses { get; set; }
    public int Inserted { get; set; }
    public string? Status { get; set; }
    public string? ServerTime { get; set; }
    /// <summary>
    /// Starts as an empty list, so a response that omits the field still yields a list rather than
    /// null.
    /// </summary>
    public List<UsageLogAck> Results { get; set; } = new();
}

/// <summary>
/// Acknowledgement for a single reported entry, matched to it by the same IdempotencyKey that the
/// request carried.
/// </summary>
public class UsageLogAck
{
    public string IdempotencyKey { get; set; } = "";
    public string Status { get; set; } = "";
}
