/*
 * Lists the drugs of one distributor, which arrives as "model" when the page is navigated to, and
 * narrows them by the search box text. The distributor's ID is kept in DistributorID, so later
 * searches and resets query DrugsService for the same distributor. Selecting a drug opens DrugView
 * with it passed as "model".
 */
using Bridge.Models;
using Bridge.Services;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Bridge.ViewModels
{
    public class DrugListViewViewModel : ViewModelBase
    {
        ObservableCollection<DrugsModel> _drugLst;
        DrugsService service = new DrugsService();
        string _searchBox;
        DrugsModel _SelectedItem;
        DelegateCommand _searchCmd;
        DelegateCommand _ItemSelectedCommand;
        DelegateCommand _TextChangeInSearchCommand;
        public ObservableCollection<DrugsModel> DrugsLst { get => _drugLst; set => SetProperty(ref _drugLst, value); }
        public string SearchBox { get => _searchBox; set => SetProperty(ref _searchBox, value); }
        public DrugsModel SelectedItem { get => _SelectedItem; set => SetProperty(ref _SelectedItem, value); }

        /// <summary>
        /// Set only from the navigation parameter; until then it is null and is passed to the
        /// service as it is.
        /// </summary>
        public string DistributorID { get; set; }
        public DrugListViewViewModel(INavigationService navigationService) : base(navigationService)
        {
            
        }

        public async Task LoadDataAsync(string ID)
        {

            DrugsLst = await service.GetAllDrugs(ID);

        }

        

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters.ContainsKey("model"))
            {
                DistributorModel data = parameters["model"] as DistributorModel;
                DistributorID = data.ID;
                await LoadDataAsync(data.ID);
            }
        }

        public DelegateCommand SearchCmd => _searchCmd ?? (_searchCmd = new DelegateCommand(ExecuteSearchCmd));
        async void ExecuteSearchCmd()
        {
            // Filters within the current distributor, using SearchBox as the search text.
            DrugsLst = await service.GetAllDrugs(DistributorID, SearchBox);

        }

        public DelegateCommand ItemSelectedCommand => _ItemSelectedCommand ?? (_ItemSelectedCommand = new DelegateCommand(ExecuteItemSelectedCommand));

        private void ExecuteItemSelectedCommand()
        {
            // A null SelectedItem makes the command do nothing.
            if (SelectedItem != null)
            {
                var param = new NavigationParameters
                {
                    { "model", SelectedItem }

                };
                NavigationService.NavigateAsync("DrugView", param);
            }

        }
        public DelegateCommand TextChangeInSearchCommand => _TextChangeInSearchCommand ?? (_TextChangeInSearchCommand = new DelegateCommand(ExecuteTextChangeInSearchCommand));

        private async void ExecuteTextChangeInSearchCommand()
        {
            // Fires only when the box is empty or whitespace, reloading the distributor's full
            // list after the user clears the search.
            if (string.IsNullOrWhiteSpace(SearchBox))
            {
                DrugsLst = await service.GetAllDrugs(DistributorID, SearchBox);
            }
        }
    }
}
