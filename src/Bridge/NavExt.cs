/*
 * Pops to the root page through the page exposed by casting the navigation service to IPageAware.
 */
using System.Threading.Tasks;
using Prism.Common;
using Prism.Navigation;

namespace Bridge
{
    public static class NavExt
    {
        public static Task PopToRoot(this INavigationService navigationService) =>
            ((IPageAware)navigationService).Page.Navigation.PopToRootAsync();
    }
}
