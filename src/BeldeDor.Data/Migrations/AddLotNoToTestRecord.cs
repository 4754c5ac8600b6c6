/*
 * Adds a nullable lot_no text column to test_records on the TerminalDbContext, and Down drops it
 * again; EF Core orders it among the other migrations by its Migration ID.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

namespace BeldeDor.Data.Migrations;

/// <summary>Adds a nullable lot_no column to test_records.</summary>
[DbContext(typeof(TerminalDbContext))]
[Migration("20260826140000_AddLotNoToTestRecord")]
public class AddLotNoToTestRecord : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rows already in the table get NULL for lot_no.
        migrationBuilder.AddColumn<string>(
            name: "lot_no",
            table: "test_records",
            type: "TEXT",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Any lot numbers stored are lost on rollback.
        migrationBuilder.DropColumn(
            name: "lot_no",
            table: "test_records");
    }
}
