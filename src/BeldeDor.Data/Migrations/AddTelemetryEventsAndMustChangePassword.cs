/*
 * Schema migration for the terminal SQLite database, tied to TerminalDbContext by its attributes,
 * with the identifier under which EF Core records it as applied. Up adds a non-null integer
 * must_change_password column to users and creates the telemetry_events queue table with an
 * autoincrement id key and two indexes. Down undoes this in reverse order, dropping the table
 * before the column. Column names, defaults and index names are the same as the ones
 * TerminalDbContext.OnModelCreating sets up for User and TelemetryEventEntity.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

namespace BeldeDor.Data.Migrations;

/// <summary>
/// Adds the telemetry_events queue and users.must_change_password, which the model and the
/// snapshot hold and no earlier migration created.
/// </summary>
[DbContext(typeof(TerminalDbContext))]
[Migration("20261201000000_AddTelemetryEventsAndMustChangePassword")]
public class AddTelemetryEventsAndMustChangePassword : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing accounts keep their password (0); only the seeded admin and resets set 1.
        migrationBuilder.AddColumn<int>(
            name: "must_change_password",
            table: "users",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // The integer flag and counter columns (synced, retry_count, dead) default to 0 here, the
        // same value the model sets with HasDefaultValue(0); timestamps and JSON payloads are
        // stored as TEXT.
        migrationBuilder.CreateTable(
            name: "telemetry_events",
            columns: table => new
            {
                id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                event_id = table.Column<string>(type: "TEXT", nullable: false),
                content_hash = table.Column<string>(type: "TEXT", nullable: false),
                device_serial = table.Column<string>(type: "TEXT", nullable: false),
                app_version = table.Column<string>(type: "TEXT", nullable: false),
                event_type = table.Column<string>(type: "TEXT", nullable: false),
                timestamp = table.Column<string>(type: "TEXT", nullable: false),
                data_json = table.Column<string>(type: "TEXT", nullable: false),
                error_json = table.Column<string>(type: "TEXT", nullable: false),
                synced = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                retry_count = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                dead = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                created_at = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_telemetry_events", x => x.id));

        // This index name has to match the HasDatabaseName given to ContentHash in the model, or
        // the model and the schema disagree.
        migrationBuilder.CreateIndex(
            name: "IX_telemetry_events_ContentHash",
            table: "telemetry_events",
            column: "content_hash");

        // Composite index with synced as the leading key and created_at second, for queries that
        // filter on the sync flag and then use creation time.
        migrationBuilder.CreateIndex(
            name: "IX_telemetry_events_Synced_CreatedAt",
            table: "telemetry_events",
            columns: new[] { "synced", "created_at" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes both of its indexes, so they need no separate drop.
        migrationBuilder.DropTable(name: "telemetry_events");
        migrationBuilder.DropColumn(name: "must_change_password", table: "users");
    }
}
