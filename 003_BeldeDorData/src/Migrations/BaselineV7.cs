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
            // way.
            migrationBuilder.CreateTable(
                name: "users",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    username = t.Column<string>(type: "TEXT", nullable: false),
                    password_hash = t.Column<string>(type: "TEXT", nullable: false),
                    display_name = t.Column<string>(type: "TEXT", nullable: false),
                    department = t.Column<string>(type: "TEXT", nullable: true),
                    created_at = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP"),
                    updated_at = t.Column<string>(type: "TIMESTAMP", nullable: true),
                    is_active = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_users", x => x.id);
                    // SQLite compares text with BINARY collation by default, so this constraint
                    // treats "Alice" and "alice" as different usernames.
                    table.UniqueConstraint("AK_users_username", x => x.username);
                });

            // A new recipe gets is_active 0 unless the insert sets it, while users, calibration
            // profiles and products start with 1.
            migrationBuilder.CreateTable(
                name: "recipes",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    recipe_id = t.Column<string>(type: "TEXT", nullable: false),
                    name = t.Column<string>(type: "TEXT", nullable: false),
                    product_key = t.Column<string>(type: "TEXT", nullable: false),
                    description = t.Column<string>(type: "TEXT", nullable: true, defaultValue: ""),
                    category = t.Column<string>(type: "TEXT", nullable: true, defaultValue: ""),
                    version = t.Column<string>(type: "TEXT", nullable: true, defaultValue: "1.0"),
                    recipe_json = t.Column<string>(type: "TEXT", nullable: false),
                    is_active = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    sync_status = t.Column<int>(type: "INTEGER", nullable: true),
                    created_at = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP"),
                    recipe_hash = t.Column<string>(type: "TEXT", nullable: true, defaultValue: "")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_recipes", x => x.id);
                    // recipe_id is a text key apart from the integer id, and each value may appear
                    // only once. An import that repeats a recipe_id fails.
                    table.UniqueConstraint("AK_recipes_recipe_id", x => x.recipe_id);
                });

            // No foreign keys are declared in this migration, so the database does not check
            // recipe_id or the test_record_id columns of other tables, and deleting a record
            // leaves rows that point to it. result starts as "pending" while overall_status starts
            // as "completed"; the two defaults are independent.
            migrationBuilder.CreateTable(
                name: "test_records",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    recipe_id = t.Column<int>(type: "INTEGER", nullable: true),
                    record_id = t.Column<string>(type: "TEXT", nullable: false),
                    @operator = t.Column<string>(type: "TEXT", nullable: true),
                    patient_id = t.Column<string>(type: "TEXT", nullable: true),
                    test_date = t.Column<string>(type: "TIMESTAMP", nullable: true),
                    analysis_lot = t.Column<string>(type: "TEXT", nullable: true, defaultValue: ""),
                    result = t.Column<string>(type: "TEXT", nullable: true, defaultValue: "pending"),
                    considered = t.Column<string>(type: "TEXT", nullable: true),
                    created_at = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP"),
                    synced_at = t.Column<string>(type: "TIMESTAMP", nullable: true),
                    manual_result_reason = t.Column<string>(type: "TEXT", nullable: true),
                    analysis_end_time = t.Column<string>(type: "TIMESTAMP", nullable: true),
                    camera_serial = t.Column<string>(type: "TEXT", nullable: true, defaultValue: ""),
                    image_count = t.Column<int>(type: "INTEGER", nullable: true),
                    ai_result_id = t.Column<string>(type: "TEXT", nullable: true),
                    analysis_duration_ms = t.Column<int>(type: "INTEGER", nullable: true),
                    sync_status = t.Column<int>(type: "INTEGER", nullable: true),
                    ai_model_version = t.Column<string>(type: "TEXT", nullable: true),
                    extended_data = t.Column<string>(type: "TEXT", nullable: true),
                    error_message = t.Column<string>(type: "TEXT", nullable: true),
                    overall_status = t.Column<string>(type: "TEXT", nullable: false, defaultValue: "completed"),
                    notes = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_test_records", x => x.id);
                });

            // file_path and cropped_image_path are both required, so an image row needs both paths
            // when it is inserted. file_size_bytes is a long; SQLite INTEGER holds 64 bits, so
            // large files fit.
            migrationBuilder.CreateTable(
                name: "images",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    file_path = t.Column<string>(type: "TEXT", nullable: false),
                    cropped_image_path = t.Column<string>(type: "TEXT", nullable: false),
                    capture_timestamp = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP"),
                    image_type = t.Column<string>(type: "TEXT", nullable: true, defaultValue: "capture"),
                    capture_index = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    file_size_bytes = t.Column<long>(type: "INTEGER", nullable: false, defaultValue: 0),
                    upload_url = t.Column<string>(type: "TEXT", nullable: true),
                    uploaded_to_box = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_images", x => x.id);
                });

            // report_format falls back to "pdf" when the insert leaves it out.
            migrationBuilder.CreateTable(
                name: "reports",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    report_path = t.Column<string>(type: "TEXT", nullable: true),
                    report_format = t.Column<string>(type: "TEXT", nullable: true, defaultValue: "pdf"),
                    created_at = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_reports", x => x.id);
                });

            // A device row gets timeout_seconds 80 unless the insert sets another value.
            migrationBuilder.CreateTable(
                name: "devices",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    device_name = t.Column<string>(type: "TEXT", nullable: true),
                    server_url = t.Column<string>(type: "TEXT", nullable: true),
                    timeout_seconds = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 80),
                    created_at = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_devices", x => x.id);
                });

            // Settings are key/value text pairs; the key is the primary key, so each setting name
            // appears once and a second write to it must update the row.
            migrationBuilder.CreateTable(
                name: "app_config",
                columns: t => new
                {
                    key = t.Column<string>(type: "TEXT", nullable: false),
                    value = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_app_config", x => x.key);
                });

            // last_attempt takes the insert time by default, so a new queue row shows an attempt
            // time before any attempt is made. retry_count starts at 0.
            migrationBuilder.CreateTable(
                name: "sync_queue",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    entity_type = t.Column<string>(type: "TEXT", nullable: false),
                    status = t.Column<string>(type: "TEXT", nullable: true, defaultValue: "pending"),
                    retry_count = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    last_attempt = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_queue", x => x.id);
                });

            // sample_organ, organ_result and analysis_duration_ms are NOT NULL with default 0, so
            // a row inserted without them reads 0, not NULL.
            migrationBuilder.CreateTable(
                name: "analysis_results",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    analysis_type = t.Column<string>(type: "TEXT", nullable: true),
                    sample_organ = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    result_json = t.Column<string>(type: "TEXT", nullable: true),
                    organ_result = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    analysis_duration_ms = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    output_image_path = t.Column<string>(type: "TEXT", nullable: true),
                    created_at = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_analysis_results", x => x.id);
                });

            // The curve parameters a, b, c and d_param and r_squared are nullable, so a profile
            // can be stored before any fit exists. unit defaults to "ng/mL", the same default as
            // in concentration_results.
            migrationBuilder.CreateTable(
                name: "calibration_profiles",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    product_key = t.Column<string>(type: "TEXT", nullable: false),
                    lot_number = t.Column<string>(type: "TEXT", nullable: false),
                    camera_serial = t.Column<string>(type: "TEXT", nullable: false),
                    unit = t.Column<string>(type: "TEXT", nullable: true, defaultValue: "ng/mL"),
                    a = t.Column<double>(type: "REAL", nullable: true),
                    d_param = t.Column<double>(type: "REAL", nullable: true),
                    c = t.Column<double>(type: "REAL", nullable: true),
                    b = t.Column<double>(type: "REAL", nullable: true),
                    data_points = t.Column<string>(type: "TEXT", nullable: true),
                    fit_model = t.Column<string>(type: "TEXT", nullable: true),
                    r_squared = t.Column<double>(type: "REAL", nullable: true),
                    updated_at = t.Column<string>(type: "TIMESTAMP", nullable: true),
                    created_at = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP"),
                    is_active = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    note = t.Column<string>(type: "TEXT", nullable: true),
                    version = t.Column<int>(type: "INTEGER", nullable: true),
                    created_by = t.Column<string>(type: "TEXT", nullable: true),
                    sync_status = t.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_calibration_profiles", x => x.id);
                    // The unique key is on product_key alone, so only one calibration profile can
                    // exist per product key, whatever its lot_number or camera_serial. Inserting a
                    // profile with a known product key fails.
                    table.UniqueConstraint("AK_calibration_profiles_product_key", x => x.product_key);
                });

            // Lookups of calibration profiles by product key use this index.
            migrationBuilder.CreateIndex(
                name: "idx_calibration_product",
                table: "calibration_profiles",
                column: "product_key");

            // test_record_id is NOT NULL here, unlike the other tables that hold one, so every
            // concentration result must name its record. concentration_value also has no default
            // and must be given.
            migrationBuilder.CreateTable(
                name: "concentration_results",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: false),
                    line_position_px = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    line_index = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    control_position_px = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    concentration_value = t.Column<double>(type: "REAL", nullable: false),
                    raw_signal = t.Column<double>(type: "REAL", nullable: true),
                    unit = t.Column<string>(type: "TEXT", nullable: true, defaultValue: "ng/mL"),
                    is_out_of_range = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    product_key = t.Column<string>(type: "TEXT", nullable: true),
                    calibration_id = t.Column<int>(type: "INTEGER", nullable: true),
                    created_at = t.Column<string>(type: "TIMESTAMP", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_concentration_results", x => x.id);
                });

            // Reading all concentration results of one record uses this index.
            migrationBuilder.CreateIndex(
                name: "idx_concentration_record",
                table: "concentration_results",
                column: "test_record_id");

            migrationBuilder.CreateTable(
                name: "license_info",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false),
                    is_valid = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    offline_grace_days = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    license_key = t.Column<string>(type: "TEXT", nullable: true),
                    issued_at = t.Column<string>(type: "TEXT", nullable: true),
                    expires_at = t.Column<string>(type: "TEXT", nullable: true),
                    customer = t.Column<string>(type: "TEXT", nullable: true),
                    max_devices = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    features = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_license_info", x => x.id);
                    // The check pins id to 1, so license_info holds at most one row. Since id has
                    // no autoincrement, every insert must give id 1, and a second insert fails on
                    // the primary key, so later changes have to update that row.
                    table.CheckConstraint("CK_license_info_id", "id = 1");
                });

            // created_at is plain TEXT with no default, as in products and license_info, so it
            // stays NULL unless the caller writes it. sync_status and retry_count start at 0.
            migrationBuilder.CreateTable(
                name: "usage_log",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    test_record_id = t.Column<int>(type: "INTEGER", nullable: true),
                    idempotency_key = t.Column<string>(type: "TEXT", nullable: false),
                    product_id = t.Column<int>(type: "INTEGER", nullable: true),
                    image_count = t.Column<int>(type: "INTEGER", nullable: true),
                    sync_status = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    retry_count = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    event_type = t.Column<string>(type: "TEXT", nullable: false),
                    event_payload = t.Column<string>(type: "TEXT", nullable: true),
                    created_at = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_usage_log", x => x.id);
                    // A second usage event with an idempotency_key already present fails on this
                    // constraint, so an event written again on retry is stored only once.
                    table.UniqueConstraint("AK_usage_log_idempotency_key", x => x.idempotency_key);
                });

            // The product id has no autoincrement, so rows keep the id the caller gives. version,
            // product_key, product_detail_json and synced_at have no default, so every insert must
            // set them.
            migrationBuilder.CreateTable(
                name: "products",
                columns: t => new
                {
                    id = t.Column<int>(type: "INTEGER", nullable: false),
                    version = t.Column<int>(type: "INTEGER", nullable: false),
                    product_code = t.Column<string>(type: "TEXT", nullable: true),
                    product_key = t.Column<string>(type: "TEXT", nullable: false),
                    producer_tenant_id = t.Column<string>(type: "TEXT", nullable: true),
                    display_name = t.Column<string>(type: "TEXT", nullable: true),
                    product_detail_json = t.Column<string>(type: "TEXT", nullable: false),
                    description = t.Column<string>(type: "TEXT", nullable: true),
                    unit = t.Column<string>(type: "TEXT", nullable: true),
                    is_active = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    created_at = t.Column<string>(type: "TEXT", nullable: true),
                    updated_at = t.Column<string>(type: "TEXT", nullable: true),
                    synced_at = t.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_products", x => x.id);
                    // One cached product per product key; storing a newer version for a key means
                    // updating the row, not inserting another.
                    table.UniqueConstraint("AK_products_product_key", x => x.product_key);
                });

            migrationBuilder.CreateIndex(
                name: "idx_products_producer",
                table: "products",
                column: "producer_tenant_id");
        }
    }
}
