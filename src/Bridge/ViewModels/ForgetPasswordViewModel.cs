/*
 * Completes a password reset from a code, a new password and its confirmation, with the email
 * taken from the "Email" navigation parameter. Once the checks pass,
 * AccountService.ForgetPasswordAsync decides the outcome. Success opens a fresh login page, and
 * failure is reported as an incorrect code. Exceptions end the command silently.
 */
using Acr.UserDialogs;
using Bridge.Services;
using Prism.Commands;
using Prism.Navigation;
using System;

namespace Bridge.ViewModels
{
    public class ForgetPasswordViewModel : ViewModelBase
    {
        string _code;
        string _email;
        string _password;
        string _confirmPassword;

        DelegateCommand _ForgetPassword;
        AccountService _apiService = new AccountService();

        public ForgetPasswordViewModel(INavigationService navigationService) : base(navigationService)
        {


        }
        public string Code { get => _code; set => SetProperty(ref _code, value); }
        public string Email { get => _email; set => SetProperty(ref _email, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }
        public string ConfirmPassword { get => _confirmPassword; set => SetProperty(ref _confirmPassword, value); }

        public DelegateCommand ForgetPasswordCmd => _ForgetPassword ?? (_ForgetPassword = new DelegateCommand(ExecuteForgetPasswordCmd));

        private async void ExecuteForgetPasswordCmd()
        {
            try
            {
                // Email is not part of this check; it is set only from navigation.
                if (string.IsNullOrEmpty(Code) || string.IsNullOrEmpty(Password) || string.IsNullOrEmpty(ConfirmPassword))
                {
                    await UserDialogs.Instance.AlertAsync("Please Fill All Fields!");
                    return;
                }
                // The comparison is ordinal and case-sensitive, and unlike the change-password
                // page no length limits apply here.
                if (Password != ConfirmPassword)
                {
                    await UserDialogs.Instance.AlertAsync("Password Doen't Match");
                    return;
                }



                bool flag = await _apiService.ForgetPasswordAsync(Email, Password, Code);
                if (flag)
                {
                    await UserDialogs.Instance.AlertAsync("Reset Password was Successfully!");
                    await NavigationService.NavigateAsync("/NavigationPage/Login");
                }
                else
                {
                    await UserDialogs.Instance.AlertAsync("Code is Incorrect");
                    
                }
            }
            catch (Exception)
            {
            }


        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Only this key is read, so without it Email keeps its earlier value.
            if (parameters.ContainsKey("Email"))
            {
               Email= parameters["Email"].ToString();
            }
        }
    }
}
