/*
 * Hosts the promoter tabs. Its one command asks for confirmation and then logs out by opening a
 * fresh login page.
 */
using Acr.UserDialogs;
using Prism.Commands;
using Prism.Navigation;
using System;

namespace Bridge.ViewModels
{
    public class MainTabPromoterViewModel : ViewModelBase
    {
        DelegateCommand _LogoutCmd;
        public MainTabPromoterViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        public DelegateCommand LogoutCmd => _LogoutCmd ?? (_LogoutCmd = new DelegateCommand(ExecuteLogoutCmd));

        async void ExecuteLogoutCmd()
        {
            try
            {


                // Only a "Yes" answer navigates, and the values in Settings are left unchanged.
                if (await UserDialogs.Instance.ConfirmAsync("Are You Sure, Do You Want Logout ?", "Warning", "Yes", "No"))
                {

                    await NavigationService.NavigateAsync("/NavigationPage/Login");
                }
            }
            catch { }
        }

    }
}
