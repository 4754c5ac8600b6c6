using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace BeldeDor.Data.Terminal;

/// <summary>
/// Fabryka do `dotnet ef` (Add-Migration / Update-Database).
///
/// Path do DB-design jest fikcyjny (plik w katalogu tymczasowym), bo EF potrzebuje
/// ConnectionString do wygenerowania migracji pod Sqlite.
/// </summary>
public class TerminalDbContextDesignFactory : IDesignTimeDbContextFactory<TerminalDbContext>
{
    public TerminalDbContext CreateDbContext(string[] args)
    {
        // Only the connection string is needed at design time; the temporary file path never
        // affects the migrations themselves.
        var tempDb = Path.Combine(Path.GetTempPath(), "beldedor-terminal-design.db");
        // Migrations are generated into and read from the assembly that holds TerminalDbContext.
        var optionsBuilder = new DbContextOptionsBuilder<TerminalDbContext>()
            .UseSqlite($"Data Source={tempDb}", sql =>
                sql.MigrationsAssembly(typeof(TerminalDbContext).Assembly.FullName));

        return new TerminalDbContext(optionsBuilder.Options);
    }
}
