/*
 * Shows distributors as selectable tabs and lists the drugs of the selected one, with a search
 * over all drugs. Distributors load first, then all drugs with ID "-1". That order matters because
 * LoadProductsAsync writes the drug count into the first distributor entry. Selecting a
 * distributor or searching restyles the distributor items through their selected flag and colours,
 * then reloads DrugsLst from DrugsService. Tapping a drug opens DrugView with the drug passed as
 * "model".
 */
using Acr.UserDialogs;
using Bridge.Models;
using Bridge.Services;
using Bridge.Views;
using Microsoft.AppCenter.Crashes;
using Prism.Navigation;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Bridge.ViewModels
{
    public class DistributorsViewModel : ViewModelBase
    {
        ObservableCollection<DistributorModel> _distributorLst;
        ObservableCollection<DrugsModel> _drugLst;
        public ObservableCollection<DistributorModel> DistributorLst { get => _distributorLst; set => SetProperty(ref _distributorLst, value); }
        public ObservableCollection<DrugsModel> DrugsLst { get => _drugLst; set => SetProperty(ref _drugLst, value); }
        public Command NavigateToDrugPageCommand { get; }
        public Command SelectCategoryCommand { get; }
        public Command SearchCmd { get; }
        public Command TextChangeInSearchCommand { get; }
        DrugsService service = new DrugsService();
        public DistributorsViewModel(INavigationService navigationService) : base(navigationService)
        {
            // Loaded on the main thread without blocking it; a failed load leaves the lists empty.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await LoadDataAsync();
                    await LoadProductsAsync("-1");
                }
                catch (Exception ex) { Crashes.TrackError(ex); }
            });
            NavigateToDrugPageCommand = new Command<DrugsModel>(async (param) => await NavigateToDrugPage(param));
            SelectCategoryCommand = new Command<DistributorModel>((p) => ExecuteSelectCategoryCommand(p));
            SearchCmd = new Command<string>((p) => ExecuteSearchCommand(p));
            TextChangeInSearchCommand = new Command<string>((p) => ExecuteTextSearchCommand(p));

        }

        async void ExecuteSelectCategoryCommand(DistributorModel model)
        {
            // Matching is by Name and only the first match is highlighted. If nothing matches, the
            // current highlight stays, but the drugs for model.ID are still loaded.
            int pos = DistributorLst.ToList().FindIndex((p) => p.Name == model.Name);
            if (pos > -1)
            {
                UnselectGroupItems();
                DistributorLst[pos].selected = true;
                DistributorLst[pos].textColor = "#FFFFFF";
                DistributorLst[pos].backgroundColor = "#F4C03E";
            }
            // HideLoading runs after the try/catch, so the overlay is removed even when loading
            // throws.
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
            try { await LoadProductsAsync(model.ID); }
            catch (Exception ex) { Crashes.TrackError(ex); }
            UserDialogs.Instance.HideLoading();


        }
        async void ExecuteSearchCommand(string query)
        {
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
            try
            {
                // ID "-1" searches across all distributors, so afterwards the first entry, which
                // holds the all-drugs count, is the one highlighted.
                await LoadProductsAsync("-1", query);
                UnselectGroupItems();
                DistributorLst[0].selected = true;
                DistributorLst[0].textColor = "#FFFFFF";
                DistributorLst[0].backgroundColor = "#F4C03E";
            }
            catch (Exception ex) { Crashes.TrackError(ex); }
            UserDialogs.Instance.HideLoading();

        }

        void ExecuteTextSearchCommand(string query)
        {

            // Only a null, empty or whitespace query triggers a reload. Clearing the search box
            // therefore restores the full list, while other typing waits for SearchCmd.
            if (string.IsNullOrWhiteSpace(query))
            {
                ExecuteSearchCommand(query);
            }
        }

        async Task NavigateToDrugPage(DrugsModel parameter)
        {
            var param= new NavigationParameters
            {
                { "model", parameter }
               
            };
           await this.NavigationService.NavigateAsync("DrugView",param);
          
           
        }
        public async Task LoadDataAsync()
        {

            DistributorLst = await service.GetAllDistributor();

        }
        public async Task LoadProductsAsync(string ID, string search = "")
        {
            // When ID is "-1", the first distributor's CountsOfDrugs gets the number of drugs
            // returned; for example, 25 drugs gives a count of 25. This needs DistributorLst
            // already loaded and non-empty.
            ObservableCollection<DrugsModel> _AllDrugs = await service.GetAllDrugs(ID, search);
            if (ID == "-1")
            {
                DistributorLst[0].CountsOfDrugs = _AllDrugs.Count;
            }
            DrugsLst = _AllDrugs;
        }

        /// <summary>
        /// Gives every distributor the unselected look of black text on a light background, so only
        /// the item restyled afterwards stays highlighted.
        /// </summary>
        void UnselectGroupItems()
        {
            DistributorLst.ForEach(item =>
            {
                item.selected = false;
                item.textColor = "#000000";
                item.backgroundColor = "#EAEDF6";
            });
        }

    }
}
