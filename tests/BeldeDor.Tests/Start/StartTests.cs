/*
 * Runs the program's own start on a fresh data folder and calls FenrevelBackend by method name.
 * The tests cover the seeded admin and its forced password change, user management by role, the
 * lockout after wrong passwords, and settings saved under a revision number. A refused call is
 * checked by the error code of the FrontendException that TestHost.Refused catches. Each test
 * starts its own provider, so no session or database carries over between tests.
 */
using beldedor.Interfaces;
using beldedor.WebUI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BeldeDor.Tests.TestHost;

namespace BeldeDor.Tests.Start;

/// <summary>The start method and the backend jobs a new user runs first: sign-in, password, users, settings.</summary>
public class StartTests
{
    [Fact]
    public async Task Start_creates_the_database_with_the_admin_and_the_backend_bootstraps()
    {
        var services = TestHost.Start();
        // TestHost.Start points OV_DATA_DIR at a folder that did not exist yet. Finding the
        // database there shows that start creates both the folder and the file.
        Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("OV_DATA_DIR")!, "database.db")));
        var admin = Assert.Single(services.GetRequiredService<IDatabaseService>().GetUsers());
        Assert.Equal("admin", admin.Username);

        // No one has signed in, so bootstrap returns a null user. The settings of a new database
        // start at revision 1.
        var boot = Dict(await services.GetRequiredService<FenrevelBackend>().Call("app.bootstrap"));
        Assert.Null(boot["user"]);
        Assert.Equal(1, Dict(boot["settings"])["revision"]);
    }

    [Fact]
    public async Task Admin_signs_in_changes_the_password_and_manages_users()
    {
        var backend = TestHost.Start().GetRequiredService<FenrevelBackend>();
        // Before any sign-in, an admin-only method is refused as UNAUTHORIZED rather than
        // FORBIDDEN.
        Assert.Equal("UNAUTHORIZED", await Refused(backend, "users.list", new { }));

        var login = Dict(await backend.Call("auth.login", new { username = "admin", password = "admin" }));
        Assert.Equal(true, login["mustChangePassword"]);
        Assert.Equal("INVALID_CREDENTIALS", await Refused(backend, "auth.changePassword",
            new { currentPassword = "wrong", newPassword = "n1", confirmPassword = "n1" }));
        // A correct current password does not help when the new password and its confirmation
        // differ. That is an input error.
        Assert.Equal("INVALID_INPUT", await Refused(backend, "auth.changePassword",
            new { currentPassword = "admin", newPassword = "n1", confirmPassword = "n2" }));
        await backend.Call("auth.changePassword", new { currentPassword = "admin", newPassword = "n1", confirmPassword = "n1" });
        Assert.Equal(false, Dict(await backend.Call("auth.login", new { username = "admin", password = "n1" }))["mustChangePassword"]);

        var op = Dict(await backend.Call("users.create", new { username = "op1", name = "Operator", password = "op-pw", role = "operator" }));
        // A duplicate username gives CONFLICT. A role that the backend does not accept, here
        // "root", gives INVALID_INPUT.
        Assert.Equal("CONFLICT", await Refused(backend, "users.create", new { username = "op1", name = "Again", password = "x", role = "operator" }));
        Assert.Equal("INVALID_INPUT", await Refused(backend, "users.create", new { username = "op2", name = "Op", password = "x", role = "root" }));
        // Only admin and op1 are listed, because the two refused creates added nobody.
        Assert.Equal(2, Assert.IsAssignableFrom<System.Collections.IList>(await backend.Call("users.list")).Count);
        await backend.Call("users.resetPassword", new { userId = op["id"], password = "op-new" });

        // The operator signs in with the reset password and may not manage users.
        await backend.Call("auth.login", new { username = "op1", password = "op-new" });
        Assert.Equal("FORBIDDEN", await Refused(backend, "users.list", new { }));

        await backend.Call("auth.login", new { username = "admin", password = "n1" });
        var adminId = Dict(Dict(await backend.Call("app.bootstrap"))["user"])["id"];
        // Even an admin may not delete its own account.
        Assert.Equal("FORBIDDEN", await Refused(backend, "users.delete", new { userId = adminId }));
        await backend.Call("users.delete", new { userId = op["id"] });
        // Deleting op1 removes its login, so its last valid password is now refused as bad
        // credentials.
        Assert.Equal("INVALID_CREDENTIALS", await Refused(backend, "auth.login", new { username = "op1", password = "op-new" }));
    }

    [Fact]
    public async Task Wrong_passwords_lock_the_account_out()
    {
        var backend = TestHost.Start().GetRequiredService<FenrevelBackend>();
        // Four wrong passwords are each refused as INVALID_CREDENTIALS. The fifth reaches the
        // limit and returns LOCKED_OUT.
        for (int i = 0; i < 4; i++)
            Assert.Equal("INVALID_CREDENTIALS", await Refused(backend, "auth.login", new { username = "admin", password = "bad" }));
        Assert.Equal("LOCKED_OUT", await Refused(backend, "auth.login", new { username = "admin", password = "bad" }));
        // While locked, even the right password is refused.
        Assert.Equal("LOCKED_OUT", await Refused(backend, "auth.login", new { username = "admin", password = "admin" }));
    }

    [Fact]
    public async Task Saved_settings_show_in_bootstrap_and_a_stale_revision_conflicts()
    {
        // AdminAsync signs in and makes the required password change, so settings.save runs under
        // an admin session.
        var backend = await TestHost.AdminAsync(TestHost.Start());
        var images = Directory.CreateTempSubdirectory("beldedor-img-").FullName;
        // expectedRevision 1 matches a new database, so the save succeeds and raises the revision
        // to 2.
        var saved = Dict(await backend.Call("settings.save", new
        {
            expectedRevision = 1, language = "en", deviceAddress = "127.0.42.1", retentionDays = 30,
            imageDirectory = images, profile = new { clinic_name = "North Clinic" }
        }));
        Assert.Equal(2, saved["revision"]);

        var settings = Dict(Dict(await backend.Call("app.bootstrap"))["settings"]);
        Assert.Equal("en", settings["language"]);
        Assert.Equal("127.0.42.1", settings["deviceAddress"]);
        Assert.Equal(30, settings["retentionDays"]);
        Assert.Equal(images, settings["imageDirectory"]);
        // The profile comes back as a string dictionary, which is why clinic_name is read by key.
        Assert.Equal("North Clinic", Assert.IsType<Dictionary<string, string>>(settings["profile"])["clinic_name"]);

        // After the save, revision 1 is stale while the current one is 2, so this save is refused
        // with CONFLICT.
        Assert.Equal("CONFLICT", await Refused(backend, "settings.save", new { expectedRevision = 1, retentionDays = 1 }));
        // An unknown language code is refused as input, checked here without any expectedRevision.
        Assert.Equal("INVALID_INPUT", await Refused(backend, "settings.save", new { language = "xx" }));
    }
}
