/*
 * Runs the real App inside the test process against a BridgeApi started as a child process on a
 * free loopback port. Start waits until that process accepts TCP connections, then sends Console
 * output into a buffer, initialises FormsHost, points Globals.BASE_URL at the API, builds the App
 * and follows the page on top through the Show callback. Tests then find elements by walking the
 * logical tree, click or tap them, and read dialogs from Printed. Console.Out, Console.In and
 * BASE_URL are process-wide, which is why the assembly attribute runs the tests one at a time.
 * Dispose puts the old writer back and kills the API process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Bridge;
using Bridge.Helpers;
using Xamarin.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Tests;

// The app as examples/BridgeApp starts it (FormsHost, BASE_URL, new App()), against a BridgeApi
// of its own with the sample data; the test plays the user: dialogs are read from standard
// output, answers and scanned codes given on standard input.
sealed class AppDriver : IDisposable
{
    public static string Root { get; } = FindRoot();
    /// <summary>
    /// The BridgeApi child process; Dispose kills it.
    /// </summary>
    readonly Process _api;
    /// <summary>
    /// Everything the app writes to Console after Start; Printed returns its whole text.
    /// </summary>
    readonly StringWriter _out = new();
    readonly TextWriter _oldOut = Console.Out;
    /// <summary>
    /// Each standard-output line of the API process, queued from the process's output event; tests
    /// search it for values the API prints, such as reset codes.
    /// </summary>
    public ConcurrentQueue<string> ApiLines { get; } = new();
    public string Url { get; }
    public App App { get; private set; } = null!;

    /// <summary>
    /// Climbs parent folders from the test binaries until one holds Bridge.slnx. If no folder holds
    /// it, GetDirectoryName eventually gives null and Path.Combine throws.
    /// </summary>
    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Bridge.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read back and released. Tests
    /// also use it to get an address where nothing listens.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Runs the BridgeApi build output from the Debug folder under Root, so that project must be
    /// built beforehand; its output is read asynchronously into ApiLines.
    /// </summary>
    AppDriver()
    {
        int port = FreePort();
        Url = $"http://127.0.0.1:{port}";
        var info = new ProcessStartInfo("dotnet", $"{Path.Combine(Root, "stubs/BridgeApi/bin/Debug/net10.0/BridgeApi.dll")} --urls {Url}") { RedirectStandardOutput = true };
        _api = Process.Start(info)!;
        _api.OutputDataReceived += (s, e) => { if (e.Data != null) ApiLines.Enqueue(e.Data); };
        _api.BeginOutputReadLine();
    }

    /// <summary>
    /// The order matters: the app is built only after the API accepts connections and BASE_URL
    /// holds its address, and Console is redirected before FormsHost starts, so everything the app
    /// prints is captured. The method returns only once the Login page is on top.
    /// </summary>
    public static async Task<AppDriver> Start()
    {
        var d = new AppDriver();
        // Each attempt opens and closes a TCP connection; a refused connection throws, which
        // counts as not ready yet.
        await Until(() => { try { using var c = new TcpClient("127.0.0.1", new Uri(d.Url).Port); return true; } catch { return false; } }, "BridgeApi listening");
        Console.SetOut(TextWriter.Synchronized(d._out));
        FormsHost.Host.Init();
        Globals.BASE_URL = d.Url;
        d.App = new App();
        FormsHost.Host.Show(d.App, page => d.Top = page);
        await d.Shown<Views.Login>();
        return d;
    }

    public Page Top { get; private set; } = null!;

    /// <summary>
    /// Checks the condition first, so a condition that is already true returns at once; otherwise
    /// it polls every 50 ms and throws a TimeoutException naming what after ms milliseconds (15 s
    /// by default).
    /// </summary>
    public static async Task Until(Func<bool> condition, string what, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The timeout message is built when the wait starts, so it names the page that was on top
    /// then, not at the timeout.
    /// </summary>
    public async Task<T> Shown<T>() where T : Page
    {
        await Until(() => Top is T, typeof(T).Name + " shown, not " + Top?.GetType().Name);
        return (T)Top;
    }

    /// <summary>
    /// Throws InvalidCastException when the top page's view model is of another type.
    /// </summary>
    public T Vm<T>() => (T)Top.BindingContext!;

    /// <summary>The navigation service the app gave a view model.</summary>
    public static Prism.Navigation.INavigationService Navigation(ViewModels.ViewModelBase vm) =>
        (Prism.Navigation.INavigationService)typeof(ViewModels.ViewModelBase).GetProperty("NavigationService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(vm)!;

    /// <summary>
    /// All output since Start, not only output since the last read; to see only new lines a test
    /// keeps the earlier length and takes a Substring.
    /// </summary>
    public string Printed => _out.ToString();

    /// <summary>
    /// Searches the whole captured output, so text printed earlier by the same driver satisfies the
    /// wait at once.
    /// </summary>
    public Task UntilPrinted(string text) => Until(() => Printed.Contains(text), $"'{text}' printed; printed: {Printed}");

    /// <summary>The lines the user will type: dialog answers and scanned codes.</summary>
    public void Type(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));

    /// <summary>
    /// Pre-order walk: each element comes before its own descendants. For a TableView the cells of
    /// every section are added next to its logical children. Example: a root with children A
    /// (holding B) and C gives A, B, C.
    /// </summary>
    public static IEnumerable<Element> Descendants(Element root) =>
        ((IElementController)root).LogicalChildren.Concat(root is TableView table ? table.Root.SelectMany(section => section) : [])
            .SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>
    /// Takes the first match in that order; First throws InvalidOperationException when nothing
    /// matches.
    /// </summary>
    public T Find<T>(Func<T, bool>? match = null) where T : Element =>
        Descendants(Top).OfType<T>().First(e => match == null || match(e));

    /// <summary>The platform's tap on a table row.</summary>
    public static void Tap(Cell cell) => typeof(Cell).GetMethod("OnTapped", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(cell, null);

    /// <summary>
    /// Matches the button text exactly; SendClicked raises Clicked just as a tap would, so any
    /// Command bound to the button runs.
    /// </summary>
    public void Click(string text) => Find<Button>(b => b.Text == text).SendClicked();

    /// <summary>
    /// Message is cleared first so that the wait can tell a new answer from one left by an earlier
    /// attempt. The wait ends when the page leaves Login or a message appears; success is not
    /// checked here.
    /// </summary>
    public async Task LogIn(string email, string password)
    {
        var login = Vm<ViewModels.LoginViewModel>();
        login.Username = email;
        login.Password = password;
        login.Message = null;
        Click("LOGIN");
        await Until(() => Top is not Views.Login || !string.IsNullOrEmpty(login.Message), "login answered");
    }

    public Task LogInPromoter() => LogIn("promoter@example.com", "Promoter#2024");

    public Task LogInStore() => LogIn("store@example.com", "Store#2024");

    /// <summary>A call to the service as another device of the same user would make it.</summary>
    public async Task<string> Call(string email, string password, HttpMethod method, string path)
    {
        using var http = new HttpClient();
        // Password grant: the form fields go to /Token and the token comes back in the JSON
        // access_token field; GetProperty throws if that field is missing.
        var token = await http.PostAsync(Url + "/Token", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = email, ["Password"] = password, ["grant_type"] = "password" }));
        var access = System.Text.Json.JsonDocument.Parse(await token.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString();
        var request = new HttpRequestMessage(method, Url + path);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", access);
        // Returns the response body whatever the status code is.
        return await (await http.SendAsync(request)).Content.ReadAsStringAsync();
    }

    public void Dispose()
    {
        Console.SetOut(_oldOut);
        // Kill is wrapped in try because the process may already have exited.
        try { _api.Kill(); } catch { }
        _api.Dispose();
    }
}
