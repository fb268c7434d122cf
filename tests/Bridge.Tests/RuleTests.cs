/*
 * Drives the app's login, change-password and reset-password screens through their view models and
 * checks the message or alert each validation rule produces. Each step corrects only the field
 * that failed before it, so the next rule in line is the one that fires. Each test ends by
 * checking that the top page is still the last screen the flow reached.
 */
using Bridge.ViewModels;
using Bridge.Views;

namespace Bridge.Tests;

public class RuleTests
{
    [Fact]
    public async Task LoginMessages_EmptyFieldWrongPasswordAndServiceDown()
    {
        using var app = await AppDriver.Start();
        var vm = app.Vm<LoginViewModel>();
        // An empty password gives the fill-fields message before any credential check is made.
        await app.LogIn("promoter@example.com", "");
        Assert.Equal("Please Fill All Fields", vm.Message);
        await app.LogIn("promoter@example.com", "wrong-password");
        Assert.Equal("The user name or password is incorrect.", vm.Message);
        // BASE_URL now names a local port from AppDriver.FreePort, and the next assertion expects
        // the generic failure text even for correct credentials, so a request to that address must
        // fail.
        Helpers.Globals.BASE_URL = "http://127.0.0.1:" + AppDriver.FreePort();
        await app.LogIn("promoter@example.com", "Promoter#2024");
        Assert.Equal("Oops! Something went wrong.", vm.Message);
        // The failed attempts leave the app on the Login page.
        Assert.IsType<Login>(app.Top);
    }

    [Fact]
    public async Task ChangePasswordChecks_LengthMatchAndCurrentPassword()
    {
        using var app = await AppDriver.Start();
        await app.LogInStore();
        var tabs = (Xamarin.Forms.TabbedPage)app.App.MainPage;
        tabs.CurrentPage = tabs.Children[1];
        app.Vm<PharmacistInfoViewModel>().ChangePasswordCmd.Execute();
        await app.Shown<ChangePassword>();
        var change = app.Vm<ChangePasswordViewModel>();
        (change.CurrentPassword, change.NewPassword) = ("Store#2024", "Store#2025");
        // ConfirmPassword is still empty here, so the fill-fields alert comes before any length or
        // match check.
        change.ChangePassCmd.Execute();
        await app.UntilPrinted("[alert] Please Fill All Fields!");
        (change.NewPassword, change.ConfirmPassword) = ("short", "short");
        // The five-character "short" trips the minimum-length rule even though both fields match.
        change.ChangePassCmd.Execute();
        await app.UntilPrinted("[alert] Password Must be at least 8");
        (change.NewPassword, change.ConfirmPassword) = ("Store#2025", "Store#2026");
        // The length now passes, so the differing confirmation is the next rule hit.
        change.ChangePassCmd.Execute();
        await app.UntilPrinted("[alert] Password Doen't Match");
        (change.CurrentPassword, change.ConfirmPassword) = ("Wrong#2024", "Store#2025");
        // The new and confirm values now agree, so only the wrong current password remains, which
        // yields the generic failure alert and leaves ChangePassword on top.
        change.ChangePassCmd.Execute();
        await app.UntilPrinted("[alert] Oops! Something went wrong.");
        Assert.IsType<ChangePassword>(app.Top);

    }

    [Fact]
    public async Task ResetPasswordChecks_EmailMatchAndCode()
    {
        using var app = await AppDriver.Start();
        app.Vm<LoginViewModel>().ForgotPassword.Execute();
        await app.Shown<ResetPassword>();
        // Reset with no email entered hits the fill-fields rule.
        app.Click("Reset");
        await app.UntilPrinted("[alert] Please Fill All Fields!");
        app.Vm<ResetPasswordViewModel>().Email = "nobody@example.com";
        app.Click("Reset");
        await app.UntilPrinted("[alert] Email is Incorrect");
        // A known address passes the check and moves on to the ForgetPassword page.
        app.Vm<ResetPasswordViewModel>().Email = "store@example.com";
        app.Click("Reset");
        await app.Shown<ForgetPassword>();
        var forget = app.Vm<ForgetPasswordViewModel>();
        (forget.Code, forget.Password, forget.ConfirmPassword) = ("000000", "Store#2030", "Store#2031");
        // The password match is checked before the code, so the code alert only appears once
        // ConfirmPassword agrees.
        forget.ForgetPasswordCmd.Execute();
        await app.UntilPrinted("[alert] Password Doen't Match");
        forget.ConfirmPassword = "Store#2030";
        forget.ForgetPasswordCmd.Execute();
        await app.UntilPrinted("[alert] Code is Incorrect");
        Assert.IsType<ForgetPassword>(app.Top);
    }
}
