/*
 * Drives a single-field page. Its one command refuses an empty Email and shows a blocking loading
 * mask around the service call. It then either moves on or reports the address as wrong.
 */
using Acr.UserDialogs;
using Bridge.Services;
using Prism.Commands;
using Prism.Navigation;

namespace Bridge.ViewModels
{
    public class ResetPasswordViewModel : ViewModelBase
    {
        string _email;
        DelegateCommand _ResetPassword;
        AccountService _apiService = new AccountService();

        public ResetPasswordViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        public string Email { get => _email; set => SetProperty(ref _email, value); }

        public DelegateCommand ResetPassword => _ResetPassword ?? (_ResetPassword = new DelegateCommand(ExecuteResetPassword));

        /// <summary>
        /// Asks the service to e-mail a reset code, then opens ForgetPassword for that email.
        /// </summary>
        async void ExecuteResetPassword()
        {
            if (string.IsNullOrEmpty(Email))
            {
                await UserDialogs.Instance.AlertAsync("Please Fill All Fields!");
                return;
            }
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
            bool flag = await _apiService.ResetPasswordAsync(Email);
            // The mask is hidden before either branch, so it is gone before the alert or the
            // navigation.
            UserDialogs.Instance.HideLoading();
            if (flag)
            {
                // The next page must read the address under exactly the key "Email"; with any
                // other key it gets nothing.
                await NavigationService.NavigateAsync("ForgetPassword", new NavigationParameters { { "Email", Email } });
            }
            else
            {
                await UserDialogs.Instance.AlertAsync("Email is Incorrect");
            }
        }
    }
}
