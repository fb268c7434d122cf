/*
 * Keeps an editable copy of the signed-in profile and the account balance for a profile page.
 * Subclasses choose the ApplicationData record, the balance call, the update call and the reload.
 * Show copies the record into the bindable properties. UpdateInfo copies the edits back into that
 * same record object and then sends it. RefreshCmd reloads, shows again and refetches the balance,
 * in that order. The country list is static and shared with the registration page.
 */
using Acr.UserDialogs;
using Bridge.Models;
using Bridge.Services;
using Prism.Commands;
using Prism.Navigation;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bridge.ViewModels
{
    /// <summary>
    /// The signed-in profile and balance, shared by the promoter's and the retail store's pages.
    /// </summary>
    public abstract class ProfileViewModelBase : ViewModelBase
    {
        public static List<string> CountryNames { get; } = new List<string> { "Jordan", "Iraq", "Saudi Arabia", "Kuwait", "United Arab Emirates", "Egypt" };

        string _firstName, _secondName, _thirdName, _familyName, _email, _country, _address, _phone, _iban, _pharmacy, _amount;
        DelegateCommand _UpdateInfo;
        DelegateCommand _RefreshCmd;
        DelegateCommand _ChangePasswordCmd;
        protected AccountService AccountService { get; } = new AccountService();
        protected DrugsService DrugsService { get; } = new DrugsService();

        protected ProfileViewModelBase(INavigationService navigationService) : base(navigationService)
        {
            // This runs inside the base constructor, so the subclass overrides of Profile and
            // GetAmountAsync are called before the subclass constructor body runs. They can rely
            // only on state that already exists then, as the shown overrides do.
            Show();
            // The await runs on a pool thread, and Wait holds construction until Amount is set. A
            // failing fetch surfaces here wrapped in an AggregateException.
            Task.Run(async () => { Amount = await GetAmountAsync(); }).Wait();
        }

        public List<string> Countries => CountryNames;
        public string FirstName { get => _firstName; set => SetProperty(ref _firstName, value); }
        public string SecondName { get => _secondName; set => SetProperty(ref _secondName, value); }
        public string ThirdName { get => _thirdName; set => SetProperty(ref _thirdName, value); }
        public string FamilyName { get => _familyName; set => SetProperty(ref _familyName, value); }
        public string Email { get => _email; set => SetProperty(ref _email, value); }
        public string Country { get => _country; set => SetProperty(ref _country, value); }
        public string Address { get => _address; set => SetProperty(ref _address, value); }
        public string Phone { get => _phone; set => SetProperty(ref _phone, value); }
        public string IBAN { get => _iban; set => SetProperty(ref _iban, value); }
        public string Pharmacy { get => _pharmacy; set => SetProperty(ref _pharmacy, value); }
        public string Amount { get => _amount; set => SetProperty(ref _amount, value); }

        /// <summary>The signed-in profile in ApplicationData.</summary>
        protected abstract PromotersModel Profile { get; }
        protected abstract Task<string> GetAmountAsync();
        protected abstract Task<bool> UpdateAsync();
        /// <summary>Fetches the signed-in profile again into ApplicationData.</summary>
        protected abstract Task ReloadAsync();

        void Show()
        {
            // With no record yet, an empty model is shown, so every field reads null instead of
            // throwing.
            var p = Profile ?? new PromotersModel();
            FirstName = p.FirstName;
            SecondName = p.SecondName;
            ThirdName = p.ThirdName;
            FamilyName = p.FamilyName;
            Email = p.Email;
            Country = p.Country;
            Address = p.Address;
            Phone = p.Phone;
            IBAN = p.IBAN;
            Pharmacy = p.Pharmacy;
        }

        public DelegateCommand UpdateInfo => _UpdateInfo ?? (_UpdateInfo = new DelegateCommand(ExecuteUpdateInfo));

        async void ExecuteUpdateInfo()
        {
            // The edits go straight into the shared ApplicationData record before the call, so the
            // record keeps them whether or not the update succeeds. Email is never copied back.
            var p = Profile;
            p.FirstName = FirstName;
            p.SecondName = SecondName;
            p.ThirdName = ThirdName;
            p.FamilyName = FamilyName;
            p.Country = Country;
            p.Address = Address;
            p.Phone = Phone;
            p.IBAN = IBAN;
            p.Pharmacy = Pharmacy;
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
            bool flag = await UpdateAsync();
            UserDialogs.Instance.HideLoading();
            await UserDialogs.Instance.AlertAsync(flag ? "Updated Successfully!" : "Oops! Something went wrong.");
        }

        public DelegateCommand RefreshCmd => _RefreshCmd ?? (_RefreshCmd = new DelegateCommand(ExecuteRefreshCmd));

        async void ExecuteRefreshCmd()
        {
            IsBusy = true;
            await ReloadAsync();
            // Show must come after ReloadAsync, because the reload may replace the very record
            // object that Profile returns.
            Show();
            Amount = await GetAmountAsync();
            IsBusy = false;
        }

        public DelegateCommand ChangePasswordCmd => _ChangePasswordCmd ?? (_ChangePasswordCmd = new DelegateCommand(async () => await NavigationService.NavigateAsync("ChangePassword")));
    }
}
