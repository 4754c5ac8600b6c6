/*
 * These tests check that TerminalDataInitializer gives the file the schema of the EF Core model in
 * two cases: an empty database, and a database laid out before migrations existed. In both, the
 * tables and columns read from the file by TerminalDbFixture.Schema must equal the model's, and no
 * migration may be left pending. For the fresh file, the tests also check the seeded admin account
 * and that a second initialization leaves the result intact. For the older file, existing users,
 * test records, licence totals and usage rows must survive and be read through the new columns.
 */
using BeldeDor.Data.Terminal;
using BeldeDor.Data.Terminal.Repositories;
using BeldeDor.Data.Terminal.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.Data;

public class TerminalDataInitializerTests
{
    /// <summary>
    /// ModelSchema builds the expected side from the EF model, in the same shape Schema returns:
    /// table name mapped to a sorted set of lower-cased column names. Both sides are lower-cased,
    /// so case differences are ignored and the dictionaries compare directly.
    /// </summary>
    static Dictionary<string, SortedSet<string>> ModelSchema(TerminalDbFixture db) => db.With(sp =>
        sp.GetRequiredService<TerminalDbContext>().Model.GetEntityTypes().ToDictionary(
            e => e.GetTableName()!,
            e => new SortedSet<string>(e.GetProperties().Select(p => p.GetColumnName().ToLowerInvariant()))));

    [Fact]
    public async Task Fresh_database_gets_every_table_and_column_of_the_model_and_an_admin_who_must_change_password()
    {
        using var db = new TerminalDbFixture();
        await db.InitializeAsync();
        await db.InitializeAsync(); // a second start changes nothing

        // Both directions must match: every model table and column exists in the file, and the
        // file has no other tables apart from the SQLite and double-underscore ones Schema skips.
        Assert.Equal(ModelSchema(db), db.Schema());
        var admins = db.With(sp => sp.GetRequiredService<IUserRepository>().ListAll());
        var admin = Assert.Single(admins);
        // A single seeded account exists: username "admin", role "admin", active, and required to
        // change its password.
        Assert.Equal(("admin", "admin", 1, 1), (admin.Username, admin.Role, admin.IsActive, admin.MustChangePassword));
        // The stored hash verifies against "admin", the seeded password.
        Assert.True(PasswordHasher.Verify("admin", admin.PasswordHash));
        // Initialization applied every migration the context knows about.
        Assert.Empty(db.With(sp => sp.GetRequiredService<TerminalDbContext>().Database.GetPendingMigrations()));
    }

