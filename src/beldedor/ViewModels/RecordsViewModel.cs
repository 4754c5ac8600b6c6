/*
 * Holds the test records shown by the view. It loads up to 500 records from the database service,
 * then keeps a full list, the first five, and a list filtered by the search text, along with a
 * summary of how many records still await upload. The abandon command asks the user to confirm,
 * marks the selected record through the database service, and reloads, so every collection and the
 * summary are rebuilt together.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Views;

namespace beldedor.ViewModels
{
    public partial class RecordsViewModel : ObservableObject
    {
        private readonly IDatabaseService _database;

        [ObservableProperty] private ObservableCollection<TestRecord> _allRecords = new();
        [ObservableProperty] private ObservableCollection<TestRecord> _recentRecords = new();
        [ObservableProperty] private ObservableCollection<TestRecord> _filteredRecords = new();
        [ObservableProperty] private string _recordSearch = "";
        [ObservableProperty] private string _pendingSyncSummary = "";

        /// <summary>
        /// Changing the selection re-evaluates whether the abandon command is enabled.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(AbandonUploadCommand))]
        private TestRecord? _selectedRecord;

        /// <summary>
        /// The search text the filter uses; it is set only when RecordSearch changes.
        /// </summary>
        private string _search = "";

        public RecordsViewModel(IDatabaseService database)
        {
            _database = database;
        }

        public void LoadRecords()
        {
            var records = _database.GetTestRecords(500);
            AllRecords    = new ObservableCollection<TestRecord>(records);
            // With 8 records this takes the first five; with 3, it reuses the same list unchanged.
            RecentRecords = new ObservableCollection<TestRecord>(records.Count > 5 ? records.GetRange(0, 5) : records);
            ApplyFilter();
        }

        private bool CanAbandonUpload()
        {
            return SelectedRecord != null
                && string.IsNullOrEmpty(SelectedRecord.CloudId)
                && !SelectedRecord.UploadAbandoned;
        }

        [RelayCommand(CanExecute = nameof(CanAbandonUpload))]
        private void AbandonUpload()
        {
            var record = SelectedRecord;
            // Repeats the CanExecute test because changes to the record's own fields do not
            // re-evaluate the command.
            if (record == null || !string.IsNullOrEmpty(record.CloudId) || record.UploadAbandoned)
            {
                return;
            }

            var confirm = FenrevelDialog.Show(
                string.Format(Resources.Views.MainWindow_AbandonUploadConfirmMessage, record.SampleId),
                Resources.Views.MainWindow_AbandonUploadConfirmTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // A true result reloads everything; a false result shows an informational dialog
            // instead and leaves the lists as they are.
            if (_database.MarkUploadAbandoned(record.Id))
            {
                LoadRecords();
            }
            else
            {
                FenrevelDialog.Show(
                    Resources.Views.MainWindow_AbandonUploadAlreadySynced,
                    Resources.Views.MainWindow_AbandonUploadConfirmTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        partial void OnRecordSearchChanged(string value)
        {
            // A null value becomes empty so that Trim in the filter cannot fail.
            _search = value ?? "";
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var q = _search.Trim();
            IEnumerable<TestRecord> src = AllRecords;

            // An empty or whitespace-only query keeps every record.
            if (q.Length > 0)
            {
                src = AllRecords.Where(r =>
                    Has(r.SampleId) ||
                    Has(r.ProductKey) ||
                    Has(r.LotNo) ||
                    Has(r.OperatorName));
            }

            FilteredRecords = new ObservableCollection<TestRecord>(src.ToList());

            // Counts the whole list, not the filtered one. For example, 10 records where 3 have no
            // CloudId and 1 of those is abandoned gives 2.
            var pending = AllRecords.Count(r => string.IsNullOrEmpty(r.CloudId) && !r.UploadAbandoned);
            // When the count is zero the summary is empty.
            PendingSyncSummary = pending == 0
                ? ""
                : string.Format(Resources.Views.MainWindow_PendingSyncWarning, pending);
        }

        /// <summary>
        /// Case-insensitive substring match; a null field never matches.
        /// </summary>
        bool Has(string? s) => s != null && s.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
