/*
 * Brings an existing terminal database up to the current schema before EF Core migrations run,
 * then seeds a default admin account. InitializeAsync first calls BaselineTransitionAsync on its
 * own connection. If a users table exists, that method creates the migrations history table and
 * records the baseline migration as applied. It then creates missing tables, adds missing columns
 * and creates indexes, each step idempotent so repeat runs change nothing. Only afterwards does
 * MigrateAsync run in a fresh scope, applying just the migrations not yet listed in history.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BeldeDor.Data.Terminal.Entities;
using BeldeDor.Data.Terminal.Repositories;
using BeldeDor.Data.Terminal.Security;

namespace BeldeDor.Data.Terminal;

public class TerminalDataInitializer
{
    /// <summary>
    /// Root provider kept so InitializeAsync can open its own scope; the scoped context and
    /// repositories come from that scope and are disposed with it.
    /// </summary>
    private readonly IServiceProvider _sp;

    public TerminalDataInitializer(IServiceProvider sp) => _sp = sp;

    public async Task InitializeAsync(string dbPath)
    {
        // Must precede MigrateAsync, or migrations would try to apply the baseline migration onto
        // tables that already exist.
        await BaselineTransitionAsync(dbPath);

        using var scope = _sp.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<TerminalDbContext>();
        await ctx.Database.MigrateAsync();
        // Runs after migrations so the users table is present with its current columns.
        EnsureDefaultAdmin(scope.ServiceProvider.GetRequiredService<IUserRepository>());
    }

    /// <summary>无 admin 账号时创建本地默认账号 admin / admin（已有用户不修改）。</summary>
    private static void EnsureDefaultAdmin(IUserRepository users)
    {
        // Checks the username, not the role: other admin-role users do not stop this account from
        // being added.
        if (users.ExistsUsername("admin")) return;

        users.Add(new User
        {
            Username = "admin",
            PasswordHash = PasswordHasher.Hash("admin"),
            Role = "admin",
            FullName = "管理员",
            IsActive = 1,
            MustChangePassword = 1
        });
    }

    /// <summary>
    /// 历史库统一补偿到最新结构。
    /// V4: CalibrationProfiles 缺失则建。
    /// V3: LicenseInfo HMAC 列缺失则补。
    /// V2: UsageLog prev_hash/own_hash 缺失则补。
    /// 之后  : MigrateAsync 只 apply 真正未应用的 Migration。
    /// </summary>
    private async Task BaselineTransitionAsync(string dbPath)
    {
        // A separate connection to the same file, disposed when this method returns.
        await using var conn = new SqliteConnection($"Data Source={dbPath}");
        await conn.OpenAsync();

        // No users table is taken to mean a new database; nothing is patched and MigrateAsync
        // builds the whole schema.
        if (!await TableExistsAsync(conn, "users")) return;

        // 必须先确保 migration tracking 表存在
        await using (var ensureHist = conn.CreateCommand())
        {
            // Same layout EF Core uses for its history table, so MigrateAsync reads this table
            // rather than creating it.
            ensureHist.CommandText = @"CREATE TABLE IF NOT EXISTS ""__EFMigrationsHistory"" (
                ""MigrationId"" TEXT NOT NULL CONSTRAINT ""PK___EFMigrationsHistory"" PRIMARY KEY,
                ""ProductVersion"" TEXT NOT NULL
            )";
            await ensureHist.ExecuteNonQueryAsync();
        }

        // 将 BaselineV7 记为已应用
        await using (var markBaseline = conn.CreateCommand())
        {
            // INSERT OR IGNORE relies on the MigrationId primary key, so a database already marked
            // keeps its existing row.
            markBaseline.CommandText = """
                                 INSERT OR IGNORE INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
                                 VALUES ('20260702000000_BaselineV7', '8.0.8')
                                 """;
            await markBaseline.ExecuteNonQueryAsync();
        }

        // ---- V4 补偿：确保 calibration_profiles 及所有 Terminal 表存在
        await EnsureTableAsync(conn, "calibration_profiles", """
            CREATE TABLE IF NOT EXISTS calibration_profiles (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            product_key TEXT NOT NULL UNIQUE,
            algorithm TEXT NOT NULL,
            parameters_json TEXT NOT NULL,
            concentration_unit TEXT DEFAULT 'ng/mL',
            signal_range_min REAL,
            signal_range_max REAL,
            concentration_range_min REAL,
            concentration_range_max REAL,
            standards_json TEXT,
            dot_mapping_json TEXT,
            r_squared REAL,
            valid_until TIMESTAMP,
            imported_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            is_active INTEGER DEFAULT 1,
            calibration_id TEXT,
            version_seq INTEGER,
            producer_name TEXT,
            producer_id INTEGER
            )
        """);

        // Tables created here already include the later columns, so the matching EnsureColumnAsync
        // calls below find them and do nothing.
        await EnsureTableAsync(conn, "concentration_results", """
            CREATE TABLE IF NOT EXISTS concentration_results (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            test_record_id INTEGER NOT NULL,
            dot_index INTEGER DEFAULT 0,
            grid_row INTEGER DEFAULT 0,
            grid_col INTEGER DEFAULT 0,
            signal_value REAL NOT NULL,
            concentration REAL,
            concentration_unit TEXT DEFAULT 'ng/mL',
            is_abnormal INTEGER DEFAULT 0,
            algorithm TEXT,
            calibration_profile_id INTEGER,
            created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )
        """);

        // CHECK (id = 1) limits this table to a single row.
        await EnsureTableAsync(conn, "license_info", """
            CREATE TABLE IF NOT EXISTS license_info (
            id INTEGER PRIMARY KEY,
            total_uses INTEGER DEFAULT 0,
            consumed_uses INTEGER DEFAULT 0,
            last_sync_at TEXT,
            updated_at TEXT,
            device_serial TEXT,
            hmac TEXT,
            offline_uses_since_sync INTEGER NOT NULL DEFAULT 0,
            last_known_good_utc TEXT,
            CHECK (id = 1)
            )
        """);

        // The UNIQUE idempotency_key makes a second insert with the same key fail instead of
        // adding a duplicate row.
        await EnsureTableAsync(conn, "usage_log", """
            CREATE TABLE IF NOT EXISTS usage_log (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            test_record_id INTEGER,
            idempotency_key TEXT NOT NULL UNIQUE,
            balance_before INTEGER,
            balance_after INTEGER,
            was_offline INTEGER DEFAULT 0,
            synced INTEGER DEFAULT 0,
            consumed_at TEXT NOT NULL,
            prev_hash TEXT,
            own_hash TEXT
            )
        """);

        await EnsureTableAsync(conn, "products", """
            CREATE TABLE IF NOT EXISTS products (
            id INTEGER PRIMARY KEY,
            producer_tenant_id INTEGER NOT NULL,
            producer_name TEXT,
            product_key TEXT NOT NULL UNIQUE,
            product_name TEXT,
            algorithm_type TEXT,
            recipe_json TEXT NOT NULL,
            calibration_json TEXT,
            version TEXT,
            version_seq INTEGER DEFAULT 1,
            calibration_id TEXT,
            calibration_version TEXT,
            synced_at TEXT NOT NULL
            )
        """);

        // Added later within LicenseInfo（原地升级补充列）
        await EnsureColumnAsync(conn, "license_info", "device_serial", "TEXT");
        await EnsureColumnAsync(conn, "license_info", "hmac", "TEXT");
        // SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is given; existing
        // rows receive that default, here 0.
        await EnsureColumnAsync(conn, "license_info", "offline_uses_since_sync", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(conn, "license_info", "last_known_good_utc", "TEXT");
        await EnsureColumnAsync(conn, "usage_log", "prev_hash", "TEXT");
        await EnsureColumnAsync(conn, "usage_log", "own_hash", "TEXT");

        // TestRecords
        await EnsureColumnAsync(conn, "test_records", "remark", "TEXT DEFAULT ''");
        // test_records has no EnsureTableAsync call, so these steps expect the table to exist
        // already.
        await EnsureColumnAsync(conn, "test_records", "producer_tenant_id", "INTEGER");
        await EnsureColumnAsync(conn, "test_records", "producer_name", "TEXT");
        await EnsureColumnAsync(conn, "test_records", "product_id", "INTEGER");
        await EnsureColumnAsync(conn, "test_records", "product_version_seq", "INTEGER");
        await EnsureColumnAsync(conn, "test_records", "calibration_version", "TEXT");
        await EnsureColumnAsync(conn, "test_records", "prev_hash", "TEXT");
        await EnsureColumnAsync(conn, "test_records", "own_hash", "TEXT");
        // Rows that predate this column read as 'completed' once it is added.
        await EnsureColumnAsync(conn, "test_records", "completion_status", "TEXT NOT NULL DEFAULT 'completed'");
        await EnsureColumnAsync(conn, "test_records", "error_key", "TEXT");

        // CalibrationProfiles
        await EnsureColumnAsync(conn, "calibration_profiles", "calibration_id", "TEXT");
        await EnsureColumnAsync(conn, "calibration_profiles", "version_seq", "INTEGER");
        await EnsureColumnAsync(conn, "calibration_profiles", "producer_name", "TEXT");
        await EnsureColumnAsync(conn, "calibration_profiles", "producer_id", "INTEGER");

        // Indexes come last, after every table and column they name has been ensured.
        await EnsureIndexAsync(conn, "idx_concentration_record", "concentration_results", "test_record_id");
        await EnsureIndexAsync(conn, "idx_calibration_product", "calibration_profiles", "product_key");
        await EnsureIndexAsync(conn, "idx_products_producer", "products", "producer_tenant_id");
    }

    // ---- 公共补偿方法 ----

    private static async Task<bool> TableExistsAsync(SqliteConnection conn, string table)
    {
        await using var cmd = conn.CreateCommand();
        // The table name is bound as the $t parameter rather than inserted into the SQL text.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=$t";
        cmd.Parameters.AddWithValue("$t", table);
        var name = await cmd.ExecuteScalarAsync();
        // ExecuteScalarAsync yields null when no row matches; the DBNull test covers a row whose
        // name value is NULL.
        return name is not null and not DBNull;
    }

    private static async Task EnsureTableAsync(SqliteConnection conn, string table, string ddl)
    {
        // The sqlite_master check skips the DDL entirely, and the IF NOT EXISTS inside the DDL
        // guards the same case again.
        if (await TableExistsAsync(conn, table)) return;
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = ddl;
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task EnsureColumnAsync(SqliteConnection conn, string table, string column, string typeAndDefault)
    {
        await using var check = conn.CreateCommand();
        check.CommandText = $"PRAGMA table_info({table})";
        var names = new HashSet<string>();
        await using (var r = await check.ExecuteReaderAsync())
        {
            var idx = r.GetOrdinal("name");
            while (await r.ReadAsync()) names.Add(r.GetString(idx));
        }

        // Returning when the column is already present is what makes each call repeatable.
        if (names.Contains(column)) return;
        await using var alter = conn.CreateCommand();
        // Example: ("usage_log", "prev_hash", "TEXT") runs ALTER TABLE usage_log ADD COLUMN
        // prev_hash TEXT.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {typeAndDefault}";
        await alter.ExecuteNonQueryAsync();
    }

    private static async Task EnsureIndexAsync(SqliteConnection conn, string name, string table, string column)
    {
        await using var cmd = conn.CreateCommand();
        // IF NOT EXISTS matches on the index name only, so an existing index with that name is
        // left as it is, whatever its columns. Example: idx_products_producer becomes CREATE INDEX
        // IF NOT EXISTS idx_products_producer ON products (producer_tenant_id).
        cmd.CommandText = $"CREATE INDEX IF NOT EXISTS {name} ON {table} ({column})";
        await cmd.ExecuteNonQueryAsync();
    }
}
