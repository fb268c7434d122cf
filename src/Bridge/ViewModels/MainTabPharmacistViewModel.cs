/*
 * Hosts the pharmacist tabs. Its one command asks for confirmation and then logs out by opening a
 * fresh login page.
 */
using Acr.UserDialogs;
using Prism.Commands;
using Prism.Navigation;
using System;

namespace Bridge.ViewModels
{
    public class MainTabPharmacistViewModel : ViewModelBase
    {
        DelegateCommand _LogoutCmd;
        public MainTabPharmacistViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        public DelegateCommand LogoutCmd => _LogoutCmd ?? (_LogoutCmd = new DelegateCommand(ExecuteLogoutCmd));

        async void ExecuteLogoutCmd()
        {
            try
            {
                // Only a "Yes" answer navigates, and the values in Settings are left unchanged.
                if (await UserDialogs.Instance.ConfirmAsync("Are you sure you want to log out ?", "Warning", "Yes", "No"))
                {

                    await NavigationService.NavigateAsync("/NavigationPage/Login");
                }
            }
            catch { }


        }


    }
}
