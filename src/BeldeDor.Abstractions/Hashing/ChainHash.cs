using System.Security.Cryptography;
using System.Text;

namespace BeldeDor.Abstractions.Hashing;

/// <summary>
/// ChainHash = sha256(prevChainHash + pipe-concatenated business fields).
/// Stable field order — DO NOT reorder, or already-issued rows stop verifying against new ones.
/// </summary>
public static class ChainHash
{
    /// <summary>Terminal record own-hash. Field order = prev|productId|productVersionSeq|producerTenantId|sampleId|terminalCreatedAt. Nullable fields use sentinel token "".</summary>
    public static string ComputeRecordOwnHash(
        string prevHash,
        int? productId,
        int? productVersionSeq,
        int? producerTenantId,
        string? sampleId,
        string terminalCreatedAt)
    {
        // A null becomes "", so a null sampleId and an empty one hash identically.
        var fields = new[]
        {
            prevHash,
            productId?.ToString() ?? string.Empty,
            productVersionSeq?.ToString() ?? string.Empty,
            producerTenantId?.ToString() ?? string.Empty,
            sampleId ?? string.Empty,
            terminalCreatedAt
        };
        // For example, prev "ab", productId 5, no version, tenant 2, "S1", "T" hashes
        // "ab|5||2|S1|T".
        return Hash(fields);
    }

    /// <summary>Usage-log own-hash = sha256(prev | testRecordId | balanceBefore | balanceAfter | consumedAt).</summary>
    public static string ComputeUsageLogOwnHash(string prevHash, string testRecordId, int balanceBefore, int balanceAfter, string consumedAt) =>
        Hash(new[] { prevHash, testRecordId ?? string.Empty, balanceBefore.ToString(), balanceAfter.ToString(), consumedAt });

    private static string Hash(params string[] fields)
    {
        var s = string.Join("|", fields);
        // The output is 64 lowercase hex characters, and stored hashes must compare in this case.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLower();
    }
}
