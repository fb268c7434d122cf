// Stand-in for the Bridge app's web service (not here): an ASP.NET Core minimal API on
// 127.0.0.1 (--urls), state in memory, seeded from a JSON data file (first argument or the
// BRIDGE_DATA setting; sample-data.json beside the program by default). Routes and reply shapes
// are the ones src/Bridge/Services calls. Reset codes are written to this console instead of
// being e-mailed. Accounts from the data file keep their approval; a new one is not approved.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();

string dataFile = args.FirstOrDefault(a => !a.StartsWith("--") && a.EndsWith(".json"))
    ?? Environment.GetEnvironmentVariable("BRIDGE_DATA") ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json");
var store = Store.Load(dataFile);
Console.WriteLine($"BridgeApi: {store.Accounts.Count} account(s), {store.Drugs.Count} product(s) from {dataFile}");

// Every route but the token, registration, profile creation and password reset wants a bearer token.
Account User(HttpRequest request)
{
    string auth = request.Headers.Authorization.ToString();
    return auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) && store.Tokens.TryGetValue(auth.Substring(7).Trim(), out var email)
        ? store.Accounts[email] : null;
}
IResult Authorized(HttpRequest request, Func<Account, IResult> reply)
{
    lock (store)
    {
        var user = User(request);
        return user == null ? Results.Unauthorized() : reply(user);
    }
}
IResult Flag(bool ok) => Results.Json(ok ? "1" : "0");
static string Text(JsonObject o, string key) => o[key]?.ToString() ?? "";
string Money(double amount) => amount.ToString("0.##", CultureInfo.InvariantCulture);

app.MapPost("/Token", (HttpRequest request) =>
{
    var form = request.Form;
    lock (store)
    {
        if (form["grant_type"] != "password" || !store.Accounts.TryGetValue(form["Username"].ToString(), out var account) || account.Password != form["Password"])
            return Results.Json(new { error = "invalid_grant", error_description = "The user name or password is incorrect." }, statusCode: 400);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        store.Tokens[token] = account.Email;
        return Results.Json(new { access_token = token, token_type = "bearer", expires_in = 1209599, userName = account.Email });
    }
});

app.MapPost("/api/Account/Register", (RegisterRequest model) =>
{
    lock (store)
    {
        if (string.IsNullOrEmpty(model.Email) || !model.Email.Contains('@')) return Results.BadRequest(new { Message = "The Email field is not a valid e-mail address." });
        if ((model.Password ?? "").Length < 6) return Results.BadRequest(new { Message = "The Password must be at least 6 characters long." });
        if (model.Password != model.ConfirmPassword) return Results.BadRequest(new { Message = "The password and confirmation password do not match." });
        if (store.Accounts.ContainsKey(model.Email)) return Results.BadRequest(new { Message = $"Name {model.Email} is already taken." });
        store.Accounts[model.Email] = new Account { Email = model.Email, Password = model.Password };
        return Results.Ok();
    }
});

IResult AddProfile(JsonObject profile, string kind)
{
    lock (store)
    {
        if (!store.Accounts.TryGetValue(profile["Email"]?.ToString() ?? "", out var account) || account.Kind != null) return Results.BadRequest();
        account.Kind = kind;
        account.Profile = profile;
        string id = (++store.LastId).ToString();
        (profile["ID"], profile["UserID"], profile["IsApproved"]) = (id, account.Email, false);
        return Results.Json(id);
    }
}
app.MapPost("/api/Promoters/AddPromoters", (JsonObject profile) => AddProfile(profile, "promoter"));
app.MapPost("/api/Pharmacist/AddPharmacist", (JsonObject profile) => AddProfile(profile, "pharmacist"));

// A value of the named user's account, when that account is of the given kind.
IResult OfUser(HttpRequest request, string username, string kind, Func<Account, object> value) => Authorized(request, user =>
    store.Accounts.TryGetValue(username ?? "", out var account) && account.Kind == kind ? Results.Json(value(account)) : Results.NotFound());
app.MapPost("/api/Promoters/GetPromoters", (HttpRequest request, string username) => OfUser(request, username, "promoter", a => a.Profile));
app.MapPost("/api/Pharmacist/GetPharmacist", (HttpRequest request, string username) => OfUser(request, username, "pharmacist", a => a.Profile));

