/*
 * Builds the terminal's SQLite schema in one step: Up creates every table and index of the
 * TerminalDbContext model on an empty database. Each CreateTable and CreateIndex call only records
 * an operation on migrationBuilder, and EF Core runs them in the order they were added, so each
 * index is added after the table it covers. Timestamps are stored as TEXT, and flags and counters
 * as INTEGER. Tables refer to each other only through plain integer or text columns such as
 * test_record_id and product_key. The Migration attribute gives the id that EF Core writes to its
 * history table once Up has run, which is how it knows not to apply this baseline again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BeldeDor.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(BeldeDor.Data.Terminal.TerminalDbContext))]
    [Migration("20260702000000_BaselineV7")]
    public partial class BaselineV7 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With the Autoincrement annotation SQLite adds AUTOINCREMENT, so an id is never
            // handed out again after its row is deleted. The same holds for every table built this
            // way. Columns and indexes follow BaselineV7.Designer.cs.
            migrationBuilder.CreateTable(
                name: "users",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    username = t.Column<string>(type: "TEXT", nullable: false),
                    password_hash = t.Column<string>(type: "TEXT", nullable: false),
                    role = t.Column<string>(type: "TEXT", nullable: false),
                    full_name = t.Column<string>(type: "TEXT", nullable: true),
                    created_at = t.Column<string>(type: "TEXT", nullable: true),
                    last_login = t.Column<string>(type: "TEXT", nullable: true),
                    is_active = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1)
                },
                constraints: table =>
                {
                    // The key name follows EF Core's usual PK_<table> pattern, and every later
                    // table uses the same pattern, so code or SQL that refers to a key by name can
                    // rely on it.
                    table.PrimaryKey("PK_users", x => x.id);
                });

            // SQLite compares text with BINARY collation by default, so this index treats "Alice"
            // and "alice" as different usernames.
            migrationBuilder.CreateIndex(
                name: "IX_users_username",
                table: "users",
                column: "username",
                unique: true);

            // Every recipes column except id, created_by and created_at is NOT NULL with no
            // default. An insert must therefore supply recipe_id, recipe_name, product_key,
            // description, author, version, recipe_data, is_system and algorithm_type, or SQLite
            // rejects the row. created_by is a plain nullable integer, so a recipe can exist with
            // no creator recorded.
            migrationBuilder.CreateTable(
                name: "recipes",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    recipe_id = t.Column<string>(type: "TEXT", nullable: false),
                    recipe_name = t.Column<string>(type: "TEXT", nullable: false),
                    product_key = t.Column<string>(type: "TEXT", nullable: false),
                    description = t.Column<string>(type: "TEXT", nullable: false),
                    author = t.Column<string>(type: "TEXT", nullable: false),
                    version = t.Column<string>(type: "TEXT", nullable: false),
                    recipe_data = t.Column<string>(type: "TEXT", nullable: false),
                    is_system = t.Column<int>(type: "INTEGER", nullable: false),
                    created_by = t.Column<int>(type: "INTEGER", nullable: true),
                    created_at = t.Column<string>(type: "TEXT", nullable: true),
                    algorithm_type = t.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The integer id is the row key, while recipe_id is a separate text identifier
                    // that gets its own unique index below. Other tables such as test_records
                    // point to recipes through the text recipe_id, not through this integer id.
                    table.PrimaryKey("PK_recipes", x => x.id);
                });

            // recipe_id is unique under SQLite's default BINARY collation. A second row with
            // recipe_id "A" fails on this index, but "A" and "a" are both accepted as different
            // recipes.
            migrationBuilder.CreateIndex(
                name: "IX_recipes_recipe_id",
                table: "recipes",
                column: "recipe_id",
                unique: true);

            // No foreign keys are declared in this migration, so the database does not check
            // user_id or the test_record_id columns of other tables, and deleting a record leaves
            // rows that point to it. completion_status starts as "completed" when an insert leaves
            // it out.
            migrationBuilder.CreateTable(
                name: "test_records",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    user_id = t.Column<int>(type: "INTEGER", nullable: true),
                    sample_id = t.Column<string>(type: "TEXT", nullable: false),
                    sample_info = t.Column<string>(type: "TEXT", nullable: true),
                    recipe_id = t.Column<string>(type: "TEXT", nullable: true),
                    product_key = t.Column<string>(type: "TEXT", nullable: true),
                    status = t.Column<string>(type: "TEXT", nullable: true),
                    remark = t.Column<string>(type: "TEXT", nullable: true),
                    error_message = t.Column<string>(type: "TEXT", nullable: true),
                    created_at = t.Column<string>(type: "TEXT", nullable: true),
                    completed_at = t.Column<string>(type: "TEXT", nullable: true),
                    synced_at = t.Column<string>(type: "TEXT", nullable: true),
                    cloud_id = t.Column<string>(type: "TEXT", nullable: true),
                    strip_insert_time = t.Column<string>(type: "TEXT", nullable: true),
                    producer_tenant_id = t.Column<int>(type: "INTEGER", nullable: true),
                    producer_name = t.Column<string>(type: "TEXT", nullable: true),
                    product_id = t.Column<int>(type: "INTEGER", nullable: true),
                    product_version_seq = t.Column<int>(type: "INTEGER", nullable: true),
                    calibration_version = t.Column<string>(type: "TEXT", nullable: true),
                    prev_hash = t.Column<string>(type: "TEXT", nullable: true),
                    own_hash = t.Column<string>(type: "TEXT", nullable: true),
                    completion_status = t.Column<string>(type: "TEXT", nullable: false, defaultValue: "completed"),
                    error_key = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Images, reports, analysis_results, concentration_results and usage_log all
                    // point back to this key through their test_record_id column. No other index
                    // is created on test_records, so lookups by sample_id, status or cloud_id read
                    // the whole table. prev_hash and own_hash are kept as nullable text, and the
                    // schema enforces nothing about their contents.
                    table.PrimaryKey("PK_test_records", x => x.id);
                });

            // filename and file_path are both required, so an image row needs both when it is
            // inserted. file_size is a long; SQLite INTEGER holds 64 bits, so large files fit.
            migrationBuilder.CreateTable(
                name: "images",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    filename = t.Column<string>(type: "TEXT", nullable: false),
                    file_path = t.Column<string>(type: "TEXT", nullable: false),
                    capture_time = t.Column<string>(type: "TEXT", nullable: true),
                    image_type = t.Column<string>(type: "TEXT", nullable: true),
                    step_number = t.Column<int>(type: "INTEGER", nullable: false),
                    file_size = t.Column<long>(type: "INTEGER", nullable: false),
                    cloud_url = t.Column<string>(type: "TEXT", nullable: true),
                    synced = t.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // step_number, file_size and synced are NOT NULL with no default. A raw SQL
                    // insert that leaves any of them out fails. EF Core inserts send every mapped
                    // column, so they normally carry a value.
                    table.PrimaryKey("PK_images", x => x.id);
                });

            // In reports only report_format is required. A report row can be written before its
            // path or generation time is known, and a null test_record_id is accepted.
            migrationBuilder.CreateTable(
                name: "reports",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    report_path = t.Column<string>(type: "TEXT", nullable: true),
                    report_format = t.Column<string>(type: "TEXT", nullable: false),
                    generated_at = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // As in the other tables, the key id comes from AUTOINCREMENT, so a deleted
                    // report's id is never reused.
                    table.PrimaryKey("PK_reports", x => x.id);
                });

            // port is NOT NULL, so a device row needs one.
            migrationBuilder.CreateTable(
                name: "devices",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    device_name = t.Column<string>(type: "TEXT", nullable: true),
                    ip_address = t.Column<string>(type: "TEXT", nullable: true),
                    port = t.Column<int>(type: "INTEGER", nullable: false),
                    last_seen = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // ip_address and device_name may be null, so a device row can be stored with
                    // nothing but its port. No unique index exists on ip_address, so the same
                    // address can appear in several rows.
                    table.PrimaryKey("PK_devices", x => x.id);
                });

            // app_config is a key-value table whose text key is the primary key itself, with no
            // integer id. Each key can occur at most once, and a null value is allowed, so "key
            // present with no value" and "key absent" are two distinct states.
            migrationBuilder.CreateTable(
                name: "app_config",
                columns: t => new
                {
                    key = t.Column<string>(type: "TEXT", nullable: false),
                    value = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Because key is the primary key, inserting a key that already exists fails.
                    // Changing a setting has to update the existing row or replace it, not add a
                    // second one.
                    table.PrimaryKey("PK_app_config", x => x.key);
                });

            // action, status and retry_count are NOT NULL with no default, so each queued entry
            // must state all three when it is inserted. record_id is nullable and not tied to any
            // table by the schema. No index is created on status, so picking pending entries reads
            // the whole queue.
            migrationBuilder.CreateTable(
                name: "sync_queue",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    action = t.Column<string>(type: "TEXT", nullable: false),
                    status = t.Column<string>(type: "TEXT", nullable: false),
                    retry_count = t.Column<int>(type: "INTEGER", nullable: false),
                    created_at = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The autoincrement id also gives queue entries an order of insertion. For
                    // example, an entry with id 5 was added after one with id 4, even if the lower
                    // id was later deleted.
                    table.PrimaryKey("PK_sync_queue", x => x.id);
                });

            // num_dots_detected, processing_time_ms and success are required integers with no
            // default, so a failed analysis still needs all three. In that case error_message
            // carries the reason. Per-dot data is kept in one text column, dots_json, rather than
            // in rows of its own.
            migrationBuilder.CreateTable(
                name: "analysis_results",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    image_path = t.Column<string>(type: "TEXT", nullable: true),
                    num_dots_detected = t.Column<int>(type: "INTEGER", nullable: false),
                    dots_json = t.Column<string>(type: "TEXT", nullable: true),
                    processing_time_ms = t.Column<int>(type: "INTEGER", nullable: false),
                    success = t.Column<int>(type: "INTEGER", nullable: false),
                    error_message = t.Column<string>(type: "TEXT", nullable: true),
                    analyzed_at = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Several analysis_results rows may share one test_record_id, because the
                    // column has no unique index and may even be null.
                    table.PrimaryKey("PK_analysis_results", x => x.id);
                });

            // The range bounds and r_squared are nullable, so a profile can be stored before any
            // fit is known.
            migrationBuilder.CreateTable(
                name: "calibration_profiles",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    product_key = t.Column<string>(type: "TEXT", nullable: false),
                    algorithm = t.Column<string>(type: "TEXT", nullable: false),
                    parameters_json = t.Column<string>(type: "TEXT", nullable: false),
                    concentration_unit = t.Column<string>(type: "TEXT", nullable: false),
                    signal_range_min = t.Column<double>(type: "REAL", nullable: true),
                    signal_range_max = t.Column<double>(type: "REAL", nullable: true),
                    concentration_range_min = t.Column<double>(type: "REAL", nullable: true),
                    concentration_range_max = t.Column<double>(type: "REAL", nullable: true),
                    standards_json = t.Column<string>(type: "TEXT", nullable: true),
                    dot_mapping_json = t.Column<string>(type: "TEXT", nullable: true),
                    r_squared = t.Column<double>(type: "REAL", nullable: true),
                    valid_until = t.Column<string>(type: "TEXT", nullable: true),
                    imported_at = t.Column<string>(type: "TEXT", nullable: true),
                    is_active = t.Column<int>(type: "INTEGER", nullable: false),
                    calibration_id = t.Column<string>(type: "TEXT", nullable: true),
                    version_seq = t.Column<int>(type: "INTEGER", nullable: true),
                    producer_name = t.Column<string>(type: "TEXT", nullable: true),
                    producer_id = t.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // calibration_id, version_seq, producer_name and producer_id are nullable. A
                    // profile row therefore does not have to name the producer or version it came
                    // from. is_active is a required integer with no default.
                    table.PrimaryKey("PK_calibration_profiles", x => x.id);
                });

            // The index is unique on product_key alone, so only one calibration profile can exist
            // per product key. Lookups of calibration profiles by product key use it.
            migrationBuilder.CreateIndex(
                name: "idx_calibration_product",
                table: "calibration_profiles",
                column: "product_key",
                unique: true);

            // test_record_id is NOT NULL here, unlike the other tables that hold one, so every
            // concentration result must name its record. signal_value also has no default and
            // must be given.
            migrationBuilder.CreateTable(
                name: "concentration_results",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: false),
                    dot_index = t.Column<int>(type: "INTEGER", nullable: false),
                    grid_row = t.Column<int>(type: "INTEGER", nullable: false),
                    grid_col = t.Column<int>(type: "INTEGER", nullable: false),
                    signal_value = t.Column<double>(type: "REAL", nullable: false),
                    concentration = t.Column<double>(type: "REAL", nullable: true),
                    concentration_unit = t.Column<string>(type: "TEXT", nullable: false),
                    is_abnormal = t.Column<int>(type: "INTEGER", nullable: false),
                    algorithm = t.Column<string>(type: "TEXT", nullable: true),
                    calibration_profile_id = t.Column<int>(type: "INTEGER", nullable: true),
                    created_at = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_concentration_results", x => x.id);
                });

            // This index is not unique, so many concentration rows can share one test_record_id,
            // for example one row per dot_index of the same test. Queries that load all results of
            // one record use it instead of scanning the table.
            migrationBuilder.CreateIndex(
                name: "idx_concentration_record",
                table: "concentration_results",
                column: "test_record_id");

            // id has no Autoincrement annotation, unlike most tables here, so the inserting code
            // must set it itself. total_uses, consumed_uses and offline_uses_since_sync are
            // required integers with no default, so the row has to be written with all three
            // counters.
            migrationBuilder.CreateTable(
                name: "license_info",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false),
                    total_uses = t.Column<int>(type: "INTEGER", nullable: false),
                    consumed_uses = t.Column<int>(type: "INTEGER", nullable: false),
                    last_sync_at = t.Column<string>(type: "TEXT", nullable: true),
                    updated_at = t.Column<string>(type: "TEXT", nullable: true),
                    device_serial = t.Column<string>(type: "TEXT", nullable: true),
                    hmac = t.Column<string>(type: "TEXT", nullable: true),
                    offline_uses_since_sync = t.Column<int>(type: "INTEGER", nullable: false),
                    last_known_good_utc = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key alone would allow any number of rows with different ids. The
                    // check constraint below narrows this to a single row.
                    table.PrimaryKey("PK_license_info", x => x.id);
                    // Only id 1 passes this check, and the primary key forbids a second row with
                    // id 1, so license_info holds at most one row. An insert with id 2 fails, so
                    // the counters are changed by updating that row in place.
                    table.CheckConstraint("CK_license_info_id", "id = 1");
                });

            // consumed_at has no default, so every insert must give it.
            migrationBuilder.CreateTable(
                name: "usage_log",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    idempotency_key = t.Column<string>(type: "TEXT", nullable: false),
                    balance_before = t.Column<int>(type: "INTEGER", nullable: true),
                    balance_after = t.Column<int>(type: "INTEGER", nullable: true),
                    was_offline = t.Column<int>(type: "INTEGER", nullable: false),
                    synced = t.Column<int>(type: "INTEGER", nullable: false),
                    consumed_at = t.Column<string>(type: "TEXT", nullable: false),
                    prev_hash = t.Column<string>(type: "TEXT", nullable: true),
                    own_hash = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Each usage event gets a new autoincrement id, but retries are caught by the
                    // idempotency_key index below, not by this key. balance_before and
                    // balance_after are nullable, so an event can be logged without knowing the
                    // balance.
                    table.PrimaryKey("PK_usage_log", x => x.id);
                });

            // A second usage event with an idempotency_key already present fails on this index,
            // so an event written again on retry is stored only once.
            migrationBuilder.CreateIndex(
                name: "IX_usage_log_idempotency_key",
                table: "usage_log",
                column: "idempotency_key",
                unique: true);

            // The product id has no autoincrement, so rows keep the id the caller gives.
            // product_key, recipe_json and synced_at have no default, so every insert must set
            // them.
            migrationBuilder.CreateTable(
                name: "products",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false),
                    producer_tenant_id = t.Column<int>(type: "INTEGER", nullable: false),
                    producer_name = t.Column<string>(type: "TEXT", nullable: true),
                    product_key = t.Column<string>(type: "TEXT", nullable: false),
                    product_name = t.Column<string>(type: "TEXT", nullable: true),
                    algorithm_type = t.Column<string>(type: "TEXT", nullable: true),
                    recipe_json = t.Column<string>(type: "TEXT", nullable: false),
                    calibration_json = t.Column<string>(type: "TEXT", nullable: true),
                    version = t.Column<string>(type: "TEXT", nullable: true),
                    version_seq = t.Column<int>(type: "INTEGER", nullable: false),
                    calibration_id = t.Column<string>(type: "TEXT", nullable: true),
                    calibration_version = t.Column<string>(type: "TEXT", nullable: true),
                    synced_at = t.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Without autoincrement, the id given on insert is stored as is. Inserting a
                    // product whose id already exists fails on this key, so the same product id
                    // cannot be added twice.
                    table.PrimaryKey("PK_products", x => x.id);
                });

            // product_key is unique here, just as it is in calibration_profiles, so each key names
            // at most one product row. Comparison is case-sensitive under the BINARY collation, so
            // "P1" and "p1" count as different keys.
            migrationBuilder.CreateIndex(
                name: "IX_products_product_key",
                table: "products",
                column: "product_key",
                unique: true);

            // This index is not unique, so one producer_tenant_id can own many products. It serves
            // lookups of all products of one producer, and it is the last operation that Up
            // records.
            migrationBuilder.CreateIndex(
                name: "idx_products_producer",
                table: "products",
                column: "producer_tenant_id");
        }
    }
}
