/*
 * End-to-end tests of the app's jobs: each test starts its own AppDriver (and so its own BridgeApi
 * process), logs in through the login view model and drives pages through view models, commands,
 * clicks and table taps. Dialogs are checked as "[alert]" and "[confirm]" lines in Printed,
 * scanned codes and dialog answers are typed onto standard input before the step that reads them,
 * and AppDriver.Call checks the server's state as a second device would. The last test runs the
 * example app as a separate process in its own network namespace and cuts its loopback.
 */
using System.Diagnostics;
using Bridge.Models;
using Bridge.ViewModels;
using Bridge.Views;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;

namespace Bridge.Tests;

public class AppJobTests
{
    [Fact]
    public async Task LogInAsPromoterOpensDistributors_AsRetailStoreOpensMain()
    {
        // Two drivers run one after the other; the first is disposed before the second starts, so
        // Console output is restored and then captured again.
        using (var app = await AppDriver.Start())
        {
            await app.LogInPromoter();
            Assert.IsType<MainTabPromoter>(app.App.MainPage);
            await app.Shown<Distributors>();
            // A promoter login stores account type "1" along with the email.
            Assert.Equal(("promoter@example.com", "1"), (Helpers.Settings.Email, Helpers.Settings.AccountType));
        }
        using (var app = await AppDriver.Start())
        {
            await app.LogInStore();
            Assert.IsType<MainTabPharmacist>(app.App.MainPage);
            await app.Shown<Main>();
            // A store login lands on the pharmacist tabs and records the Pharmacist account type.
            Assert.Equal(AccountType.Pharmacist, ApplicationData.Instance.AccountTyp);
        }
    }

    [Fact]
    public async Task RegisterARetailStore_ThenItIsNotApprovedYet()
    {
        using var app = await AppDriver.Start();
        app.Click("Create Account");
        await app.Shown<RegisterPage>();
        var vm = app.Vm<RegisterPageViewModel>();
        // Choosing the retail radio sets type 2 and shows the store fields; the radio group then
        // unchecks the other radio button.
        app.Find<SfRadioButton>(r => r.Text == "Retail store").SendClicked();
        Assert.Equal((2, true), (vm.Type, vm.VisiblePh));
        Assert.False(app.Find<SfRadioButton>(r => r.Text == "Purchaser / advisor").IsChecked);
        vm.Expand2 = true;
        (vm.Reg.Email, vm.Reg.Password, vm.Reg.ConfirmPassword) = ("new@example.com", "Secret#123", "Secret#123");
        (vm.Promoters.FirstName, vm.Promoters.FamilyName, vm.Promoters.Phone, vm.Promoters.Pharmacy) = ("Rami", "Saleh", "0793333333", "Saleh Retail");
        // Radio buttons derive from SfCheckBox, so the type test is needed to reach the first
        // plain check box on the page.
        app.Find<SfCheckBox>(c => c is not SfRadioButton).SendClicked();
        app.Click("Register");
        // The alert comes before the return to Login, and the new account is not approved yet.
        await app.UntilPrinted("[alert] Your account was created. You can log in once it is approved.");
        await app.Shown<Login>();

        await app.LogIn("new@example.com", "Secret#123");
        // The login is refused with a message, yet the store profile has been read: its store name
        // is already in ApplicationData.
        Assert.Equal("You are not Approved yet.", app.Vm<LoginViewModel>().Message);
        Assert.Equal("Saleh Retail", ApplicationData.Instance.Pharmacist.Pharmacy);
    }