// A user updates their own profile; the id, the account and the approval stay the service's.
IResult UpdateProfile(HttpRequest request, JsonObject profile, string kind) => Authorized(request, user =>
{
    if (user.Kind != kind) return Flag(false);
    foreach (var key in new[] { "ID", "UserID", "Email", "IsApproved" }) profile[key] = user.Profile[key]?.DeepClone();
    user.Profile = profile;
    return Flag(true);
});
app.MapPost("/api/Promoters/UpdatePromoters", (HttpRequest request, JsonObject profile) => UpdateProfile(request, profile, "promoter"));
app.MapPost("/api/Pharmacist/UpdatePharmacist", (HttpRequest request, JsonObject profile) => UpdateProfile(request, profile, "pharmacist"));

app.MapPost("/api/Users/DeleteUser", (HttpRequest request, string username) => Authorized(request, user =>
{
    if (user.Email != username) return Flag(false);
    store.Accounts.Remove(username);
    foreach (var token in store.Tokens.Where(t => t.Value == username).Select(t => t.Key).ToList()) store.Tokens.Remove(token);
    return Flag(true);
}));

app.MapPost("/api/Account/ChangePassword", (HttpRequest request, ChangePasswordRequest model) => Authorized(request, user =>
{
    if (model.OldPassword != user.Password) return Results.BadRequest(new { Message = "Incorrect password." });
    if ((model.NewPassword ?? "").Length < 6 || model.NewPassword != model.ConfirmPassword)
        return Results.BadRequest(new { Message = "The new password and confirmation password do not match." });
    user.Password = model.NewPassword;
    return Results.Ok();
}));

app.MapPost("/api/Users/RestPassword", (string email) =>
{
    lock (store)
    {
        if (!store.Accounts.TryGetValue(email ?? "", out var account)) return Results.Json(0);
        account.ResetCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        Console.WriteLine($"reset code for {email}: {account.ResetCode}");
        return Results.Json(1);
    }
});

app.MapPost("/api/Users/ForgetPassword", (string email, string newpassword, string code) =>
{
    lock (store)
    {
        if (!store.Accounts.TryGetValue(email ?? "", out var account) || account.ResetCode == null || account.ResetCode != code || (newpassword ?? "").Length < 6)
            return Flag(false);
        account.Password = newpassword;
        account.ResetCode = null;
        return Flag(true);
    }
});

app.MapGet("/api/Distributor/GetDistributor", (HttpRequest request) => Authorized(request, user =>
{
    foreach (var d in store.Distributors) d["CountsOfDrugs"] = store.Drugs.Count(p => Text(p, "DistributorID") == Text(d, "ID"));
    return Results.Json(store.Distributors);
}));

app.MapGet("/api/Drugs/GetAllDrugs", (HttpRequest request, string name, string id) => Authorized(request, user =>
    Results.Json(store.Drugs.Where(d => (string.IsNullOrEmpty(id) || Text(d, "DistributorID") == id)
        && (string.IsNullOrEmpty(name) || Text(d, "Name").Contains(name, StringComparison.OrdinalIgnoreCase))).ToList())));

app.MapPost("/api/Promoters/GetAmount", (HttpRequest request, string username) => OfUser(request, username, "promoter", a => Money(a.Balance)));
app.MapPost("/api/Pharmacist/GetAmount", (HttpRequest request, string username) => OfUser(request, username, "pharmacist", a => Money(a.Balance)));

