/*
 * EF Core context for the terminal's SQLite database. OnModelCreating first maps each entity to
 * its table and declares keys, indexes, defaults and constraints. It then renames every property
 * except Id to a snake_case column through ToSnakeCase, so none of the explicit configuration
 * needs to name columns. Products, the device binding, the licence and the reagent lot cache store
 * the Id the caller supplies instead of one SQLite generates.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal;

/// <summary>
/// Terminal SQLite database. Columns are snake_case except each key column "Id"; the model must
/// stay equal to Migrations/TerminalDbContextModelSnapshot.cs.
/// </summary>
public class TerminalDbContext : DbContext
{
    public TerminalDbContext(DbContextOptions<TerminalDbContext> options) : base(options) { }

    public DbSet<AnalysisResultEntity> AnalysisResults => Set<AnalysisResultEntity>();
    public DbSet<AppConfig> AppConfigs => Set<AppConfig>();
    public DbSet<CalibrationProfileEntity> CalibrationProfiles => Set<CalibrationProfileEntity>();
    public DbSet<ConcentrationResultEntity> ConcentrationResults => Set<ConcentrationResultEntity>();
    public DbSet<DeviceBindingCacheEntity> DeviceBindingCache => Set<DeviceBindingCacheEntity>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<TestRecordImage> Images => Set<TestRecordImage>();
    public DbSet<LicenseInfoEntity> LicenseInfos => Set<LicenseInfoEntity>();
    public DbSet<CachedProduct> Products => Set<CachedProduct>();
    public DbSet<ReagentLotCacheEntity> ReagentLotCache => Set<ReagentLotCacheEntity>();
    public DbSet<Recipe> Recipes => Set<Recipe>();
    public DbSet<SyncQueueItem> SyncQueue => Set<SyncQueueItem>();
    public DbSet<TelemetryEventEntity> TelemetryEvents => Set<TelemetryEventEntity>();
    public DbSet<TestRecord> TestRecords => Set<TestRecord>();
    public DbSet<UsageLogEntity> UsageLogs => Set<UsageLogEntity>();
    public DbSet<User> Users => Set<User>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<AnalysisResultEntity>(e =>
        {
            e.ToTable("analysis_results");
            e.Property(x => x.ImagePath).IsRequired(false);
            e.Property(x => x.AnalyzedAt).IsRequired(false);
        });
        // app_config has no Id; its primary key is the Key property, which the renaming loop maps
        // to the column key.
        b.Entity<AppConfig>(e => { e.ToTable("app_config"); e.HasKey(x => x.Key); });
        b.Entity<CachedProduct>(e =>
        {
            e.ToTable("products");
            // ValueGeneratedNever makes EF insert the Id exactly as given, so callers must set it
            // before saving.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.HasIndex(x => x.ProducerTenantId).HasDatabaseName("idx_products_producer");
            // A second cached product with an existing ProductKey fails on save because of this
            // unique index.
            e.HasIndex(x => x.ProductKey).IsUnique();
        });
        b.Entity<CalibrationProfileEntity>(e =>
        {
            e.ToTable("calibration_profiles");
            e.HasIndex(x => x.ProductKey).IsUnique().HasDatabaseName("idx_calibration_product");
        });
        b.Entity<ConcentrationResultEntity>(e =>
        {
            e.ToTable("concentration_results");
            e.HasIndex(x => x.TestRecordId).HasDatabaseName("idx_concentration_record");
        });
        b.Entity<Device>().ToTable("devices");
        b.Entity<DeviceBindingCacheEntity>(e =>
        {
            e.ToTable("device_binding_cache");
            e.Property(x => x.Id).ValueGeneratedNever();
        });
        b.Entity<LicenseInfoEntity>(e =>
        {
            // The id = 1 check together with the caller-supplied Id keeps license_info to one row;
            // inserting any other id is rejected by the database.
            e.ToTable("license_info", t => t.HasCheckConstraint("CK_license_info_id", "id = 1"));
            e.Property(x => x.Id).ValueGeneratedNever();
        });
        b.Entity<ReagentLotCacheEntity>(e =>
        {
            e.ToTable("reagent_lot_cache");
            e.Property(x => x.Id).ValueGeneratedNever();
            // A lot keeps its supplied Id, but (ProductKey, LotNo) must also be unique, so the
            // same lot number can exist once per product.
            e.HasIndex(x => new { x.ProductKey, x.LotNo }).IsUnique().HasDatabaseName("ix_reagent_lot_cache_product_lot");
        });
        b.Entity<Recipe>(e =>
        {
            e.ToTable("recipes");
            e.HasIndex(x => x.RecipeId).IsUnique();
        });
        b.Entity<Report>().ToTable("reports");
        b.Entity<SyncQueueItem>().ToTable("sync_queue");
        b.Entity<TelemetryEventEntity>(e =>
        {
            e.ToTable("telemetry_events");
            // These defaults equal the migration's defaultValue: 0; for an int, EF treats 0 as
            // unset and lets the database default apply, which gives the same value.
            e.Property(x => x.Synced).HasDefaultValue(0);
            e.Property(x => x.RetryCount).HasDefaultValue(0);
            e.Property(x => x.Dead).HasDefaultValue(0);
            e.HasIndex(x => x.ContentHash).HasDatabaseName("IX_telemetry_events_ContentHash");
            e.HasIndex(x => new { x.Synced, x.CreatedAt }).HasDatabaseName("IX_telemetry_events_Synced_CreatedAt");
        });
        b.Entity<TestRecord>(e =>
        {
            e.ToTable("test_records");
            // With HasDefaultValue, EF leaves CompletionStatus out of the INSERT when it is null,
            // so the database stores "completed"; any value set explicitly is stored as is.
            e.Property(x => x.CompletionStatus).HasDefaultValue("completed");
            e.Property(x => x.UploadAbandoned).HasDefaultValue(0);
        });
        b.Entity<TestRecordImage>().ToTable("images");
        b.Entity<UsageLogEntity>(e =>
        {
            e.ToTable("usage_log");
            // A second usage_log row with the same IdempotencyKey is rejected by this unique
            // index.
            e.HasIndex(x => x.IdempotencyKey).IsUnique();
        });
        b.Entity<User>(e =>
        {
            e.ToTable("users");
            // Usernames are unique, so creating an account with an existing name fails on save.
            e.HasIndex(x => x.Username).IsUnique();
        });

        // Every column but the key "Id" is snake_case (RSquared -> r_squared).
        foreach (var entity in b.Model.GetEntityTypes())
            foreach (var p in entity.GetProperties())
                if (p.Name != "Id") p.SetColumnName(ToSnakeCase(p.Name));
    }

    /// <summary>
    /// Puts an underscore before an uppercase letter that follows a lowercase one, or that begins a
    /// word after a run of capitals, and lowercases every character. Example: RSquared gives
    /// r_squared because S is followed by lowercase q; IpAddress gives ip_address; ABC gives abc.
    /// </summary>
    private static string ToSnakeCase(string name)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // The i > 0 test keeps a leading capital from getting an underscore, and the
            // look-ahead to name[i + 1] splits an acronym from the next word: HTMLFile gives
            // html_file.
            if (i > 0 && char.IsUpper(c)
                && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                sb.Append('_');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
