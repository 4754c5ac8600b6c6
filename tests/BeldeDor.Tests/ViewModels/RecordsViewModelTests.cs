/*
 * Creates six records in a fresh database, marks one as synced and one as abandoned, and then
 * loads the records view. It checks the newest-first order, the five-record recent list, the count
 * of records still waiting for upload, and the search filter.
 */
using beldedor.Interfaces;
using beldedor.Resources;
using beldedor.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.ViewModels;

public class RecordsViewModelTests
{
    [Fact]
    public void Loading_lists_newest_first_counts_what_still_waits_for_upload_and_filters()
    {
        var sp = TestHost.Start();
        var db = sp.GetRequiredService<IDatabaseService>();
        var ids = Enumerable.Range(1, 6)
            .Select(i => db.CreateTestRecord(1, $"S-{i}", 5, "ebi-a7", 1, "Producer", 1, "cal-1", lotNo: $"LOT{i}"))
            .ToList();
        db.MarkRecordSynced(ids[0], "c-1");
        db.MarkUploadAbandoned(ids[1]);

        var records = sp.GetRequiredService<MainViewModel>().Records;
        records.LoadRecords();
        Assert.Equal(ids.AsEnumerable().Reverse(), records.AllRecords.Select(r => r.Id));
        Assert.Equal(ids.AsEnumerable().Reverse().Take(5), records.RecentRecords.Select(r => r.Id));
        // Four of the six records still wait for upload, because the synced record and the
        // abandoned one are not counted.
        Assert.Equal(string.Format(Views.MainWindow_PendingSyncWarning, 4), records.PendingSyncSummary);

        // The search ignores surrounding spaces and letter case, so " lot3 " matches lot number
        // LOT3.
        records.RecordSearch = " lot3 ";
        Assert.Equal("S-3", Assert.Single(records.FilteredRecords).SampleId);
    }
}