IResult Report(HttpRequest request, string startdate, string enddate, string kind) => Authorized(request, user =>
{
    if (user.Kind != kind) return Results.NotFound();
    DateTime from = DateTime.TryParse(startdate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f.Date : DateTime.MinValue;
    DateTime to = DateTime.TryParse(enddate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t.Date : DateTime.MaxValue.Date;
    return Results.Json(user.Transactions.Where(x => x.Date.Date >= from && x.Date.Date <= to).ToList());
});
app.MapPost("/api/Promoters/GetReport", (HttpRequest request, string startdate, string enddate) => Report(request, startdate, enddate, "promoter"));
app.MapPost("/api/Pharmacist/GetReport", (HttpRequest request, string startdate, string enddate) => Report(request, startdate, enddate, "pharmacist"));

// A retail store scans a product's code: the purchase is recorded and credited to the store.
app.MapGet("/api/Code/GetInfoByCode", (HttpRequest request, string code, string email) => Authorized(request, user =>
{
    if (user.Kind != "pharmacist" || !store.ProductCodes.TryGetValue(code ?? "", out var drugId)) return Results.NotFound();
    var drug = store.Drug(drugId);
    user.Credit(drug);
    return Results.Json(drug);
}));

// A promoter's code for one product, redeemable once by a retail store.
app.MapGet("/api/Code/GenerateCodeForPromoters", (HttpRequest request, string DrugsID, string email) => Authorized(request, user =>
{
    if (user.Kind != "promoter" || store.Drug(DrugsID) == null) return Results.NotFound();
    string code = "PR-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
    store.PromoterCodes[code] = new PromoterCode { DrugId = DrugsID, Promoter = user.Email };
    return Results.Json(code);
}));

app.MapGet("/api/Code/ReadCodePromoters", (HttpRequest request, string code) => Authorized(request, user =>
    store.PromoterCodes.TryGetValue(code ?? "", out var pc) && !pc.Used ? Results.Json(store.Drug(pc.DrugId)) : Results.NotFound()));

// The store scans the product itself to redeem the promoter's code: both are credited.
app.MapGet("/api/Code/SendCodePromoters", (HttpRequest request, string code, string email, string CodeFromPharmacist) => Authorized(request, user =>
{
    if (user.Kind != "pharmacist" || !store.PromoterCodes.TryGetValue(code ?? "", out var pc) || pc.Used
        || !store.ProductCodes.TryGetValue(CodeFromPharmacist ?? "", out var drugId) || drugId != pc.DrugId)
        return Flag(false);
    pc.Used = true;
    var drug = store.Drug(drugId);
    user.Credit(drug);
    if (store.Accounts.TryGetValue(pc.Promoter, out var promoter)) promoter.Credit(drug);
    return Flag(true);
}));

app.Run();

record RegisterRequest(string Email, string Password, string ConfirmPassword);
record ChangePasswordRequest(string OldPassword, string NewPassword, string ConfirmPassword);

class Transaction
{
    public string Name { get; set; }
    public double Amount { get; set; }
    public DateTime Date { get; set; }
}

class Account
{
    public string Email { get; set; }
    public string Password { get; set; }
    /// <summary>"promoter", "pharmacist", or null until a profile is added.</summary>
    public string Kind { get; set; }
    public JsonObject Profile { get; set; }
    public double Balance { get; set; }
    public List<Transaction> Transactions { get; set; } = new();
    [JsonIgnore] public string ResetCode { get; set; }

    /// <summary>A sale of the product credits its price.</summary>
    public void Credit(JsonObject drug)
    {
        double amount = drug["Price"].GetValue<double>();
        Balance += amount;
        Transactions.Add(new Transaction { Name = drug["Name"].ToString(), Amount = amount, Date = DateTime.Now });
    }
}

class PromoterCode
{
    public string DrugId { get; set; }
    public string Promoter { get; set; }
    public bool Used { get; set; }
}

class Store
{
    public List<JsonObject> Distributors { get; set; } = new();
    /// <summary>Products; each one's Codes (printed on its units) are read from the file, never sent.</summary>
    public List<JsonObject> Drugs { get; set; } = new();
    [JsonPropertyName("Accounts")] public List<Account> Seed { get; set; } = new();

    [JsonIgnore] public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonIgnore] public Dictionary<string, string> Tokens { get; } = new();
    [JsonIgnore] public Dictionary<string, string> ProductCodes { get; } = new();
    [JsonIgnore] public Dictionary<string, PromoterCode> PromoterCodes { get; } = new();
    [JsonIgnore] public int LastId { get; set; }

    public JsonObject Drug(string id) => Drugs.FirstOrDefault(d => d["ID"]?.ToString() == id);

    public static Store Load(string file)
    {
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(file));
        foreach (var account in store.Seed)
        {
            account.Profile ??= new JsonObject();
            (account.Profile["ID"], account.Profile["UserID"], account.Profile["Email"]) = ((++store.LastId).ToString(), account.Email, account.Email);
            store.Accounts[account.Email] = account;
        }
        foreach (var drug in store.Drugs)
        {
            foreach (var code in drug["Codes"]?.AsArray() ?? new JsonArray()) store.ProductCodes[code.ToString()] = drug["ID"].ToString();
            drug.Remove("Codes");
        }
        return store;
    }
}
