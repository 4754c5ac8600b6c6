using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

namespace BeldeDor.Data.Migrations;

/// <summary>
/// test_records tablosuna nullable detection_id kolonu ekler.
///
/// Schema:
///   ALTER TABLE test_records ADD COLUMN detection_id TEXT NULL;
/// </summary>
[DbContext(typeof(TerminalDbContext))]
[Migration("20260803131638_AddDetectionIdToTestRecord")]
public class AddDetectionIdToTestRecord : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so records written before this migration keep NULL detection_id.
        migrationBuilder.AddColumn<string>(
            name: "detection_id",
            table: "test_records",
            type: "TEXT",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback loses every detection id stored in the column.
        migrationBuilder.DropColumn(
            name: "detection_id",
            table: "test_records");
    }
}
