/*
 * Adds a nullable barcode text column to test_records on the TerminalDbContext and removes it on
 * rollback, run in the sequence given by its Migration ID.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

namespace BeldeDor.Data.Migrations;

/// <summary>Adds a nullable barcode column to test_records.</summary>
[DbContext(typeof(TerminalDbContext))]
[Migration("20261128163000_AddBarcodeToTestRecord")]
public class AddBarcodeToTestRecord : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so rows already present get NULL and no default is needed.
        migrationBuilder.AddColumn<string>(
            name: "barcode",
            table: "test_records",
            type: "TEXT",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards any barcode values stored since.
        migrationBuilder.DropColumn(
            name: "barcode",
            table: "test_records");
    }
}
