/*
 * Signs a user in, works out whether they are a promoter or a pharmacist, and opens the matching
 * tabbed main page. When Settings holds both a saved email and a password, they prefill the form.
 * A successful login saves the token, email and password. GetAccountInfo then fills the shared
 * ApplicationData with the account type and profile, which decides where navigation goes. Problems
 * appear in the bound Message text rather than in dialogs.
 */
using Acr.UserDialogs;
using Bridge.Helpers;
using Bridge.Models;
using Bridge.Services;
using Microsoft.AppCenter.Crashes;
using Plugin.Connectivity;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Threading.Tasks;

namespace Bridge.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        string _username;
        string _password;
        string _message;

        DelegateCommand _LoginCommand;
        DelegateCommand _RegisterCommand;
        DelegateCommand _ForgotPassword;
        AccountService _apiServ = new AccountService();
        
        public LoginViewModel(INavigationService navigationService) : base(navigationService)
        {
            // Both values must be non-empty. ChangePasswordViewModel clears the saved password, so
            // this prefill is skipped after a password change.
            if (!string.IsNullOrEmpty(Settings.Email) && !string.IsNullOrEmpty(Settings.Password))
            {
                Username = Settings.Email;
                Password = Settings.Password;
            }

        }

        public string Username { get => _username; set => SetProperty(ref _username, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }
        public string Message { get => _message; set => SetProperty(ref _message, value); }

        public DelegateCommand LoginCommand => _LoginCommand ?? (_LoginCommand = new DelegateCommand(ExecuteLoginCommand));

        async void ExecuteLoginCommand()
        {
            // Cleared first so an old error does not stay beside a new attempt.
            Message = "";
            if (CrossConnectivity.Current.IsConnected)
            {
                if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                {
                    Message = "Please Fill All Fields";
                    return;
                }
                // The overlay appears only after the field check, so the early return above never
                // leaves it showing.
                UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
                LoginModel model = await _apiServ.LoginAsync(Username, Password);
                // On failure the server's error_description becomes the message, and no settings
                // are written.
                if (model.success==false)
                {
                    Message = model.error.error_description;
                }
                else
                {
                    Settings.AccessToken = model.data.access_token;
                    Settings.Email = Username;
                    Settings.Password = Password;
                    // The settings above are already written at this point, so they are kept even
                    // when the account turns out not to be approved.
                    if (await GetAccountInfo(Username))
                    {
                        if (ApplicationData.Instance.AccountTyp == AccountType.Promoters)
                        {
                            // Settings stores "1" for a promoter and "2" for a pharmacist. The
                            // leading slash resets the stack to the tab page with the named tab
                            // selected.
                            Settings.AccountType = "1";
                            await NavigationService.NavigateAsync("/MainTabPromoter?selectedTab=Distributors");
                      
                        }
                        else
                        {
                            Settings.AccountType = "2";
                            await NavigationService.NavigateAsync("/MainTabPharmacist?selectedTab=Main");
                            
                        }
                    }
                    else
                    {
                        Message = "You are not Approved yet.";
                    }
                }
               
                UserDialogs.Instance.HideLoading();
            }
            else
            {
                Message = "No Internet Connection.";
            }
        }
        public DelegateCommand RegisterCommand => _RegisterCommand ?? (_RegisterCommand = new DelegateCommand(ExecuteRegisterCommand));

        async void ExecuteRegisterCommand()
        {

            // A relative navigation pushes the register page, so back returns here.
            await NavigationService.NavigateAsync(new Uri("RegisterPage", UriKind.Relative));
        }
        /// <summary>
        /// Tries the promoter lookup first and asks for a pharmacist only when that returns null.
        /// For example, an email with no promoter record but an approved pharmacist record sets
        /// AccountType.Pharmacist, stores the profile and returns true. It returns false when
        /// neither record exists, when IsApproved converts to false, or on any exception, which is
        /// sent to crash tracking.
        /// </summary>
        public async Task<bool> GetAccountInfo(string email)
        {
            try
            {
                PromotersModel res = await _apiServ.GetPromoterAsync(email);
                if (res == null)
                {
                    PharmacistModel res1 = await _apiServ.GetPharmacistAsync(email);
                    if (res1 == null)
                    {
                        return false;
                    }
                    ApplicationData.Instance.AccountTyp = AccountType.Pharmacist;
                    ApplicationData.Instance.Pharmacist = res1;
                    return Convert.ToBoolean(res1.IsApproved);
                }
                ApplicationData.Instance.AccountTyp = AccountType.Promoters;
                ApplicationData.Instance.Promoters = res;
                return Convert.ToBoolean(res.IsApproved);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }

        }

        public DelegateCommand ForgotPassword => _ForgotPassword ?? (_ForgotPassword = new DelegateCommand(ExecuteForgotPassword));

        async void ExecuteForgotPassword()
        {
            await NavigationService.NavigateAsync("ResetPassword");
        }
    }
}
