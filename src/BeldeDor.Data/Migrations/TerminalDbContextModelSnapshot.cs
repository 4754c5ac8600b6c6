/*
 * Describes, for Entity Framework Core, the SQLite schema that TerminalDbContext maps: each
 * entity's table, its snake_case column names and SQLite storage types (INTEGER, TEXT, REAL),
 * keys, unique and plain indexes, column defaults and one check constraint. When a new migration
 * is added, EF Core compares this model with the one the context builds now and emits only the
 * differences, so this description must match what the existing migrations have already created.
 * BuildModel is the only method, and it names every entity by string, so the class compiles
 * without referring to the entity classes. No relationship between tables is declared anywhere in
 * this model.
 */
#pragma warning disable 1591
using Microsoft.EntityFrameworkCore;

namespace BeldeDor.Data.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::BeldeDor.Data.Terminal.TerminalDbContext))]
    partial class TerminalDbContextModelSnapshot : global::Microsoft.EntityFrameworkCore.Infrastructure.ModelSnapshot
    {
        /// <inheritdoc />
        protected override void BuildModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This is metadata only. It records the EF Core tooling version as a model annotation
            // and creates no table, column or index.
            modelBuilder.HasAnnotation("ProductVersion", "8.0.29");

            // Each entity below is named by its full type string. Every column gets an explicit
            // snake_case name except Id, whose column name stays the property name.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.AnalysisResultEntity", b =>
                {
                    // ValueGeneratedOnAdd on an INTEGER key lets SQLite assign the number on
                    // insert. A new row leaves Id at 0, and EF Core reads the assigned value back
                    // during SaveChanges.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Timestamps are string properties in TEXT columns, not DateTime. Ordering or
                    // range queries therefore compare text, and correct results depend on every
                    // writer using one sortable format.
                    b.Property<string>("AnalyzedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("analyzed_at");

                    // Detected dots are kept as a single JSON text value. The schema never looks
                    // inside it, so nothing checks NumDotsDetected against the number of entries
                    // in the JSON.
                    b.Property<string>("DotsJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("dots_json");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT")
                        .HasColumnName("error_message");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT")
                        .HasColumnName("image_path");

                    b.Property<int>("NumDotsDetected")
                        .HasColumnType("INTEGER")
                        .HasColumnName("num_dots_detected");

                    b.Property<int>("ProcessingTimeMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("processing_time_ms");

                    // Success is an int, not a bool, so the snapshot records no bool conversion
                    // and the column stores whatever integer the code writes.
                    b.Property<int>("Success")
                        .HasColumnType("INTEGER")
                        .HasColumnName("success");

                    // The column is nullable and no relationship is declared for it. It is
                    // therefore a plain column: no foreign-key constraint and no cascade delete,
                    // and a row may hold an id with no matching test record.
                    b.Property<int?>("TestRecordId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("test_record_id");

                    b.HasKey("Id");

                    // Passing (string)null as the schema keeps the default schema. SQLite has no
                    // schemas, so only the table name matters.
                    b.ToTable("analysis_results", (string)null);
                });

            // A key/value settings table whose primary key is the string Key. Changing a setting
            // means updating the existing row, because inserting the same key again violates the
            // primary key.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.AppConfig", b =>
                {
                    b.Property<string>("Key")
                        .HasColumnType("TEXT")
                        .HasColumnName("key");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT")
                        .HasColumnName("value");

                    // Key is not marked IsRequired, but as the primary key it can never be null.
                    b.HasKey("Key");

                    b.ToTable("app_config", (string)null);
                });

            // CachedProduct's Id has no ValueGeneratedOnAdd, so EF Core never generates it. The
            // caller must set the id, and inserting two rows with the same id fails.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.CachedProduct", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AlgorithmType")
                        .HasColumnType("TEXT")
                        .HasColumnName("algorithm_type");

                    b.Property<string>("CalibrationId")
                        .HasColumnType("TEXT")
                        .HasColumnName("calibration_id");

                    b.Property<string>("CalibrationJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("calibration_json");

                    b.Property<string>("CalibrationVersion")
                        .HasColumnType("TEXT")
                        .HasColumnName("calibration_version");

                    b.Property<string>("ProducerName")
                        .HasColumnType("TEXT")
                        .HasColumnName("producer_name");

                    b.Property<int>("ProducerTenantId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("producer_tenant_id");

                    // ProductKey is required, and through the unique index below it identifies at
                    // most one cached product. A second row with the same key fails on insert even
                    // when its Id differs.
                    b.Property<string>("ProductKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("product_key");

                    b.Property<string>("ProductName")
                        .HasColumnType("TEXT")
                        .HasColumnName("product_name");

                    // RecipeJson is a required text column. A cached product cannot be saved with
                    // a null value here.
                    b.Property<string>("RecipeJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("recipe_json");

                    b.Property<string>("SyncedAt")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("synced_at");

                    b.Property<string>("Version")
                        .HasColumnType("TEXT")
                        .HasColumnName("version");

                    // VersionSeq is a non-nullable int with no database default, so EF Core always
                    // sends its value on insert, 0 if never set.
                    b.Property<int>("VersionSeq")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version_seq");

                    b.HasKey("Id");

                    // This index is not unique, so many products can share one producer tenant id.
                    // Lookups by tenant can use it instead of scanning the whole products table.
                    b.HasIndex("ProducerTenantId")
                        .HasDatabaseName("idx_products_producer");

                    // No database name is given here, so the index name comes from EF Core's
                    // naming convention rather than an explicit string.
                    b.HasIndex("ProductKey")
                        .IsUnique();

                    b.ToTable("products", (string)null);
                });

            // A calibration profile belongs to a product through the string ProductKey, not
            // through an integer reference. The index below allows only one profile per key.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.CalibrationProfileEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Algorithm")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("algorithm");

                    b.Property<string>("CalibrationId")
                        .HasColumnType("TEXT")
                        .HasColumnName("calibration_id");

                    // Both range bounds are nullable REAL columns with no check relating them. Any
                    // ordering rule between min and max is left to the code that writes them.
                    b.Property<double?>("ConcentrationRangeMax")
                        .HasColumnType("REAL")
                        .HasColumnName("concentration_range_max");

                    b.Property<double?>("ConcentrationRangeMin")
                        .HasColumnType("REAL")
                        .HasColumnName("concentration_range_min");

                    b.Property<string>("ConcentrationUnit")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("concentration_unit");

                    b.Property<string>("DotMappingJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("dot_mapping_json");

                    b.Property<string>("ImportedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("imported_at");

                    // IsActive is stored as an int. Because ProductKey is unique, this flag cannot
                    // be used to keep several profiles for one key and mark only one active.
                    b.Property<int>("IsActive")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_active");

                    b.Property<string>("ParametersJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("parameters_json");

                    b.Property<int?>("ProducerId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("producer_id");

                    b.Property<string>("ProducerName")
                        .HasColumnType("TEXT")
                        .HasColumnName("producer_name");

                    b.Property<string>("ProductKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("product_key");

                    // This is a nullable REAL, so a profile can be saved without this value.
                    b.Property<double?>("RSquared")
                        .HasColumnType("REAL")
                        .HasColumnName("r_squared");

                    b.Property<double?>("SignalRangeMax")
                        .HasColumnType("REAL")
                        .HasColumnName("signal_range_max");

                    b.Property<double?>("SignalRangeMin")
                        .HasColumnType("REAL")
                        .HasColumnName("signal_range_min");

                    b.Property<string>("StandardsJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("standards_json");

                    b.Property<string>("ValidUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("valid_until");

                    b.Property<int?>("VersionSeq")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version_seq");

                    b.HasKey("Id");

                    // The unique index allows only one row per product key. Importing a second
                    // profile for key P1 must update the existing row; inserting a new P1 row
                    // fails with a constraint error.
                    b.HasIndex("ProductKey")
                        .IsUnique()
                        .HasDatabaseName("idx_calibration_product");

                    b.ToTable("calibration_profiles", (string)null);
                });

            // Per-dot results of a test, positioned by DotIndex, GridRow and GridCol and linked by
            // TestRecordId. The model declares no link to test_records.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.ConcentrationResultEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Algorithm")
                        .HasColumnType("TEXT")
                        .HasColumnName("algorithm");

                    b.Property<int?>("CalibrationProfileId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("calibration_profile_id");

                    // Concentration may be null, while SignalValue below is a non-nullable double.
                    // A row can therefore carry a signal with no concentration.
                    b.Property<double?>("Concentration")
                        .HasColumnType("REAL")
                        .HasColumnName("concentration");

                    // ConcentrationUnit is required, so a unit string must be stored even on rows
                    // whose Concentration is null.
                    b.Property<string>("ConcentrationUnit")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("concentration_unit");

                    b.Property<string>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<int>("DotIndex")
                        .HasColumnType("INTEGER")
                        .HasColumnName("dot_index");

                    b.Property<int>("GridCol")
                        .HasColumnType("INTEGER")
                        .HasColumnName("grid_col");

                    b.Property<int>("GridRow")
                        .HasColumnType("INTEGER")
                        .HasColumnName("grid_row");

                    // IsAbnormal is an int column. The schema enforces no range of values for it.
                    b.Property<int>("IsAbnormal")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_abnormal");

                    b.Property<double>("SignalValue")
                        .HasColumnType("REAL")
                        .HasColumnName("signal_value");

                    // Unlike the nullable test_record_id columns elsewhere, this one is a required
                    // int. Each row carries a value, 0 if never set, but no foreign key is
                    // declared.
                    b.Property<int>("TestRecordId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("test_record_id");

                    b.HasKey("Id");

                    // This non-unique index serves fetching all rows of one test record; many rows
                    // share a TestRecordId, one per dot.
                    b.HasIndex("TestRecordId")
                        .HasDatabaseName("idx_concentration_record");

                    b.ToTable("concentration_results", (string)null);
                });

            // A device entry with a generated key. Nothing makes the name, address or port unique,
            // so the same address can be stored twice.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.Device", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("DeviceName")
                        .HasColumnType("TEXT")
                        .HasColumnName("device_name");

                    b.Property<string>("IpAddress")
                        .HasColumnType("TEXT")
                        .HasColumnName("ip_address");

                    b.Property<string>("LastSeen")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_seen");

                    b.Property<int>("Port")
                        .HasColumnType("INTEGER")
                        .HasColumnName("port");

                    b.HasKey("Id");

                    b.ToTable("devices", (string)null);
                });

            // The key is not generated, so the caller chooses Id. Unlike license_info, no check
            // constraint limits how many rows this table holds.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.DeviceBindingCacheEntity", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MainProductId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("main_product_id");

                    // Main product name, producer name and UpdatedAt are required, while the two
                    // ids are non-nullable ints that default to 0 if never set.
                    b.Property<string>("MainProductName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("main_product_name");

                    b.Property<string>("ProducerName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("producer_name");

                    b.Property<int>("ProducerTenantId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("producer_tenant_id");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.ToTable("device_binding_cache", (string)null);
                });

            // A single license record. The check constraint below admits only id 1, so the table
            // can hold at most one row.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.LicenseInfoEntity", b =>
                {
                    // Id is not generated, so callers must set it explicitly. An insert with Id
                    // left at 0 is rejected by CK_license_info_id; only Id = 1 passes, and later
                    // changes must update that row.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ConsumedUses")
                        .HasColumnType("INTEGER")
                        .HasColumnName("consumed_uses");

                    b.Property<string>("DeviceSerial")
                        .HasColumnType("TEXT")
                        .HasColumnName("device_serial");

                    // The schema only stores this value as text and does no computation or
                    // verification on it.
                    b.Property<string>("Hmac")
                        .HasColumnType("TEXT")
                        .HasColumnName("hmac");

                    b.Property<string>("LastKnownGoodUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_known_good_utc");

                    b.Property<string>("LastSyncAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_sync_at");

                    // The use counters are 32-bit ints with no database defaults or checks. A
                    // value above 2,147,483,647 does not fit, and nothing stops a negative value.
                    b.Property<int>("OfflineUsesSinceSync")
                        .HasColumnType("INTEGER")
                        .HasColumnName("offline_uses_since_sync");

                    b.Property<int>("TotalUses")
                        .HasColumnType("INTEGER")
                        .HasColumnName("total_uses");

                    b.Property<string>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.ToTable("license_info", (string)null, t =>
                        {
                            // The constraint text says id while the column is named Id. SQLite
                            // matches column names case-insensitively, so the check applies to the
                            // key column, and a row with Id 2 is rejected.
                            t.HasCheckConstraint("CK_license_info_id", "id = 1");
                        });
                });

            // Cached lot entries keyed by a caller-supplied Id. Offline counters and limits are
            // stored side by side without checks, so OfflineUses may exceed MaxOfflineUses as far
            // as the database is concerned.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.ReagentLotCacheEntity", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DetectionType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("detection_type");

                    // The envelope is required JSON text. The database stores it opaquely and
                    // never inspects its content.
                    b.Property<string>("EnvelopeJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("envelope_json");

                    b.Property<string>("FirstOfflineAt")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("first_offline_at");

                    b.Property<string>("LotNo")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("lot_no");

                    b.Property<int>("MaxOfflineDays")
                        .HasColumnType("INTEGER")
                        .HasColumnName("max_offline_days");

                    b.Property<int>("MaxOfflineUses")
                        .HasColumnType("INTEGER")
                        .HasColumnName("max_offline_uses");

                    b.Property<int>("OfflineUses")
                        .HasColumnType("INTEGER")
                        .HasColumnName("offline_uses");

                    b.Property<int>("ProductId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("product_id");

                    b.Property<string>("ProductKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("product_key");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<string>("SyncedAt")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("synced_at");

                    b.HasKey("Id");

                    // The composite unique index lets each (ProductKey, LotNo) pair appear only
                    // once. Lot A1 may exist under keys P1 and P2, but a second A1 row under P1
                    // fails on insert.
                    b.HasIndex("ProductKey", "LotNo")
                        .IsUnique()
                        .HasDatabaseName("ix_reagent_lot_cache_product_lot");

                    // This call passes no schema argument, unlike the other tables. Both forms map
                    // to the default schema, so the resulting table is the same.
                    b.ToTable("reagent_lot_cache");
                });

            // Recipes have a generated integer Id plus a separate string RecipeId; most text
            // columns here are required.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.Recipe", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AlgorithmType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("algorithm_type");

                    b.Property<string>("Author")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("author");

                    b.Property<string>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    // CreatedBy is a nullable int with no declared relationship to users. A
                    // deleted or unknown user id remains stored as is.
                    b.Property<int?>("CreatedBy")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_by");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    // IsSystem is an int column without a default, so every insert writes the
                    // property's value.
                    b.Property<int>("IsSystem")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_system");

                    b.Property<string>("ProductKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("product_key");

                    b.Property<string>("RecipeData")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("recipe_data");

                    b.Property<string>("RecipeId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("recipe_id");

                    b.Property<string>("RecipeName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("recipe_name");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    // The unique index makes RecipeId a second lookup key beside Id. Saving a
                    // recipe whose RecipeId already exists fails, even with a new Id.
                    b.HasIndex("RecipeId")
                        .IsUnique();

                    b.ToTable("recipes", (string)null);
                });

            // Report rows link to a test record only through the nullable plain column
            // test_record_id.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.Report", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("GeneratedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("generated_at");

                    // ReportFormat is required, while the path and generation time may be null.
                    b.Property<string>("ReportFormat")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("report_format");

                    b.Property<string>("ReportPath")
                        .HasColumnType("TEXT")
                        .HasColumnName("report_path");

                    b.Property<int?>("TestRecordId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("test_record_id");

                    b.HasKey("Id");

                    b.ToTable("reports", (string)null);
                });

            // Work items with a required Action and Status. There is no index on Status, so
            // selecting items by status reads the whole table.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.SyncQueueItem", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    b.Property<string>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<int?>("RecordId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("record_id");

                    // RetryCount has no database default here, unlike telemetry_events. EF Core
                    // always sends the property's value on insert.
                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("retry_count");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.HasKey("Id");

                    b.ToTable("sync_queue", (string)null);
                });

            // Telemetry events with several required text fields and three int columns backed by
            // database defaults.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.TelemetryEventEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AppVersion")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("app_version");

                    b.Property<string>("ContentHash")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_hash");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("DataJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("data_json");

                    // ValueGeneratedOnAdd with HasDefaultValue(0) works like this: if the property
                    // still holds int's default 0 at insert, EF Core leaves the column out of the
                    // INSERT and SQLite fills in 0. A value such as 1 is sent explicitly. Both
                    // paths store the same value for 0.
                    b.Property<int>("Dead")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("dead")
                        .HasDefaultValue(0);

                    b.Property<string>("DeviceSerial")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("device_serial");

                    b.Property<string>("ErrorJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("error_json");

                    // EventId is required but has no unique index, so the database accepts two
                    // events with the same id.
                    b.Property<string>("EventId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("event_id");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("event_type");

                    b.Property<int>("RetryCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("retry_count")
                        .HasDefaultValue(0);

                    // Synced uses the same omitted-when-zero default as Dead and RetryCount. The
                    // composite index below puts it first.
                    b.Property<int>("Synced")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("synced")
                        .HasDefaultValue(0);

                    b.Property<string>("Timestamp")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("timestamp");

                    b.HasKey("Id");

                    // This index is not unique, so duplicate content hashes are allowed. It only
                    // speeds up lookups by hash.
                    b.HasIndex("ContentHash")
                        .HasDatabaseName("IX_telemetry_events_ContentHash");

                    // Column order matters. SQLite can use this index for a filter on Synced, such
                    // as Synced = 0, combined with ordering or ranges on CreatedAt, but not for a
                    // filter on CreatedAt alone.
                    b.HasIndex("Synced", "CreatedAt")
                        .HasDatabaseName("IX_telemetry_events_Synced_CreatedAt");

                    b.ToTable("telemetry_events", (string)null);
                });

            // The main test row. Only SampleId and CompletionStatus are required; every other
            // column here may be null or takes a default.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.TestRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CalibrationVersion")
                        .HasColumnType("TEXT")
                        .HasColumnName("calibration_version");

                    b.Property<string>("CloudId")
                        .HasColumnType("TEXT")
                        .HasColumnName("cloud_id");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("completed_at");

                    // This column is required and has a database default. If the property is null
                    // at insert, EF Core omits the column and SQLite stores 'completed'. Any other
                    // value, even an empty string, is written as given.
                    b.Property<string>("CompletionStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("completion_status")
                        .HasDefaultValue("completed");

                    b.Property<string>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("DetectionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("detection_id");

                    b.Property<string>("ErrorKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("error_key");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT")
                        .HasColumnName("error_message");

                    b.Property<string>("ImageHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("image_hash");

                    // Each row stores its own hash and a previous hash as plain TEXT. The schema
                    // does not compute or link these values between rows.
                    b.Property<string>("OwnHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("own_hash");

                    b.Property<string>("PrevHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("prev_hash");

                    b.Property<string>("ProducerName")
                        .HasColumnType("TEXT")
                        .HasColumnName("producer_name");

                    b.Property<int?>("ProducerTenantId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("producer_tenant_id");

                    b.Property<int?>("ProductId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("product_id");

                    b.Property<string>("ProductKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("product_key");

                    b.Property<int?>("ProductVersionSeq")
                        .HasColumnType("INTEGER")
                        .HasColumnName("product_version_seq");

                    // SQLite INTEGER holds 64-bit values, so this nullable long, like SeqNonce
                    // below, is stored without loss.
                    b.Property<long?>("ReaderCounter")
                        .HasColumnType("INTEGER")
                        .HasColumnName("reader_counter");

                    b.Property<string>("ReaderId")
                        .HasColumnType("TEXT")
                        .HasColumnName("reader_id");

                    b.Property<string>("ReaderSig")
                        .HasColumnType("TEXT")
                        .HasColumnName("reader_sig");

                    b.Property<string>("RecipeId")
                        .HasColumnType("TEXT")
                        .HasColumnName("recipe_id");

                    b.Property<string>("Remark")
                        .HasColumnType("TEXT")
                        .HasColumnName("remark");

                    // SampleId is required, so a test record cannot be saved with a null sample
                    // id. Nothing makes it unique.
                    b.Property<string>("SampleId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("sample_id");

                    b.Property<string>("SampleInfo")
                        .HasColumnType("TEXT")
                        .HasColumnName("sample_info");

                    b.Property<long?>("SeqNonce")
                        .HasColumnType("INTEGER")
                        .HasColumnName("seq_nonce");

                    b.Property<string>("Status")
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<string>("StripInsertTime")
                        .HasColumnType("TEXT")
                        .HasColumnName("strip_insert_time");

                    b.Property<string>("SyncedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("synced_at");

                    // This column has the same default mechanism as the telemetry flags. Leaving
                    // it 0 omits it from the INSERT, and SQLite stores 0.
                    b.Property<int>("UploadAbandoned")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("upload_abandoned")
                        .HasDefaultValue(0);

                    // Sample and contact details follow. All are nullable TEXT with no length
                    // limit and no index.
                    b.Property<string>("Barcode")
                        .HasColumnType("TEXT")
                        .HasColumnName("barcode");

                    b.Property<string>("LotNo")
                        .HasColumnType("TEXT")
                        .HasColumnName("lot_no");

                    b.Property<string>("Species")
                        .HasColumnType("TEXT")
                        .HasColumnName("species");

                    b.Property<string>("PetName")
                        .HasColumnType("TEXT")
                        .HasColumnName("pet_name");

                    b.Property<string>("PetDescription")
                        .HasColumnType("TEXT")
                        .HasColumnName("pet_description");

                    b.Property<string>("HospitalName")
                        .HasColumnType("TEXT")
                        .HasColumnName("hospital_name");

                    b.Property<string>("DoctorName")
                        .HasColumnType("TEXT")
                        .HasColumnName("doctor_name");

                    b.Property<string>("PhoneNumber")
                        .HasColumnType("TEXT")
                        .HasColumnName("phone_number");

                    // UserId is a nullable int with no relationship to users declared, so deleting
                    // a user leaves this value unchanged.
                    b.Property<int?>("UserId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("user_id");

                    b.HasKey("Id");

                    b.ToTable("test_records", (string)null);
                });

            // The entity name and table name differ here; these rows live in the images table.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.TestRecordImage", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CaptureTime")
                        .HasColumnType("TEXT")
                        .HasColumnName("capture_time");

                    b.Property<string>("CloudUrl")
                        .HasColumnType("TEXT")
                        .HasColumnName("cloud_url");

                    // FilePath and Filename are required, and FileSize is a non-nullable long
                    // stored in a 64-bit INTEGER column.
                    b.Property<string>("FilePath")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("file_path");

                    b.Property<long>("FileSize")
                        .HasColumnType("INTEGER")
                        .HasColumnName("file_size");

                    b.Property<string>("Filename")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("filename");

                    b.Property<string>("ImageType")
                        .HasColumnType("TEXT")
                        .HasColumnName("image_type");

                    b.Property<int>("StepNumber")
                        .HasColumnType("INTEGER")
                        .HasColumnName("step_number");

                    // Synced here has no database default, unlike telemetry_events.synced, so its
                    // value is always sent on insert.
                    b.Property<int>("Synced")
                        .HasColumnType("INTEGER")
                        .HasColumnName("synced");

                    // test_record_id is a nullable plain column. The images table has no index on
                    // it, so finding all images of one test scans the table.
                    b.Property<int?>("TestRecordId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("test_record_id");

                    b.HasKey("Id");

                    b.ToTable("images", (string)null);
                });

            // Usage entries with nullable balances, a hash pair, and a unique idempotency key.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.UsageLogEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Both balances are nullable ints, so an entry can be recorded without before
                    // or after values.
                    b.Property<int?>("BalanceAfter")
                        .HasColumnType("INTEGER")
                        .HasColumnName("balance_after");

                    b.Property<int?>("BalanceBefore")
                        .HasColumnType("INTEGER")
                        .HasColumnName("balance_before");

                    b.Property<string>("ConsumedAt")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("consumed_at");

                    // IdempotencyKey is required and backed by the unique index below. Recording
                    // the same key twice fails with a constraint error, so a retried write cannot
                    // create a second row.
                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("idempotency_key");

                    b.Property<string>("OwnHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("own_hash");

                    b.Property<string>("PrevHash")
                        .HasColumnType("TEXT")
                        .HasColumnName("prev_hash");

                    b.Property<int>("Synced")
                        .HasColumnType("INTEGER")
                        .HasColumnName("synced");

                    b.Property<int?>("TestRecordId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("test_record_id");

                    // WasOffline and Synced are ints with no database defaults. Each insert writes
                    // the property values as they are.
                    b.Property<int>("WasOffline")
                        .HasColumnType("INTEGER")
                        .HasColumnName("was_offline");

                    b.HasKey("Id");

                    b.HasIndex("IdempotencyKey")
                        .IsUnique();

                    b.ToTable("usage_log", (string)null);
                });

            // Local user accounts with a generated Id, a required username, password hash and
            // role, and int flags.
            modelBuilder.Entity("BeldeDor.Data.Terminal.Entities.User", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("FullName")
                        .HasColumnType("TEXT")
                        .HasColumnName("full_name");

                    b.Property<int>("IsActive")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_active");

                    b.Property<string>("LastLogin")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_login");

                    // MustChangePassword is an int column without a default. The schema leaves its
                    // meaning to the code that reads it.
                    b.Property<int>("MustChangePassword")
                        .HasColumnType("INTEGER")
                        .HasColumnName("must_change_password");

                    // The password column is required text. The schema imposes no format or length
                    // on the stored hash.
                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("password_hash");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("role");

                    b.Property<string>("Username")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("username");

                    b.HasKey("Id");

                    // Usernames are unique as stored. SQLite's default BINARY collation is
                    // case-sensitive, so 'Admin' and 'admin' count as two different usernames.
                    b.HasIndex("Username")
                        .IsUnique();

                    b.ToTable("users", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
