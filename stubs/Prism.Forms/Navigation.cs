// Stand-in for Prism.Forms navigation and registration (not served). Names: "/A" replaces the
// MainPage, "A" pushes on the calling page's NavigationPage (or sets the MainPage when there is
// no calling page), "NavigationPage/A" wraps A in a NavigationPage, "A?selectedTab=B" selects
// tab B of TabbedPage A; query values and the parameters reach each new view model's
// OnNavigatedTo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Navigation
{
    public interface INavigationParameters
    {
        bool ContainsKey(string key);
        object this[string key] { get; }
        void Add(string key, object value);
    }

    public class NavigationParameters : Dictionary<string, object>, INavigationParameters
    {
        /// <summary>
        /// A missing key throws KeyNotFoundException here, as in any Dictionary, where Prism's
        /// NavigationParameters gives null.
        /// </summary>
        object INavigationParameters.this[string key] => this[key];
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(INavigationParameters parameters);
        void OnNavigatedFrom(INavigationParameters parameters);
    }

    public interface INavigationResult
    {
        bool Success { get; }
        Exception Exception { get; }
    }

    public interface INavigationService
    {
        Task<INavigationResult> NavigateAsync(string name);
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters);
        Task<INavigationResult> NavigateAsync(Uri uri);
    }

    class NavigationResult : INavigationResult
    {
        public bool Success { get; set; }
        public Exception Exception { get; set; }
    }

    public class PageNavigationService : INavigationService, IPageAware
    {
        internal static Dictionary<string, Type> Pages { get; } = new Dictionary<string, Type>();

        public Page Page { get; set; }

        public Task<INavigationResult> NavigateAsync(string name) => NavigateAsync(name, null);

        public Task<INavigationResult> NavigateAsync(Uri uri) => NavigateAsync(uri.OriginalString, null);

        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters)
        {
            try
            {
                var segments = name.Trim('/').Split('/');
                Page first = null, previous = null;
                for (int i = 0; i < segments.Length; i++)
                {
                    var parts = segments[i].Split('?');
                    var query = new NavigationParameters();
                    foreach (var pair in parts.Skip(1).SelectMany(q => q.Split('&')).Select(p => p.Split('=')))
                        query.Add(Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
                    if (i == segments.Length - 1 && parameters != null)
                        foreach (var key in ((NavigationParameters)parameters).Keys) query[key] = parameters[key];

                    if (!Pages.TryGetValue(parts[0], out var type)) throw new InvalidOperationException($"No page is registered as '{parts[0]}'");
                    var page = (Page)Activator.CreateInstance(type);
                    if (page.BindingContext == null && !(page is NavigationPage)) ViewModelLocator.Autowire(page);
                    // The tab is matched by the class name of its page (or of a NavigationPage's
                    // root), where Prism looks up the registered navigation name, so a page
                    // registered under another name is not found and the current tab stays.
                    if (page is TabbedPage tabs && query.TryGetValue("selectedTab", out var tab))
                        tabs.CurrentPage = tabs.Children.FirstOrDefault(c => ((c as NavigationPage)?.RootPage ?? c).GetType().Name == (string)tab) ?? tabs.CurrentPage;

                    if (previous is NavigationPage nav) await nav.PushAsync(page);
                    else if (previous != null) await previous.Navigation.PushAsync(page);
                    first = first ?? page;
                    previous = page;

                    // Only the view model gets OnNavigatedTo; Prism also calls it on a page that
                    // implements INavigationAware, and calls OnNavigatedFrom on the page left,
                    // which nothing here does.
                    NavigatedTo(page, query);
                    if (page is TabbedPage tabbed)
                        foreach (var child in tabbed.Children) NavigatedTo((child as NavigationPage)?.RootPage ?? child, query);
                }

                if (name.StartsWith("/") || Page == null) Application.Current.MainPage = first;
                else await Page.Navigation.PushAsync(first);
                return new NavigationResult { Success = true };
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[navigation] {name}: {ex}");
                return new NavigationResult { Exception = ex };
            }
        }

        static void NavigatedTo(Page page, INavigationParameters parameters) =>
            (page.BindingContext as INavigationAware)?.OnNavigatedTo(parameters);
    }
}

namespace Prism.Ioc
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }

    public interface IContainerRegistry
    {
        void RegisterForNavigation<TView>(string name = null) where TView : Page;
        void RegisterForNavigation<TView, TViewModel>(string name = null) where TView : Page;
    }

    public class ContainerRegistry : IContainerRegistry
    {
        public void RegisterForNavigation<TView>(string name = null) where TView : Page =>
            PageNavigationService.Pages[name ?? typeof(TView).Name] = typeof(TView);

        public void RegisterForNavigation<TView, TViewModel>(string name = null) where TView : Page
        {
            RegisterForNavigation<TView>(name);
            ViewModelLocator.ViewModels[typeof(TView)] = typeof(TViewModel);
        }
    }
}

namespace Prism.Plugin.Popups
{
    public static class PopupRegistrationExtensions
    {
        // Popup pages are not used by this app; the registration has nothing to add.
        public static void RegisterPopupNavigationService(this IContainerRegistry containerRegistry) { }
    }
}

namespace Prism
{
    public abstract class PrismApplicationBase : Application
    {
        protected INavigationService NavigationService { get; set; }

        protected PrismApplicationBase(IPlatformInitializer initializer = null)
        {
            var registry = new ContainerRegistry();
            initializer?.RegisterTypes(registry);
            RegisterTypes(registry);
            NavigationService = new PageNavigationService();
            OnInitialized();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }
}
