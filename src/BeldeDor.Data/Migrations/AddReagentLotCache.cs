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
            // Every column is NOT NULL; first_offline_at holds "" rather than NULL while no
            // offline use is counted, so an unset time cannot be found with a NULL check.
            migrationBuilder.CreateTable(
                name: "reagent_lot_cache",
                columns: table => new
                {
                    id = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<int>(type: "INTEGER", nullable: false),
                    product_key = table.Column<string>(type: "TEXT", nullable: false),
                    lot_no = table.Column<string>(type: "TEXT", nullable: false),
                    detection_type = table.Column<string>(type: "TEXT", nullable: false),
                    envelope_json = table.Column<string>(type: "TEXT", nullable: false),
                    status = table.Column<string>(type: "TEXT", nullable: false),
                    max_offline_uses = table.Column<int>(type: "INTEGER", nullable: false),
                    max_offline_days = table.Column<int>(type: "INTEGER", nullable: false),
                    offline_uses = table.Column<int>(type: "INTEGER", nullable: false),
                    first_offline_at = table.Column<string>(type: "TEXT", nullable: false),
                    synced_at = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // id is the server's lot id, given by the caller; a lot is also unique by
                    // (product_key, lot_no), so inserting the same pair twice fails.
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
