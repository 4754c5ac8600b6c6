/*
 * Stores a calibration profile whose JSON cannot parse, then expects the concentration lookup to
 * return the config-not-found error and the log to name the product key.
 */
using beldedor.Interfaces;
using beldedor.Resources;
using beldedor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Services;

/// <summary>Concentration from a calibration stored in the database.</summary>
public class CalibrationServiceTests
{
    [Fact]
    public void A_stored_calibration_that_no_longer_parses_is_logged_and_reported_as_not_found()
    {
        var services = TestHost.Start();
        // The save itself must not throw, so the failure can only come out of
        // CalculateConcentration.
        services.GetRequiredService<IDatabaseService>().SaveCalibrationProfile("P-BROKEN", "{ not json", "4pl");

        var result = services.GetRequiredService<CalibrationService>().CalculateConcentration("P-BROKEN", 1.0);
        Assert.Equal(Errors.Calibration_ConfigNotFound, result.Error);
        // Single requires exactly one log file under the test data folder.
        var log = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("OV_DATA_DIR")!, "logs")).Single();
        // FileShare.ReadWrite lets the test read the log while the logger may still hold it open
        // for writing.
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains("P-BROKEN", reader.ReadToEnd());
    }
}
