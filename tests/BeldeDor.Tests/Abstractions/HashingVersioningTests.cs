/*
 * Checks SemanticVersion parsing and ordering, the exact SHA-256 inputs of the record, usage-log
 * and telemetry hashes, and the case-sensitive telemetry event allow list. Each expected hash is
 * rebuilt with the local Sha helper from a pipe-joined string, so field order, separators and null
 * handling are all pinned down.
 */
using System.Security.Cryptography;
using System.Text;
using BeldeDor.Abstractions.Hashing;
using BeldeDor.Abstractions.Telemetry;
using BeldeDor.Abstractions.Versioning;
using Xunit;

namespace BeldeDor.Tests.Abstractions;

public class HashingVersioningTests
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, so these asserts also require the hashers to emit
    /// lowercase hex.
    /// </summary>
    static string Sha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    [Theory]
    [InlineData("1.2.3", "1.2.3")]
    [InlineData("10.0.7+build5", "10.0.7")]
    [InlineData("1.2", null)]
    [InlineData("1.x.3", null)]
    [InlineData(null, null)]
    public void SemanticVersion_parses_three_numeric_parts_and_drops_suffixes(string? input, string? expected)
    {
        // "1.2" has too few parts and "1.x.3" has a non-number, so both fail here; "10.0.7+build5"
        // prints back as "10.0.7".
        Assert.Equal(expected != null, SemanticVersion.TryParse(input, out var v));
        if (expected != null) Assert.Equal(expected, v.ToString());
        else Assert.Throws<FormatException>(() => SemanticVersion.Parse(input));
    }

    [Theory]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("2.0.0", "10.0.0", -1)]
    [InlineData("1.2.3-rc", "1.2.3", 0)]
    public void SemanticVersion_compares_numerically_field_by_field(string a, string b, int sign)
    {
        var (va, vb) = (SemanticVersion.Parse(a), SemanticVersion.Parse(b));
        // "1.10.0" is above "1.9.9" because 10 > 9 numerically, where plain string order would put
        // it below; "1.2.3-rc" compares equal to "1.2.3".
        Assert.Equal(sign, Math.Sign(va.CompareTo(vb)));
        Assert.Equal(sign == 0, va == vb);
    }

    [Fact]
    public void ChainHash_hashes_pipe_joined_fields_in_fixed_order_with_empty_for_null()
    {
        var h = ChainHash.ComputeRecordOwnHash("ab", 5, null, 2, "S1", "T");
        // A null middle field becomes an empty slot, giving "ab|5||2|S1|T".
        Assert.Equal(Sha("ab|5||2|S1|T"), h);
        Assert.Equal(ChainHash.ComputeRecordOwnHash("ab", 5, null, 2, "", "T"), ChainHash.ComputeRecordOwnHash("ab", 5, null, 2, null, "T"));
        // Feeding the previous hash in as the first field changes the result, which is what links
        // one record to the next.
        Assert.NotEqual(h, ChainHash.ComputeRecordOwnHash(h, 5, null, 2, "S1", "T"));
        Assert.Equal(Sha("prev|R1|10|9|2024"), ChainHash.ComputeUsageLogOwnHash("prev", "R1", 10, 9, "2024"));
    }

    [Fact]
    public void TelemetryHasher_hashes_fields_in_order_with_null_as_empty()
    {
        // The null last field leaves a trailing "|".
        Assert.Equal(Sha("SN|1.0|app.crash|ts|{}|"), TelemetryHasher.ComputeContentHash("SN", "1.0", "app.crash", "ts", "{}", null));
    }

    [Theory]
    [InlineData("app.crash", true)]
    [InlineData("App.Crash", false)]
    [InlineData("", false)]
    public void TelemetryEventTypes_allow_only_listed_types_case_sensitively(string type, bool allowed)
    {
        Assert.Equal(allowed, TelemetryEventTypes.IsAllowed(type));
    }
}