    [Fact]
    public async Task Older_database_without_migration_history_is_brought_to_the_same_schema_keeping_its_rows()
    {
        using var db = new TerminalDbFixture();
        // Layout from before migrations: no history, tables the transition does not create, and
        // license_info / usage_log without the columns it adds later.
        db.Exec($"""
            CREATE TABLE users (id INTEGER PRIMARY KEY AUTOINCREMENT, username TEXT NOT NULL UNIQUE, password_hash TEXT NOT NULL,
              role TEXT NOT NULL, full_name TEXT, is_active INTEGER DEFAULT 1, created_at TEXT, last_login TEXT);
            CREATE TABLE recipes (id INTEGER PRIMARY KEY AUTOINCREMENT, recipe_id TEXT NOT NULL UNIQUE, recipe_name TEXT NOT NULL,
              product_key TEXT NOT NULL, description TEXT NOT NULL, author TEXT NOT NULL, version TEXT NOT NULL, recipe_data TEXT NOT NULL,
              is_system INTEGER NOT NULL, created_by INTEGER, created_at TEXT, algorithm_type TEXT NOT NULL);
            CREATE TABLE test_records (id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER, sample_id TEXT NOT NULL, sample_info TEXT,
              recipe_id TEXT, product_key TEXT, status TEXT, error_message TEXT, created_at TEXT, completed_at TEXT, synced_at TEXT,
              cloud_id TEXT, strip_insert_time TEXT);
            CREATE TABLE images (id INTEGER PRIMARY KEY AUTOINCREMENT, test_record_id INTEGER, filename TEXT NOT NULL, file_path TEXT NOT NULL,
              capture_time TEXT, image_type TEXT, step_number INTEGER, file_size INTEGER, cloud_url TEXT, synced INTEGER DEFAULT 0);
            CREATE TABLE reports (id INTEGER PRIMARY KEY AUTOINCREMENT, test_record_id INTEGER, report_path TEXT, report_format TEXT NOT NULL, generated_at TEXT);
            CREATE TABLE devices (id INTEGER PRIMARY KEY AUTOINCREMENT, device_name TEXT, ip_address TEXT, port INTEGER NOT NULL, last_seen TEXT);
            CREATE TABLE app_config (key TEXT PRIMARY KEY, value TEXT);
            CREATE TABLE sync_queue (id INTEGER PRIMARY KEY AUTOINCREMENT, record_id INTEGER, action TEXT NOT NULL, status TEXT NOT NULL,
              retry_count INTEGER DEFAULT 0, created_at TEXT);
            CREATE TABLE analysis_results (id INTEGER PRIMARY KEY AUTOINCREMENT, test_record_id INTEGER, image_path TEXT, num_dots_detected INTEGER,
              dots_json TEXT, processing_time_ms INTEGER, success INTEGER, error_message TEXT, analyzed_at TEXT);
            CREATE TABLE license_info (id INTEGER PRIMARY KEY, total_uses INTEGER DEFAULT 0, consumed_uses INTEGER DEFAULT 0,
              last_sync_at TEXT, updated_at TEXT, CHECK (id = 1));
            CREATE TABLE usage_log (id INTEGER PRIMARY KEY AUTOINCREMENT, test_record_id INTEGER, idempotency_key TEXT NOT NULL UNIQUE,
              balance_before INTEGER, balance_after INTEGER, was_offline INTEGER DEFAULT 0, synced INTEGER DEFAULT 0, consumed_at TEXT NOT NULL);
            INSERT INTO users (username, password_hash, role, full_name) VALUES ('alice', '{PasswordHasher.Hash("pw")}', 'operator', 'Alice');
            INSERT INTO test_records (id, user_id, sample_id, status) VALUES (7, 1, 'S-7', 'done');
            INSERT INTO license_info (id, total_uses, consumed_uses) VALUES (1, 10, 3);
            INSERT INTO usage_log (test_record_id, idempotency_key, consumed_at) VALUES (7, 'k7', '2026-01-01');
            """);

        // Initialization upgrades this file in place and adds the migration history.
        await db.InitializeAsync();

        // A second, empty fixture serves as the reference: the upgraded file must end up with the
        // same tables and columns a new database gets.
        using var fresh = new TerminalDbFixture();
        await fresh.InitializeAsync();
        Assert.Equal(fresh.Schema(), db.Schema());
        db.With(sp =>
        {
            var users = sp.GetRequiredService<IUserRepository>();
            var alice = users.FindForLogin("alice")!;
            // alice keeps id 1 and her full name. Unlike the seeded admin, she is not asked to
            // change her password.
            Assert.Equal((1, "Alice", 0), (alice.Id, alice.FullName, alice.MustChangePassword));
            // Her existing password hash still verifies, so the upgrade left it unchanged.
            Assert.True(PasswordHasher.Verify("pw", alice.PasswordHash));
            // The admin account is added next to the existing user, and it must change its
            // password.
            Assert.Equal(1, users.FindForLogin("admin")!.MustChangePassword);
            var rec = sp.GetRequiredService<ITestRecordRepository>().FindTestRecord(7)!;
            // The old status 'done' reads back as completion status "completed". The added
            // UploadAbandoned column comes in as 0.
            Assert.Equal(("S-7", "completed", 0), (rec.SampleId, rec.CompletionStatus, rec.UploadAbandoned));
            var lic = sp.GetRequiredService<ILicenseRepository>();
            // The licence totals written before the upgrade are kept.
            Assert.Equal((10, 3), (lic.GetLicenseInfo()!.TotalUses, lic.GetLicenseInfo()!.ConsumedUses));
            // The old usage row had synced defaulted to 0, so it is listed as unsynced.
            Assert.Equal("k7", Assert.Single(lic.ListUnsynced()).IdempotencyKey);
            Assert.Empty(sp.GetRequiredService<TerminalDbContext>().Database.GetPendingMigrations());
            return 0;
        });
    }
}
