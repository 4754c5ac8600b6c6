/*
 * Registers the terminal's SQLite storage with dependency injection. One process-wide connection,
 * opened with WAL journaling and a busy timeout, is shared by every scoped TerminalDbContext.
 * AddTerminalRepositories supplies IUserRepository, which the initializer resolves, so both
 * methods are needed.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BeldeDor.Data.Terminal.Repositories;

namespace BeldeDor.Data.Terminal;

public static class TerminalDataExtensions
{
    public static IServiceCollection AddTerminalData(this IServiceCollection services, string dbPath)
    {
        // The factory runs on first resolution, not at registration, and the connection then stays
        // open for the container's lifetime.
        services.AddSingleton<SqliteConnection>(sp =>
        {
            var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            using (var pragma = conn.CreateCommand())
            {
                // WAL lets readers continue while a writer commits; busy_timeout makes a locked
                // database wait up to 5000 ms before reporting busy.
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
                pragma.ExecuteNonQuery();
            }
            return conn;
        });

        services.AddDbContext<TerminalDbContext>((sp, opts) =>
        {
            var conn = sp.GetRequiredService<SqliteConnection>();
            // Handing EF an already open connection makes every context reuse it instead of
            // opening its own.
            opts.UseSqlite(conn, sql => sql.MigrationsAssembly(typeof(TerminalDbContext).Assembly.FullName));
        }, ServiceLifetime.Scoped);

        services.AddScoped<TerminalDataInitializer>();
        services.AddScoped<DeviceBindingCacheRepository>();
        services.AddScoped<ReagentLotCacheRepository>();

        return services;
    }

    public static IServiceCollection AddTerminalRepositories(this IServiceCollection services)
    {
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IRecipeRepository, RecipeRepository>();
        services.AddScoped<ITestRecordRepository, TestRecordRepository>();
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<ILicenseRepository, LicenseRepository>();
        services.AddScoped<ICalibrationRepository, CalibrationRepository>();
        services.AddScoped<IOperationalRepository, OperationalRepository>();
        return services;
    }
}