    [Fact]
    public async Task ForgotPassword_CodeFromTheServiceSetsANewPassword()
    {
        using var app = await AppDriver.Start();
        app.Vm<LoginViewModel>().ForgotPassword.Execute();
        await app.Shown<ResetPassword>();
        app.Vm<ResetPasswordViewModel>().Email = "promoter@example.com";
        app.Click("Reset");
        await app.Shown<ForgetPassword>();
        var vm = app.Vm<ForgetPasswordViewModel>();
        Assert.Equal("promoter@example.com", vm.Email);
        // The API prints the reset code on its own standard output as "reset code for <email>:
        // <code>", and the test reads it there.
        await AppDriver.Until(() => app.ApiLines.Any(l => l.StartsWith("reset code for promoter@example.com")), "reset code");
        // Takes the newest reset-code line and keeps the text after ": ", so a code requested
        // earlier would not be used.
        vm.Code = app.ApiLines.Last(l => l.StartsWith("reset code")).Split(": ")[1];
        (vm.Password, vm.ConfirmPassword) = ("Fresh#2025", "Fresh#2025");
        vm.ForgetPasswordCmd.Execute();
        await app.UntilPrinted("[alert] Reset Password was Successfully!");
        await app.Shown<Login>();
        // The new password works, which shows the reset reached the server.
        await app.LogIn("promoter@example.com", "Fresh#2025");
        await app.Shown<Distributors>();
    }

    [Fact]
    public async Task ChangePasswordFromTheProfile()
    {
        using var app = await AppDriver.Start();
        await app.LogInStore();
        var tabs = (TabbedPage)app.App.MainPage;
        // The second tab of the store's tabs holds the pharmacist profile and its change-password
        // command.
        tabs.CurrentPage = tabs.Children[1];
        app.Vm<PharmacistInfoViewModel>().ChangePasswordCmd.Execute();
        await app.Shown<ChangePassword>();
        var vm = app.Vm<ChangePasswordViewModel>();
        (vm.CurrentPassword, vm.NewPassword, vm.ConfirmPassword) = ("Store#2024", "Store#2025", "Store#2025");
        app.Click("Update");
        await app.UntilPrinted("[alert] Password Changed Successfully!");
        await app.Shown<Login>();
        // Logging in again with the new password proves the change reached the server.
        await app.LogIn("store@example.com", "Store#2025");
        await app.Shown<Main>();
    }

    [Fact]
    public async Task DistributorsCategoriesSearchAndOpenAProduct()
    {
        using var app = await AppDriver.Start();
        await app.LogInPromoter();
        var page = await app.Shown<Distributors>();
        var vm = app.Vm<DistributorsViewModel>();
        // The products load asynchronously, so the test waits for all three before checking the
        // distributor list.
        await AppDriver.Until(() => vm.DrugsLst?.Count == 3, "the products");
        // The list begins with an "All" entry whose count covers all three products.
        Assert.Equal(["All", "Nour Pharma", "Delta Medical"], vm.DistributorLst.Select(d => d.Name));
        Assert.Equal(3, vm.DistributorLst[0].CountsOfDrugs);

        // Selecting the entry at index 2 (Delta Medical) narrows the products to its one product,
        // marks only that entry as selected and gives it the colour #F4C03E.
        vm.SelectCategoryCommand.Execute(vm.DistributorLst[2]);
        await AppDriver.Until(() => vm.DrugsLst.Count == 1, "the category's products");
        Assert.Equal(["Ventolin Inhaler"], vm.DrugsLst.Select(d => d.Name));
        Assert.Equal((true, false, "#F4C03E"), (vm.DistributorLst[2].selected, vm.DistributorLst[0].selected, vm.DistributorLst[2].backgroundColor));
        vm.SelectCategoryCommand.Execute(vm.DistributorLst[0]);
        await AppDriver.Until(() => vm.DrugsLst.Count == 3, "all products");

        var searchBar = page.FindByName<SearchBar>("searchBar");
        // The search runs when the button is pressed, not as the text changes.
        searchBar.Text = "pan";
        searchBar.OnSearchButtonPressed();
        await AppDriver.Until(() => vm.DrugsLst.Count == 1, "the search result");
        Assert.Equal(["Panadol Extra"], vm.DrugsLst.Select(d => d.Name));
        // Clearing the text brings all products back without a button press.
        searchBar.Text = "";
        await AppDriver.Until(() => vm.DrugsLst.Count == 3, "all products again");

        // Index 1 of the full list is Brufen.
        vm.NavigateToDrugPageCommand.Execute(vm.DrugsLst[1]);
        await app.Shown<DrugView>();
        Assert.Equal("Brufen", app.Vm<DrugViewViewModel>().ModelDrug.Name);

        // With the service down the page still opens, its lists empty.
        Helpers.Globals.BASE_URL = "http://127.0.0.1:" + AppDriver.FreePort();
        // Navigating again builds a new Distributors page, which loads from the unreachable
        // address; the navigation itself reports no exception.
        var result = await AppDriver.Navigation(vm).NavigateAsync("/MainTabPromoter?selectedTab=Distributors");
        Assert.Null(result.Exception);
        await AppDriver.Until(() => app.Top is Distributors shown && shown != page, "a new Distributors page");
        // Only output printed after this point counts, so a loading message from earlier cannot
        // satisfy the wait.
        int printed = app.Printed.Length;
        app.Vm<DistributorsViewModel>().SearchCmd.Execute("pan");
        // A search that fails against the unreachable service still ends by hiding the loading
        // mask.
        await AppDriver.Until(() => app.Printed.Substring(printed).Contains("[loading hidden]"), "the loading mask hidden");
    }

