using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BeldeDor.Data.Terminal;

namespace BeldeDor.Data.Migrations;

/// <summary>
/// Terminal yerel device_binding_cache tablosu.
///
/// Sema:
///   CREATE TABLE device_binding_cache (
///     id INTEGER NOT NULL PRIMARY KEY,
///     main_product_id INTEGER NOT NULL,
///     producer_tenant_id INTEGER NOT NULL,
///     producer_name TEXT NOT NULL,
///     main_product_name TEXT NOT NULL,
///     updated_at TEXT NOT NULL
///   );
/// </summary>
[DbContext(typeof(TerminalDbContext))]
[Migration("20260726110000_AddDeviceBindingCache")]
public class AddDeviceBindingCache : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // id is an INTEGER primary key, which SQLite treats as the rowid, so an insert without id
        // gets one assigned, and ids of deleted rows may be reused. Every other column is NOT NULL
        // with no default, so each insert must supply all five values.
        migrationBuilder.CreateTable(
            name: "device_binding_cache",
            columns: table => new
            {
                id = table.Column<int>(type: "INTEGER", nullable: false),
                main_product_id = table.Column<int>(type: "INTEGER", nullable: false),
                producer_tenant_id = table.Column<int>(type: "INTEGER", nullable: false),
                producer_name = table.Column<string>(type: "TEXT", nullable: false),
                main_product_name = table.Column<string>(type: "TEXT", nullable: false),
                updated_at = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table => table.PrimaryKey("pk_device_binding_cache", x => x.id));
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback deletes the cached bindings along with the table.
        migrationBuilder.DropTable(name: "device_binding_cache");
    }
}
