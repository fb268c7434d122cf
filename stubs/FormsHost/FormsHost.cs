// Stand-in for the phone platform's part of Xamarin.Forms (no device here, and
// Xamarin.Forms.Mocks is not served): the platform services that Device and Application need,
// so that an app's pages run in a plain process. There is no screen: nothing is drawn, and the
// "main thread" is whichever thread asks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost
{
    public static class Host
    {
        /// <summary>Installs the platform services; call once before creating the Application.</summary>
        public static void Init()
        {
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }

        /// <summary>The platform's part in showing pages: from now on, whenever the page on top
        /// changes (the MainPage is set, a NavigationPage pushes or pops, a tab is selected), the
        /// page it leaves gets Disappearing and the one that comes on top Appearing, as on the phone;
        /// shown is told each page that comes on top.</summary>
        public static void Show(Application app, Action<Page> shown = null)
        {
            var path = new List<Page>();
            var watched = new HashSet<Page>();
            void Update()
            {
                lock (watched)
                {
                    var now = new List<Page>();
                    for (var page = app.MainPage; page != null; page = (page as IPageContainer<Page>)?.CurrentPage) now.Add(page);
                    if (now.LastOrDefault() == path.LastOrDefault()) return;
                    // The first page that differs stands for its own current pages too.
                    int same = 0;
                    while (same < path.Count && same < now.Count && path[same] == now[same]) same++;
                    var left = same < path.Count ? path[same] : null;
                    path = now;
                    foreach (var container in now.Where(p => p is IPageContainer<Page> && watched.Add(p)))
                        container.PropertyChanged += (s, e) => { if (e.PropertyName == "CurrentPage") Update(); };
                    left?.SendDisappearing();
                    shown?.Invoke(now.LastOrDefault());
                    if (same < now.Count) now[same].SendAppearing();
                }
            }
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Update(); };
            Update();
        }
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => false;

        public string RuntimePlatform => "Host";

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => action();

        public Ticker CreateTicker() => new TimerTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Large: return 18;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        // Nothing is drawn: every element asks for the size it requests, else none.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(Math.Max(0, view.WidthRequest), Math.Max(0, view.HeightRequest)));

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
                return await (await client.GetAsync(uri, cancellationToken)).Content.ReadAsStreamAsync();
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on this host");

        public void OpenUriAction(Uri uri) => Console.WriteLine($"[open] {uri}");

        public void QuitApplication() => Environment.Exit(0);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => { if (!callback()) timer.Dispose(); }, null, interval, interval);
        }
    }

    class TimerTicker : Ticker
    {
        Timer _timer;

        protected override void EnableTimer() => _timer = new Timer(_ => SendSignals(), null, 16, 16);

        protected override void DisableTimer() => _timer?.Dispose();
    }
}