    [Fact]
    public async Task DrugListOfADistributor_SearchAndSelect()
    {
        using var app = await AppDriver.Start();
        await app.LogInPromoter();
        var distributors = app.Vm<DistributorsViewModel>();
        await AppDriver.Until(() => distributors.DistributorLst?.Count == 3, "the distributors");
        // Index 1 is Nour Pharma; it is passed under the key "model", and DrugListView shows that
        // distributor's two products.
        await AppDriver.Navigation(distributors).NavigateAsync("DrugListView", new Prism.Navigation.NavigationParameters { { "model", distributors.DistributorLst[1] } });
        await app.Shown<DrugListView>();
        var vm = app.Vm<DrugListViewViewModel>();
        await AppDriver.Until(() => vm.DrugsLst != null, "the distributor's products");
        Assert.Equal(["Panadol Extra", "Brufen"], vm.DrugsLst.Select(d => d.Name));
        // PriceFormat puts "JD " before the price: 2.5 becomes "JD 2.5".
        Assert.Equal("JD 2.5", vm.DrugsLst[0].PriceFormat);

        // SearchBox is set on the view model, while the search runs only when the page's SearchBar
        // button is pressed.
        vm.SearchBox = "bru";
        app.Find<SearchBar>().OnSearchButtonPressed();
        await AppDriver.Until(() => vm.DrugsLst.Count == 1, "search result");
        app.Find<SearchBar>().Text = "";
        await AppDriver.Until(() => vm.DrugsLst.Count == 2, "all of the distributor again");

        // Setting SelectedItem on the list does what a tap on a row does, and it opens the product
        // page.
        app.Find<ListView>().SelectedItem = vm.DrugsLst[1];
        await app.Shown<DrugView>();
        Assert.Equal("Brufen", app.Vm<DrugViewViewModel>().ModelDrug.Name);
    }

    [Fact]
    public async Task DrugViewDetailsDialogsAndThePromotersShare()
    {
        using var app = await AppDriver.Start();
        await app.LogInPromoter();
        var distributors = app.Vm<DistributorsViewModel>();
        await AppDriver.Until(() => distributors.DrugsLst?.Count == 3, "the products");
        distributors.NavigateToDrugPageCommand.Execute(distributors.DrugsLst[0]);
        var page = await app.Shown<DrugView>();
        var vm = app.Vm<DrugViewViewModel>();
        Assert.Equal("Panadol Extra", page.Title);
        Assert.True(vm.ShareVisible);
        // The single toolbar item is the share action, which a promoter sees.
        Assert.Single(page.ToolbarItems);

        // Tapping the price cell shows the price in an alert; tapping the dosage cell shows the
        // product's notes, one field per line.
        AppDriver.Tap(page.FindByName<TextCell>("PriceDrug"));
        await app.UntilPrinted("[alert] Price: 2.5");
        AppDriver.Tap(page.FindByName<TextCell>("DosageForm"));
        await app.UntilPrinted("[alert] Notes: Pain and fever\n1-2 tablets every 6 hours\nB\nCompatible\nWarfarin\nLiver damage in overdose\n500 mg\nTablet");

        page.ToolbarItems[0].Command.Execute(null);
        await app.UntilPrinted("[share] " + app.Url + "/");
        // The shared text is Url + "/" + code; the code is what follows that prefix on the first
        // "[share] " line.
        string code = app.Printed.Split('\n').First(l => l.StartsWith("[share] ")).Substring(("[share] " + app.Url + "/").Length).Trim();
        // The store redeems the shared code with a product code, as another device would, and the
        // answer must contain "1".
        Assert.Contains("\"1\"", await app.Call("store@example.com", "Store#2024", HttpMethod.Get, $"/api/Code/SendCodePromoters?code={code}&email=store%40example.com&CodeFromPharmacist=P10-0001"));
        AppDriver.Tap(page.FindByName<TextCell>("URL"));
        // Tapping the URL cell opens the product's link in the browser.
        await app.UntilPrinted("[browser] https://example.com/panadol");

        // Another tab and back: the DrugView appears again and its tab goes back to its root.
        var tabs = (TabbedPage)app.App.MainPage;
        // Switching to the profile tab and back must show the Distributors root again, not the
        // DrugView left open.
        tabs.CurrentPage = tabs.Children[1];
        await app.Shown<PromoterInfo>();
        tabs.CurrentPage = tabs.Children[0];
        await app.Shown<Distributors>();
    }

