/*
 * Points the shared profile logic at the retail store's record.
 * ApplicationData.Instance.Pharmacist is the record that is shown and sent for update, and the
 * balance comes from the pharmacist call.
 */
using Bridge.Helpers;
using Bridge.Models;
using Prism.Navigation;
using System.Threading.Tasks;

namespace Bridge.ViewModels
{
    public class PharmacistInfoViewModel : ProfileViewModelBase
    {
        public PharmacistInfoViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        protected override PromotersModel Profile => ApplicationData.Instance.Pharmacist;

        protected override Task<string> GetAmountAsync() => DrugsService.GetAmountPharmacist();

        protected override Task<bool> UpdateAsync() => AccountService.UpdatePharmacistAsync(ApplicationData.Instance.Pharmacist);

        protected override async Task ReloadAsync()
        {
            var profile = await AccountService.GetPharmacistAsync(Settings.Email);
            // A null reply keeps the old record, so the following Show redisplays the previous
            // values instead of blanking the page.
            if (profile != null) ApplicationData.Instance.Pharmacist = profile;
        }
    }
}
