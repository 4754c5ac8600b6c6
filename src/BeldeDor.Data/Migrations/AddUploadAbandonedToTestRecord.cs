/*
 * Adds an integer flag column upload_abandoned to test_records, non-nullable with default 0, and
 * drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

namespace BeldeDor.Data.Migrations;

/// <summary>
/// Adds a non-nullable integer column <c>upload_abandoned</c> to <c>test_records</c>,
/// defaulting to 0.
/// </summary>
[DbContext(typeof(TerminalDbContext))]
[Migration("20261002223000_AddUploadAbandonedToTestRecord")]
public class AddUploadAbandonedToTestRecord : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The default 0 gives every existing row a value, which a non-nullable column needs when
        // it is added to a table that already has rows.
        migrationBuilder.AddColumn<int>(
            name: "upload_abandoned",
            table: "test_records",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every stored flag.
        migrationBuilder.DropColumn(
            name: "upload_abandoned",
            table: "test_records");
    }
}
