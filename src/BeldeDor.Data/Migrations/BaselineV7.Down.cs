/*
 * Reverts the BaselineV7 migration by dropping fourteen tables; Entity Framework Core calls Down
 * when the database is migrated back past this migration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

#nullable disable

namespace BeldeDor.Data.Migrations
{
    public partial class BaselineV7 : Migration
    {
        /// <summary>
        /// Each DropTable call queues a DROP TABLE operation, the statements run in the listed
        /// order, and all rows in these tables are lost with them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "products");
            migrationBuilder.DropTable(name: "usage_log");
            migrationBuilder.DropTable(name: "license_info");
            migrationBuilder.DropTable(name: "concentration_results");
            migrationBuilder.DropTable(name: "calibration_profiles");
            migrationBuilder.DropTable(name: "analysis_results");
            migrationBuilder.DropTable(name: "sync_queue");
            migrationBuilder.DropTable(name: "app_config");
            migrationBuilder.DropTable(name: "devices");
            migrationBuilder.DropTable(name: "reports");
            migrationBuilder.DropTable(name: "images");
            migrationBuilder.DropTable(name: "test_records");
            migrationBuilder.DropTable(name: "recipes");
            // users is dropped last, so any earlier-listed table that references it through a
            // foreign key is already gone.
            migrationBuilder.DropTable(name: "users");
        }
    }
}
