/*
 * Feeds LotGateService.ResolveAsync a lot number, optionally after caching a lot with a given
 * status and detection type, and checks the refusal key each time with no payload returned. The
 * cases cover a malformed number, an impossible month, no cache entry, a recalled lot, a detection
 * type the product does not use and an envelope whose signature cannot be verified.
 */
using System.Text.Json;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Services;
using ReagentLotCacheEntity = BeldeDor.Data.Terminal.Entities.ReagentLotCacheEntity;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Services;

/// <summary>The reagent lot gate: lot number format, cache state and the signed envelope.</summary>
public class LotGateServiceTests
{
    [Theory]
    [InlineData("LOT-2026-001", null, null, "lot_format_invalid")]
    [InlineData("LOT-20261301-001", null, null, "lot_format_invalid")]        // month 13
    [InlineData("LOT-20260301-001", null, null, "lot_not_cached")]            // no cache and the cloud is not signed in
    [InlineData("LOT-20260301-001", "recalled", "matrix_grid", "lot_recalled")]
    [InlineData("LOT-20260301-001", "active", "spot", "detection_type_unsupported")]
    [InlineData("LOT-20260301-001", "active", "matrix_grid", "signature_invalid")]   // no trusted producer key
    public async Task Resolve_refuses_the_lot(string lotNo, string? cachedStatus, string? envelopeType, string expected)
    {
        var sp = TestHost.Start();
        var product = new CachedProduct { Id = 5, ProductKey = "ebi-a7", AlgorithmType = "matrix_grid" };
        if (envelopeType != null)
        {
            // The payload matches the product on key and carries the same lot number, so only
            // status, type or signature can cause the refusal.
            var payload = JsonSerializer.Serialize(new { lot_no = lotNo, product_key = "ebi-a7", producer_id = 3, detection_type = envelopeType });
            sp.GetRequiredService<IDatabaseService>().UpsertReagentLot(new ReagentLotCacheEntity
            {
                Id = 40, ProductId = 5, ProductKey = "ebi-a7", LotNo = lotNo, DetectionType = envelopeType, Status = cachedStatus!,
                EnvelopeJson = JsonSerializer.Serialize(new { payload, signature = Convert.ToBase64String(new byte[256]) }),
                MaxOfflineUses = 10, MaxOfflineDays = 7,
            });
        }

        // The lot number is padded with spaces, so each refusal must still hold once the input is
        // trimmed.
        var (result, lotPayload) = await sp.GetRequiredService<LotGateService>().ResolveAsync(product, " " + lotNo + " ");

        Assert.False(result.CanProceed);
        Assert.Equal(expected, result.ErrorKey);
        Assert.Null(lotPayload);
    }
}
