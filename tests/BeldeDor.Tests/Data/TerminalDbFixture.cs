/*
 * TerminalDbFixture creates a throwaway SQLite database file in a new temp folder and registers it
 * with the same AddTerminalData and AddTerminalRepositories calls the program uses.
 * InitializeAsync builds the service provider, so it must run before With. It can run again, and
 * each run builds a new provider. Exec and Schema open their own raw connections to the file, so
 * they work before initialization and independently of EF. Dispose releases the provider and the
 * pooled connections before deleting the folder.
 */
using BeldeDor.Data.Terminal;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace BeldeDor.Tests.Data;

/// <summary>A terminal database file in its own temp folder, wired as the program wires it.</summary>
sealed class TerminalDbFixture : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("beldedor-data-").FullName;
    public string DbPath => Path.Combine(Dir, "database.db");
    ServiceProvider? _sp;

    public async Task InitializeAsync()
    {
        // The initializer receives the database path, which is the same path AddTerminalData was
        // given.
        _sp = new ServiceCollection().AddTerminalData(DbPath).AddTerminalRepositories().BuildServiceProvider();
        using var scope = _sp.CreateScope();
        await scope.ServiceProvider.GetRequiredService<TerminalDataInitializer>().InitializeAsync(DbPath);
    }

    /// <summary>One operation in its own scope, as DatabaseService runs them.</summary>
    public T With<T>(Func<IServiceProvider, T> f)
    {
        // The null-forgiving operator means calling With before InitializeAsync throws a
        // NullReferenceException.
        using var scope = _sp!.CreateScope();
        return f(scope.ServiceProvider);
    }

    public void Exec(string sql)
    {
        using var c = new SqliteConnection($"Data Source={DbPath}");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>table → lower-case column names, for every table but SQLite's and EF's own.</summary>
    public Dictionary<string, SortedSet<string>> Schema()
    {
        using var c = new SqliteConnection($"Data Source={DbPath}");
        c.Open();
        var tables = new List<string>();
        using (var cmd = c.CreateCommand())
        {
            // The query skips SQLite's internal tables and any name starting with two underscores,
            // which is how EF's migration history table is named. In LIKE an underscore matches
            // any character, so each one is escaped with a backslash.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '\\_\\_%' ESCAPE '\\'";
            using var r = cmd.ExecuteReader();
            while (r.Read()) tables.Add(r.GetString(0));
        }
        var schema = new Dictionary<string, SortedSet<string>>();
        foreach (var t in tables)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"SELECT name FROM pragma_table_info('{t}')";
            using var r = cmd.ExecuteReader();
            var cols = new SortedSet<string>();
            while (r.Read()) cols.Add(r.GetString(0).ToLowerInvariant());
            schema[t] = cols;
        }
        return schema;
    }

    public void Dispose()
    {
        _sp?.Dispose();
        // Pooled connections can keep the file open, so the pools are cleared before the delete.
        // An IOException during the delete is ignored, so cleanup can't fail a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
