using System.Text.Json.Nodes;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Services;

public class A7ReviewStoreTests
{
    [Fact]
    public void A_revision_against_a_stale_revision_conflicts_and_the_stored_one_stays()
    {
        var db = TestHost.Start().GetRequiredService<IDatabaseService>();
        Assert.Null(A7ReviewStore.OverridesOrNull(A7ReviewStore.Load(db, 7)));

        var first = A7ReviewStore.ApplyRevision(db, 7, "C4", 1, 3, "re-read", "admin", expectedRevision: 0);
        Assert.Equal(1, first.Revision);
        var ex = Assert.Throws<A7ReportData.A7ReportException>(
            () => A7ReviewStore.ApplyRevision(db, 7, "C4", 1, 2, "again", "op", expectedRevision: 0));
        Assert.Equal(Messages.A7Rev_Conflict, ex.Message);

        var stored = A7ReviewStore.Load(db, 7);
        Assert.Equal(1, stored.Revision);
        Assert.Equal("admin", Assert.Single(stored.Revisions).Operator);
        // Effective grades: the analysis grade (A1: gray 25 → 50 AU → 3) with the C4 override on top.
        var allergens = JsonNode.Parse("""[{"position":"A1"},{"position":"C4"}]""")!.AsArray();
        var analysis = new AnalysisResult { Dots = { new DotResult { GridRow = 1, GridCol = 1, GrayMean = 25 } } };
        Assert.Equal(new[] { 3, 3 }, A7ReviewStore.EffectiveGrades(allergens, analysis, stored)[..2]);
    }
}
