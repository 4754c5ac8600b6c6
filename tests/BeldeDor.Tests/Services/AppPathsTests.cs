using beldedor.Services;
using Xunit;

namespace BeldeDor.Tests.Services;

/// <summary>Moving the data folder of an older install to the per-user folder.</summary>
public class AppPathsTests
{
    [Fact]
    public void A_migration_that_fails_midway_is_done_again_on_the_next_start()
    {
        var root = Directory.CreateTempSubdirectory("beldedor-mig-").FullName;
        var legacy = Path.Combine(root, "legacy");
        var target = Path.Combine(root, "app_data");
        Directory.CreateDirectory(Path.Combine(legacy, "keys"));
        File.WriteAllText(Path.Combine(legacy, "database.db"), "db");
        // A file that cannot be read stops the copy after database.db.
        var key = Path.Combine(legacy, "keys", "device.key");
        File.CreateSymbolicLink(key, Path.Combine(root, "missing"));
        Assert.ThrowsAny<IOException>(() => AppPaths.MigrateDirectory(legacy, target));

        File.Delete(key);
        File.WriteAllText(key, "key");
        AppPaths.MigrateDirectory(legacy, target);
        Assert.Equal("key", File.ReadAllText(Path.Combine(target, "keys", "device.key")));
    }
}
