using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

#nullable disable

namespace BeldeDor.Data.Migrations
{
    /// <summary>
    /// <c>reagent_lot_cache</c> tablosu (terminal tarafı) — sunucu lot kayıtlarının
    /// yerel kopyası; (product_key, lot_no) üzerinde UNIQUE index.
    /// </summary>
    [DbContext(typeof(TerminalDbContext))]
    [Migration("20260808130000_AddReagentLotCache")]
    public class AddReagentLotCache : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Defaults apply only when an insert omits the column: a row given only the columns
            // without defaults gets status "active", sample_count 10, critical_level 7 and
            // consumed_quantity 0. The two date columns never hold NULL, so a missing date cannot
            // be found with a NULL check.
            migrationBuilder.CreateTable(
                name: "reagent_lot_cache",
                columns: table => new
                {
                    id = table.Column<int>(type: "INTEGER", nullable: false),
                    server_lot_id = table.Column<int>(type: "INTEGER", nullable: false),
                    product_key = table.Column<string>(type: "TEXT", nullable: false),
                    product_stable_key = table.Column<string>(type: "TEXT", nullable: false),
                    lot_no = table.Column<string>(type: "TEXT", nullable: false),
                    quota_sync_status = table.Column<string>(type: "TEXT", nullable: false),
                    status = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "active"),
                    sample_count = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 10),
                    critical_level = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 7),
                    consumed_quantity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    expiry_date = table.Column<string>(type: "TEXT", nullable: false, defaultValue: ""),
                    opened_date = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "")
                },
                constraints: table =>
                {
                    // The local id is separate from server_lot_id, which has no unique constraint
                    // here; a lot is unique only by (product_key, lot_no), so inserting the same
                    // pair twice fails.
                    table.PrimaryKey("pk_reagent_lot_cache", x => x.id);
                });

            // UNIQUE(product_key, lot_no)
            migrationBuilder.CreateIndex(
                name: "ix_reagent_lot_cache_product_lot",
                table: "reagent_lot_cache",
                columns: new[] { "product_key", "lot_no" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its unique index.
            migrationBuilder.DropTable(name: "reagent_lot_cache");
        }
    }
}