    [Fact]
    public async Task RetailStoreScansAProductCode()
    {
        using var app = await AppDriver.Start();
        await app.LogInStore();
        // The scanner reads the code from standard input, so the line is queued before the scan
        // starts.
        app.Type("P10-0002");
        app.Click("Scan Product Code");
        await app.Shown<DrugView>();
        await app.UntilPrinted("[alert] your purchase was successful.");
        Assert.Equal("Panadol Extra", app.Vm<DrugViewViewModel>().ModelDrug.Name);
        // After one purchase of Panadol Extra (price 2.5) the store's amount reads 2.5.
        Assert.Contains("\"2.5\"", await app.Call("store@example.com", "Store#2024", HttpMethod.Post, "/api/Pharmacist/GetAmount?username=store%40example.com"));
    }

    [Fact]
    public async Task RetailStoreScansAPromoterCodeThenTheProduct_ACodeServesOnce()
    {
        using var app = await AppDriver.Start();
        // The promoter makes a code for product 20 through the API; the answer is a JSON string,
        // so its quotes are trimmed.
        string code = (await app.Call("promoter@example.com", "Promoter#2024", HttpMethod.Get, "/api/Code/GenerateCodeForPromoters?DrugsID=20&email=promoter%40example.com")).Trim('"');
        await app.LogInStore();
        app.Type(code);
        app.Click("Scan Promoter Code");
        await app.Shown<DrugView>();
        var vm = app.Vm<DrugViewViewModel>();
        // Scanning the promoter code opens its product with the scan button shown and keeps the
        // code for the product scan that follows.
        Assert.Equal(("Ventolin Inhaler", true, code), (vm.ModelDrug.Name, vm.ScanVisible, vm.PromoterCode));

        // The first product scan under the promoter code succeeds.
        app.Type("P20-0001");
        vm.ScanQR.Execute();
        await app.UntilPrinted("[alert] Your purchase was successful.");
        // A second product code under the same promoter code is refused, because a promoter code
        // serves only once.
        app.Type("P20-0002");
        vm.ScanQR.Execute();
        await app.UntilPrinted("[alert] The QR is already used.");
        // The promoter's amount afterwards reads 6.75.
        Assert.Contains("\"6.75\"", await app.Call("promoter@example.com", "Promoter#2024", HttpMethod.Post, "/api/Promoters/GetAmount?username=promoter%40example.com"));
    }

