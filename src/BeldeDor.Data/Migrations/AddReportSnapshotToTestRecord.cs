/*
 * Adds six nullable text columns to test_records so each record can hold its own copy of report
 * details: species, pet name and description, hospital, doctor and phone. Up adds them one by one
 * and Down drops the same six, so applying and rolling back leave the table as it was before.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

namespace BeldeDor.Data.Migrations;

/// <summary>Adds nullable report snapshot columns (species/pet/hospital/doctor/phone) to test_records.</summary>
[DbContext(typeof(TerminalDbContext))]
[Migration("20260929153000_AddReportSnapshotToTestRecord")]
public class AddReportSnapshotToTestRecord : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every added column is nullable, so existing rows get NULL in all six and the change
        // needs no default values.
        migrationBuilder.AddColumn<string>(
            name: "species",
            table: "test_records",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "pet_name",
            table: "test_records",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "pet_description",
            table: "test_records",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "hospital_name",
            table: "test_records",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "doctor_name",
            table: "test_records",
            type: "TEXT",
            nullable: true);

        // This is the last of the six columns; Down must drop any column added here.
        migrationBuilder.AddColumn<string>(
            name: "phone_number",
            table: "test_records",
            type: "TEXT",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The six columns do not depend on each other, so the drop order carries no meaning.
        // Rollback loses all values stored in them.
        migrationBuilder.DropColumn(name: "species", table: "test_records");
        migrationBuilder.DropColumn(name: "pet_name", table: "test_records");
        migrationBuilder.DropColumn(name: "pet_description", table: "test_records");
        migrationBuilder.DropColumn(name: "hospital_name", table: "test_records");
        migrationBuilder.DropColumn(name: "doctor_name", table: "test_records");
        migrationBuilder.DropColumn(name: "phone_number", table: "test_records");
    }
}
