using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

namespace BeldeDor.Data.Migrations;

/// <summary>
/// test_records tablosuna okuyucu ankaj kolonlarını ekler (hepsi nullable):
/// <c>reader_id</c>, <c>reader_counter</c>, <c>image_hash</c>,
/// <c>seq_nonce</c>, <c>reader_sig</c>.
///
/// Sema:
///   ALTER TABLE "test_records" ADD COLUMN "reader_id" TEXT NULL;
///   ALTER TABLE "test_records" ADD COLUMN "reader_counter" INTEGER NULL;
///   ALTER TABLE "test_records" ADD COLUMN "image_hash" TEXT NULL;
///   ALTER TABLE "test_records" ADD COLUMN "seq_nonce" INTEGER NULL;
///   ALTER TABLE "test_records" ADD COLUMN "reader_sig" TEXT NULL;
/// </summary>
[DbContext(typeof(TerminalDbContext))]
[Migration("20260725080000_AddReaderCounterAnchorTerminal")]
public class AddReaderCounterAnchorTerminal : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // All five columns are nullable with no default, so test records written before this
        // migration keep NULL in each, and code reading them must allow for a missing reader
        // anchor.
        migrationBuilder.AddColumn<string>(
            name: "reader_id", table: "test_records", type: "TEXT",
            nullable: true);
        // reader_counter and seq_nonce map to long, matching SQLite's 64-bit INTEGER storage.
        migrationBuilder.AddColumn<long>(
            name: "reader_counter", table: "test_records", type: "INTEGER",
            nullable: true);
        migrationBuilder.AddColumn<string>(
            name: "image_hash", table: "test_records", type: "TEXT",
            nullable: true);
        migrationBuilder.AddColumn<long>(
            name: "seq_nonce", table: "test_records", type: "INTEGER",
            nullable: true);
        migrationBuilder.AddColumn<string>(
            name: "reader_sig", table: "test_records", type: "TEXT",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback discards every value stored in these five columns; nothing here copies them
        // elsewhere first.
        migrationBuilder.DropColumn(name: "reader_id", table: "test_records");
        migrationBuilder.DropColumn(name: "reader_counter", table: "test_records");
        migrationBuilder.DropColumn(name: "image_hash", table: "test_records");
        migrationBuilder.DropColumn(name: "seq_nonce", table: "test_records");
        migrationBuilder.DropColumn(name: "reader_sig", table: "test_records");
    }
}
