/*
 * Lists completed test records that have no usage-log entry and lets the user retry deducting a
 * licence use for one record or for all pending ones, reloading the list after each attempt.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Services;
using beldedor.Views;

namespace beldedor.ViewModels;

public partial class UnbilledRecordsViewModel : ObservableObject
{
    private readonly IDatabaseService _database;
    private readonly LicenseService _license;

    /// <summary>
    /// The toolkit generates an UnbilledRecords property from this field that raises change
    /// notification when reassigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TestRecord> _unbilledRecords = new();

    public UnbilledRecordsViewModel(IDatabaseService database, LicenseService license)
    {
        _database = database;
        _license = license;
    }

    [RelayCommand]
    private void Refresh()
    {
        // Replacing the whole collection raises a single property-change notification for the
        // list.
        UnbilledRecords = new ObservableCollection<TestRecord>(
            _database.ListCompletedRecordsWithoutUsageLog());
    }

    [RelayCommand]
    private void RetryRecord(int recordId)
    {
        var result = _license.TryDeductUse(recordId);
        // Falls back to a generic failure text when the result carries no error message.
        var msg = result.IsSuccess
            ? Messages.Unbilled_RetrySuccess
            : (result.Error ?? Messages.Unbilled_RetryFailed);
        FenrevelDialog.Show(msg, Messages.Caption_Info, MessageBoxButton.OK,
            result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
        Refresh();
    }

    [RelayCommand]
    private async Task RetryAll()
    {
        // The list reloads only after reconciliation finishes.
        await _license.ReconcilePendingDeductsAsync();
        Refresh();
    }
}
