/*
 * Checks the three password fields on the change-password screen and sends them to the account
 * service. On success it clears the saved password and access token and opens a fresh login page.
 * Each validation failure shows an alert and stops before any service call. Exceptions anywhere in
 * the command are reported to App Center crash tracking and nothing is shown to the user.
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
using System.Security.Cryptography;

namespace Bridge.ViewModels
{
    public class ChangePasswordViewModel : ViewModelBase
    {
        string _currentPassword;
        string _newPassword;
        string _confirmPassword;
        DelegateCommand _ChangePassCmd;

        AccountService _apiService = new AccountService();
        public string CurrentPassword { get => _currentPassword; set => SetProperty(ref _currentPassword, value); }
        public string NewPassword { get => _newPassword; set => SetProperty(ref _newPassword, value); }
        public string ConfirmPassword { get => _confirmPassword; set => SetProperty(ref _confirmPassword, value); }

        /// <summary>
        /// Created on first read and then reused, so every binding gets the same command instance.
        /// </summary>
        public DelegateCommand ChangePassCmd => _ChangePassCmd ?? (_ChangePassCmd = new DelegateCommand(ExecuteChangePassCmd));
        public ChangePasswordViewModel(INavigationService navigationService) : base(navigationService)
        {


        }
        async void ExecuteChangePassCmd()
        {
            try
            {
                // Checks run in order: empty fields, length above 32, length below 8, then
                // mismatch. New passwords of 8 to 32 characters inclusive pass, so 32 passes and
                // 33 is rejected.
                if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword) || string.IsNullOrEmpty(ConfirmPassword))
                {
                    await UserDialogs.Instance.AlertAsync("Please Fill All Fields!");
                    return;
                }
                if (NewPassword.Length > 32)
                {
                    await UserDialogs.Instance.AlertAsync("Password Must be less than 32");
                    return;
                }
                if (NewPassword.Length < 8)
                {
                    await UserDialogs.Instance.AlertAsync("Password Must be at least 8");
                    return;
                }
                // The comparison is ordinal and case-sensitive, so "Abc12345" and "abc12345" do
                // not match.
                if (!NewPassword.Equals(ConfirmPassword))
                {
                    await UserDialogs.Instance.AlertAsync("Password Doen't Match");
                    return;
                }
                ChangePasswordBindingModel _model = new ChangePasswordBindingModel
                {
                    OldPassword = CurrentPassword,
                    NewPassword = NewPassword,
                    ConfirmPassword = ConfirmPassword,
                   
                };
               
                bool flag = await _apiService.ChangePasswordAsync(_model);
                if (flag)
                {
                    await UserDialogs.Instance.AlertAsync("Password Changed Successfully!");
                    // With an empty password, LoginViewModel's constructor skips its prefill,
                    // because it needs both the saved email and password to be non-empty.
                    Settings.Password = "";
                    Settings.AccessToken = "";

                    // The leading slash makes the navigation absolute and replaces the stack, so
                    // back does not return to this page.
                    await NavigationService.NavigateAsync("/NavigationPage/Login");
                }
                else
                {
                    await UserDialogs.Instance.AlertAsync("Oops! Something went wrong.");
                }

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

        }

    }
}
