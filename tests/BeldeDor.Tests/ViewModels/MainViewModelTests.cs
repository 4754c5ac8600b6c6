/*
 * Builds one finished record with a saved analysis, a report snapshot and a clinic name, then
 * loads MainViewModel and checks what it shows. It also checks how grade revisions on the allergen
 * grid are stored through A7ReviewStore. The stored revision number makes a write from a stale
 * view fail without changing anything.
 */
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Services;
using beldedor.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.ViewModels;

public class MainViewModelTests
{
    [Fact]
    public void Loading_shows_the_latest_grid_result_and_a_revision_made_from_a_stale_view_is_refused()
    {
        var sp = TestHost.Start();
        var db = sp.GetRequiredService<IDatabaseService>();
        // The signed-in admin becomes the operator recorded on revisions made from the view.
        sp.GetRequiredService<AppSession>().CurrentUser = db.VerifyUser("admin", "admin");
        // A valid strip: 20 reference marks (row 0 / column 0) and well C4 at gray 25 (50 AU → grade 3).
        var marks = Enumerable.Range(1, 10).SelectMany(i => new[]
        {
            new DotResult { GridRow = 0, GridCol = i, GrayMean = 60, Intensity = 0.5, Radius = 6 },
            new DotResult { GridRow = i, GridCol = 0, GrayMean = 60, Intensity = 0.5, Radius = 6 },
        });
        var id = db.CreateTestRecord(1, "S-1", 5, "ebi-a7", 1, "Producer", 1, "cal-1");
        db.SaveAnalysisResult(id, "", new AnalysisResult
        {
            Success = true,
            Dots = marks.Append(new DotResult { GridRow = 3, GridCol = 4, GrayMean = 25, Radius = 6 }).ToList(),
        });
        db.CompleteTestRecord(id, TestCompletionStatus.Completed);
        db.UpdateReportSnapshot(id, "dog", "Rex", "", "", "", "");
        db.SetConfig("profile_clinic_name", "Clinic A");

        var vm = sp.GetRequiredService<MainViewModel>();
        vm.LoadInitialData();
        Assert.Equal("Clinic A", vm.HospitalName);
        Assert.Equal(id, Assert.Single(vm.AllRecords).Id);
        Assert.Equal(id, vm.ResultRecord!.Id);
        Assert.False(vm.IsCat);
        Assert.Equal(Common.License_NotProvisioned, vm.QuotaText);
        Assert.Equal(3, vm.AllergenRows[2].Cells[3].EffectiveGrade);

        // On the freshly loaded view the revision to grade 1 succeeds. It writes store revision 1
        // with "admin" as the operator.
        Assert.True(vm.ApplyAllergenRevision(vm.AllergenRows[2].Cells[3], 1, "re-read"));
        Assert.Equal(1, vm.AllergenRows[2].Cells[3].EffectiveGrade);
        Assert.Equal("admin", Assert.Single(A7ReviewStore.Load(db, id).Revisions).Operator);

        // Another window revises A1 meanwhile: this view's revision is stale, nothing is written and
        // the grid shows the stored state.
        A7ReviewStore.ApplyRevision(db, id, "A1", 0, 2, "other window", "op", expectedRevision: 1);
        Assert.False(vm.ApplyAllergenRevision(vm.AllergenRows[2].Cells[3], 4, "again"));
        // After the refused write the grid shows the stored state. A1 shows the other window's
        // grade 2, and the revised well keeps grade 1.
        Assert.Equal(2, vm.AllergenRows[0].Cells[0].EffectiveGrade);
        Assert.Equal(1, vm.AllergenRows[2].Cells[3].EffectiveGrade);
        Assert.Equal(2, A7ReviewStore.Load(db, id).Revision);
    }
}
