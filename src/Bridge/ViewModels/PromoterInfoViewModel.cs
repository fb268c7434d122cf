/*
 * Binds the shared profile logic to ApplicationData.Instance.Promoters, with the promoter balance
 * and update calls.
 */
using Bridge.Helpers;
using Bridge.Models;
using Prism.Navigation;
using System.Threading.Tasks;

namespace Bridge.ViewModels
{
    public class PromoterInfoViewModel : ProfileViewModelBase
    {
        public PromoterInfoViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        protected override PromotersModel Profile => ApplicationData.Instance.Promoters;

        protected override Task<string> GetAmountAsync() => DrugsService.GetAmountPromoter();

        protected override Task<bool> UpdateAsync() => AccountService.UpdatePromotersAsync(ApplicationData.Instance.Promoters);

        protected override async Task ReloadAsync()
        {
            var profile = await AccountService.GetPromoterAsync(Settings.Email);
            // The record is replaced only when the service returns a profile; a null reply leaves
            // the old values showing.
            if (profile != null) ApplicationData.Instance.Promoters = profile;
        }
    }
}
