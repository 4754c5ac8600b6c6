using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Options;
using beldedor.Security;
using beldedor.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace BeldeDor.Tests.Services;

/// <summary>Settable clock for the licence and login rules.</summary>
public sealed class TestClock : IClock
{
    public DateTimeOffset UtcNow { get; set; }
}

/// <summary>Licence block reasons and deduction, and the login lockout, against a test clock.</summary>
public class LicenseServiceTests
{
    static readonly DateTimeOffset T0 = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>LicenseService on a fresh database; the cloud is not signed in, so deductions are offline.</summary>
    static (LicenseService License, IDatabaseService Db, TestClock Clock) Create(int offlineUsesAllowed = 10)
    {
        var sp = TestHost.Start();
        var clock = new TestClock { UtcNow = T0 };
        var options = Options.Create(new TerminalOptions { License = { OfflineUsesAllowed = offlineUsesAllowed } });
        var db = sp.GetRequiredService<IDatabaseService>();
        return (new LicenseService(db, sp.GetRequiredService<ICloudService>(), sp.GetRequiredService<AppPaths>(), options, clock), db, clock);
    }

    /// <summary>What a licence sync answer writes (server time T0 + offset).</summary>
    static void Synced(LicenseService license, int total, int consumed, TimeSpan at) =>
        license.ApplySyncResponse(new LicenseSyncResp { TotalUses = total, ConsumedUses = consumed, ServerTime = (T0 + at).ToString("O") }, T0 + at);

    [Fact]
    public void Block_reason_follows_provisioning_clock_sync_age_and_integrity()
    {
        var (license, db, clock) = Create();
        Assert.Equal("not_provisioned", license.GetDetectionBlockReason());

        Synced(license, 5, 0, TimeSpan.Zero);
        Assert.Null(license.GetDetectionBlockReason());

        clock.UtcNow = T0.AddMinutes(-6);   // more than the 5-minute tolerance before the last seen time
        Assert.Equal("clock_rollback", license.GetDetectionBlockReason());
        Assert.Equal("License_ClockRollback", license.TryDeductUse(null).ErrorKey);
        Assert.Equal(5, license.RemainingUses);

        clock.UtcNow = T0.AddDays(10.5);    // ForceSyncAfterDays = 10
        Assert.Equal("sync_expired", license.GetDetectionBlockReason());

        clock.UtcNow = T0.AddHours(1);
        var info = db.GetLicenseInfo()!;
        info.TotalUses = 500;               // edited outside the service: the HMAC no longer matches
        db.UpsertLicenseInfo(info);
        Assert.Equal("hmac_mismatch", license.GetDetectionBlockReason());
        Assert.False(license.CanLaunchAlgorithmService);
    }

    [Fact]
    public void Offline_deductions_stop_at_the_offline_limit_and_at_zero_balance()
    {
        var (license, db, clock) = Create(offlineUsesAllowed: 2);
        Synced(license, 3, 0, TimeSpan.Zero);
        clock.UtcNow = T0.AddHours(1);

        Assert.True(license.TryDeductUse(null).IsSuccess);
        Assert.True(license.TryDeductUse(null).IsSuccess);
        Assert.Equal("offline_limit", license.GetDetectionBlockReason());
        Assert.Equal(1, license.RemainingUses);
        Assert.Equal(new[] { 3, 2 }, db.GetUnsyncedUsageLogs().Where(l => l.WasOffline).Select(l => l.BalanceBefore));

        // A sync clears the offline count; the last use empties the balance.
        Synced(license, 3, 2, TimeSpan.FromHours(1));
        Assert.Null(license.GetDetectionBlockReason());
        Assert.True(license.TryDeductUse(null).IsSuccess);
        Assert.Equal("no_balance", license.GetDetectionBlockReason());
        Assert.Equal("License_NoBalance", license.TryDeductUse(null).ErrorKey);
    }

    [Fact]
    public void Login_lock_expires_after_the_lockout_and_success_resets_the_count()
    {
        var clock = new TestClock { UtcNow = T0 };
        var limiter = new LocalLoginLimiter(clock, Options.Create(new TerminalOptions()));   // 5 failures, 5 minutes
        for (int i = 0; i < 4; i++) limiter.RecordFailure("op");
        limiter.Reset("op");
        limiter.RecordFailure("op");
        Assert.False(limiter.IsLocked("op", out _));

        for (int i = 0; i < 4; i++) limiter.RecordFailure("op");
        Assert.True(limiter.IsLocked("op", out var remaining));
        Assert.Equal(TimeSpan.FromMinutes(5), remaining);
        Assert.False(limiter.IsLocked("other", out _));

        clock.UtcNow = T0.AddMinutes(5);
        Assert.False(limiter.IsLocked("op", out _));
        limiter.RecordFailure("op");           // counting starts again after the lock
        Assert.False(limiter.IsLocked("op", out _));
    }
}
