/*
 * Drives the desktop view models resolved from a fresh provider. LoginViewModel signs in through
 * its properties, a command and events. ChangePasswordViewModel makes the password change that the
 * seeded admin needs first. Results are read from the events, ErrorMessage, AppSession.CurrentUser
 * and the database config. The lockout test also calls LocalLoginLimiter directly, to cover a
 * failure that is recorded after the lock is already in place.
 */
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Security;
using beldedor.Services;
using beldedor.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeldeDor.Tests.ViewModels;

public class LoginViewModelTests
{
    [Fact]
    public void The_seeded_admin_changes_its_password_before_it_signs_in()
    {
        var sp = TestHost.Start();
        var login = sp.GetRequiredService<LoginViewModel>();
        User? mustChange = null;
        var signedIn = false;
        login.ChangePasswordRequired += u => mustChange = u;
        login.LoginSucceeded += () => signedIn = true;

        login.Username = "admin";
        login.Password = "admin";
        // The first sign-in raises ChangePasswordRequired instead of LoginSucceeded. The user it
        // passes is the same object that the session now holds as CurrentUser.
        login.LoginCommand.Execute(null);
        Assert.False(signedIn);
        Assert.Same(mustChange, sp.GetRequiredService<AppSession>().CurrentUser);

        // The classic flow's password window: the change clears the must-change flag.
        var change = sp.GetRequiredService<ChangePasswordViewModel>();
        var changed = false;
        change.Succeeded += () => changed = true;
        // The window needs the user's id, taken from the must-change event, along with the current
        // password "admin".
        change.UserId = mustChange!.Id;
        change.OldPassword = "admin";
        change.NewPassword = change.ConfirmPassword = TestHost.AdminPassword;
        change.SubmitCommand.Execute(null);
        Assert.True(changed);

        login.Password = TestHost.AdminPassword;
        login.LoginCommand.Execute(null);
        Assert.True(signedIn);
        // A successful sign-in stores the username in config as last_username.
        Assert.Equal("admin", sp.GetRequiredService<IDatabaseService>().GetConfig("last_username"));
    }

    [Fact]
    public void The_fifth_wrong_password_locks_the_account_even_for_the_right_one()
    {
        var sp = TestHost.Start();
        var login = sp.GetRequiredService<LoginViewModel>();
        login.Username = "admin";
        for (var i = 0; i < 4; i++)
        {
            login.Password = "wrong";
            login.LoginCommand.Execute(null);
        }
        Assert.Equal(Errors.Login_InvalidCredentials, login.ErrorMessage);
        // Each failure clears the password field, which is why the loop sets the password again
        // before every attempt.
        Assert.Equal("", login.Password);

        login.Password = "wrong";
        login.LoginCommand.Execute(null);
        var locked = string.Format(Errors.Login_LockedOut, 5);
        Assert.Equal(locked, login.ErrorMessage);
        login.Password = "admin";
        login.LoginCommand.Execute(null);
        Assert.Equal(locked, login.ErrorMessage);
        // CurrentUser stays null, so no session starts while the account is locked, even with the
        // right password.
        Assert.Null(sp.GetRequiredService<AppSession>().CurrentUser);

        // A wrong attempt that passed the lock check just before the lock fails late: the lock stays.
        sp.GetRequiredService<LocalLoginLimiter>().RecordFailure("admin");
        login.Password = "admin";
        login.LoginCommand.Execute(null);
        Assert.Equal(locked, login.ErrorMessage);
        Assert.Null(sp.GetRequiredService<AppSession>().CurrentUser);
    }

    /// <summary>
    /// Each case breaks one rule: an empty new password, a confirmation that differs, a new
    /// password equal to the old one, or a wrong old password. errorKey names the resource string
    /// the test expects.
    /// </summary>
    [Theory]
    [InlineData("admin", "", "", "ChangePassword_NewEmpty")]
    [InlineData("admin", "new-1", "new-2", "ChangePassword_NewMismatch")]
    [InlineData("admin", "admin", "admin", "ChangePassword_SameAsOld")]
    [InlineData("wrong", "new-1", "new-1", "ChangePassword_OldIncorrect")]
    public void A_refused_password_change_says_why_and_keeps_the_password(string old, string next, string confirm, string errorKey)
    {
        var sp = TestHost.Start();
        var db = sp.GetRequiredService<IDatabaseService>();
        var change = sp.GetRequiredService<ChangePasswordViewModel>();
        change.Succeeded += () => Assert.Fail("no change expected");
        // The fresh database holds only the seeded admin, so Single gives its id.
        change.UserId = db.GetUsers().Single().Id;
        change.OldPassword = old;
        change.NewPassword = next;
        change.ConfirmPassword = confirm;
        change.SubmitCommand.Execute(null);

        // The expected text is looked up in the culture the app uses for its UI. The check
        // therefore holds whatever language is active.
        Assert.Equal(Errors.ResourceManager.GetString(errorKey, CultureState.UiCulture), change.ErrorMessage);
        // admin/admin still verifies, which shows that the refused change left the stored password
        // untouched.
        Assert.NotNull(db.VerifyUser("admin", "admin"));
    }
}
