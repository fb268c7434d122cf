/*
 * Collects a new account's credentials in Reg and its profile in Promoters, and validates them
 * locally. It then makes two service calls: first registration of the credentials, then creation
 * of the promoter or retail-store profile chosen by Type, tied to the account by email. Only when
 * both succeed does it announce pending approval and go to login. Any earlier failure is shown in
 * Message.
 */
using Acr.UserDialogs;
using Bridge.Models;
using Bridge.Services;
using Prism.Commands;
using Prism.Navigation;
using System.Collections.Generic;

namespace Bridge.ViewModels
{
    public class RegisterPageViewModel : ViewModelBase
    {
        int _type;
        bool _expand1 = true;
        bool _expand2;
        bool _isAgree;
        string _message;
        DelegateCommand _RegisterCommand;
        DelegateCommand _AgreeCmd;
        AccountService _apiService = new AccountService();

        public RegisterPageViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        public RegisterModel Reg { get; } = new RegisterModel();
        public PromotersModel Promoters { get; } = new PromotersModel();
        public List<string> Countries => ProfileViewModelBase.CountryNames;

        /// <summary>1: promoter (purchaser / advisor), 2: retail store.</summary>
        public int Type
        {
            get => _type;
            // VisiblePh is derived from Type, so its change is raised only when SetProperty
            // reports that Type actually changed.
            set { if (SetProperty(ref _type, value)) RaisePropertyChanged(nameof(VisiblePh)); }
        }

        public bool VisiblePh => Type == 2;
        public bool Expand1 { get => _expand1; set => SetProperty(ref _expand1, value); }
        public bool Expand2 { get => _expand2; set => SetProperty(ref _expand2, value); }
        public bool isAgree { get => _isAgree; set => SetProperty(ref _isAgree, value); }
        public string Message { get => _message; set => SetProperty(ref _message, value); }

        public DelegateCommand AgreeCmd => _AgreeCmd ?? (_AgreeCmd = new DelegateCommand(() => isAgree = !isAgree));

        public DelegateCommand RegisterCommand => _RegisterCommand ?? (_RegisterCommand = new DelegateCommand(ExecuteRegisterCommand));

        async void ExecuteRegisterCommand()
        {
            Message = "";
            // The checks run in order and stop at the first failure, so only one message shows.
            // Pharmacy is required only for Type 2. SecondName, ThirdName, Country and Address may
            // stay empty.
            if (string.IsNullOrEmpty(Reg.Email) || string.IsNullOrEmpty(Reg.Password) || string.IsNullOrEmpty(Promoters.FirstName)
                || string.IsNullOrEmpty(Promoters.FamilyName) || string.IsNullOrEmpty(Promoters.Phone) || (Type == 2 && string.IsNullOrEmpty(Promoters.Pharmacy)))
            {
                Message = "Please Fill All Fields";
                return;
            }
            // A length of exactly 32 passes this check, and 8 passes the next one, so 8 to 32
            // characters are accepted.
            if (Reg.Password.Length > 32)
            {
                Message = "Password Must be less than 32";
                return;
            }
            if (Reg.Password.Length < 8)
            {
                Message = "Password Must be at least 8";
                return;
            }
            if (Reg.Password != Reg.ConfirmPassword)
            {
                Message = "Password Doen't Match";
                return;
            }
            if (!isAgree)
            {
                Message = "Please agree to the terms and conditions";
                return;
            }
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
            bool registered = await _apiService.RegisterAsync(Reg);
            if (registered)
            {
                // The profile is tied to the new account by its email.
                Promoters.Email = Reg.Email;
                // Any Type other than 2, including the initial 0, takes the promoter call.
                string id = Type == 2 ? await _apiService.AddPharmacistAsync(Promoters) : await _apiService.AddPromotersAsync(Promoters);
                // Success also needs a non-empty id back; the account made by RegisterAsync is not
                // undone here when this fails.
                registered = !string.IsNullOrEmpty(id);
            }
            UserDialogs.Instance.HideLoading();
            if (registered)
            {
                await UserDialogs.Instance.AlertAsync("Your account was created. You can log in once it is approved.");
                // The absolute path replaces the whole navigation stack, so Back cannot return to
                // registration.
                await NavigationService.NavigateAsync("/NavigationPage/Login");
            }
            else
            {
                Message = "Oops! Something went wrong.";
            }
        }
    }
}
