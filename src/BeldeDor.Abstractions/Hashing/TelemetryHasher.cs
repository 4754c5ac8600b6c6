/*
 * Computes a telemetry content hash: it joins six fields with pipes and hashes the UTF-8 bytes
 * with SHA-256 into lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace BeldeDor.Abstractions.Hashing;

/// <summary>Telemetry contentHash = sha256(serial|appVer|type|ts|data_json|error_json), lowercase hex.</summary>
public static class TelemetryHasher
{
    /// <summary>
    /// Null data or error JSON hashes the same as an empty string.
    /// </summary>
    public static string ComputeContentHash(string deviceSerial, string appVersion, string type, string timestamp, string? dataJson, string? errorJson) =>
        Hash(deviceSerial, appVersion, type, timestamp, dataJson ?? "", errorJson ?? "");

    private static string Hash(params string[] fields)
    {
        var s = string.Join("|", fields);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLower();
    }
}