    [Fact]
    public async Task ProfileShowsAmount_UpdatesRefreshesAndOpensChangePassword()
    {
        using var app = await AppDriver.Start();
        await app.LogInPromoter();
        var tabs = (TabbedPage)app.App.MainPage;
        tabs.CurrentPage = tabs.Children[1];
        var vm = app.Vm<PromoterInfoViewModel>();
        // A new promoter's profile shows an amount of "0" and the sample first name and email.
        Assert.Equal(("0", "Sami", "promoter@example.com"), (vm.Amount, vm.FirstName, vm.Email));

        vm.FirstName = "Samir";
        app.Click("Update");
        await app.UntilPrinted("[alert] Updated Successfully!");
        // This edit is not saved, so the refresh must reload the saved "Samir"; IsBusy going false
        // marks the end of the reload.
        vm.FirstName = "edited, not saved";
        vm.RefreshCmd.Execute();
        await AppDriver.Until(() => vm.FirstName == "Samir" && !vm.IsBusy, "the profile reloaded");

        app.Click("Chnage Password");
        await app.Shown<ChangePassword>();
    }

    [Fact]
    public async Task TransactionsBetweenTwoDates()
    {
        using var app = await AppDriver.Start();
        // Two purchases made through the API before login give the store today's report rows.
        await app.Call("store@example.com", "Store#2024", HttpMethod.Get, "/api/Code/GetInfoByCode?code=P11-0001&email=store%40example.com");
        await app.Call("store@example.com", "Store#2024", HttpMethod.Get, "/api/Code/GetInfoByCode?code=P10-0001&email=store%40example.com");
        await app.LogInStore();
        var tabs = (TabbedPage)app.App.MainPage;
        tabs.CurrentPage = tabs.Children[2];
        var vm = app.Vm<TransactionViewModel>();
        vm.SubmitCommand.Execute();
        // Today's report has both rows, totals 6.5 and starts collapsed.
        await AppDriver.Until(() => vm.LstData.Count == 2, "the report");
        Assert.Equal((6.5, false), (vm.AmountAll, vm.Expanded));

        (vm.FromDate, vm.ToDate) = (DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-1));
        // A date range that ends yesterday leaves out today's purchases, so the report is empty
        // and its total is 0.
        vm.SubmitCommand.Execute();
        await AppDriver.Until(() => vm.LstData.Count == 0, "an empty report");
        Assert.Equal(0, vm.AmountAll);
    }

    [Fact]
    public async Task LogOutAsksFirst()
    {
        using var app = await AppDriver.Start();
        await app.LogInPromoter();
        var vm = (MainTabPromoterViewModel)app.App.MainPage.BindingContext;
        // "No" is queued before the command asks, so the confirm dialog reads it and the promoter
        // tabs stay.
        app.Type("No");
        vm.LogoutCmd.Execute();
        await app.UntilPrinted("[confirm] Warning: Are You Sure, Do You Want Logout ? (Yes/No)");
        Assert.IsType<MainTabPromoter>(app.App.MainPage);
        app.Type("Yes");
        // The toolbar item runs the same logout; the "Yes" answer leads back to Login.
        app.App.MainPage.ToolbarItems[0].Command.Execute(null);
        await app.Shown<Login>();
    }

    [Fact]
    public void ConnectivityLostShowsNoInternetConnection()
    {
        // examples/BridgeApp in a network namespace of its own, whose loopback is then taken down.
        var app = Path.Combine(AppDriver.Root, "examples/BridgeApp/bin/Debug/net10.0/BridgeApp.dll");
        // unshare -n starts the shell in a new network namespace, where it brings up loopback and
        // then execs the app with base URL port 9. Because of exec, process.Id is the app itself,
        // which nsenter uses later to reach that namespace.
        var info = new ProcessStartInfo("unshare", ["-n", "sh", "-c", $"ip link set lo up && exec dotnet {app} http://127.0.0.1:9"]) { RedirectStandardOutput = true };
        using var process = Process.Start(info)!;
        try
        {
            var lines = new List<string>();
            string? line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("[page] Login")) lines.Add(line);
            Assert.NotNull(line);
            // Taking loopback down leaves the namespace with no network interface up, so the app
            // sees its connection lost.
            Process.Start("nsenter", $"-t {process.Id} -n ip link set lo down")!.WaitForExit();
            // ReadLine runs on its own task so the wait can be capped at 10 s; the next line
            // printed must be exactly the no-connection loading message.
            var read = Task.Run(() => process.StandardOutput.ReadLine());
            Assert.True(read.Wait(10000));
            Assert.Equal("[loading] No Internet Connection", read.Result);
        }
        finally { process.Kill(); }
    }
}
