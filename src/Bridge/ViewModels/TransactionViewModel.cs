/*
 * Lets the user pick a date range, by default the last month up to today. It loads that range's
 * transactions for the signed-in account type, then collapses the filter and shows the list with
 * its summed amount.
 */
using Acr.UserDialogs;
using Bridge.Helpers;
using Bridge.Models;
using Bridge.Services;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bridge.ViewModels
{
    public class TransactionViewModel : ViewModelBase
    {
        List<ReportCommon> _lstData = new List<ReportCommon>();
        bool _expanded = true;
        /// <summary>
        /// AddMonths clamps the day of the month, so a 31st becomes the last day of a shorter
        /// previous month.
        /// </summary>
        DateTime _fromDate = DateTime.Today.AddMonths(-1);
        DateTime _toDate = DateTime.Today;
        double _amountAll;
        DelegateCommand _SubmitCommand;
        DrugsService service = new DrugsService();

        public TransactionViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        public List<ReportCommon> LstData { get => _lstData; set => SetProperty(ref _lstData, value); }
        public bool Expanded { get => _expanded; set => SetProperty(ref _expanded, value); }
        public DateTime FromDate { get => _fromDate; set => SetProperty(ref _fromDate, value); }
        public DateTime ToDate { get => _toDate; set => SetProperty(ref _toDate, value); }
        public double AmountAll { get => _amountAll; set => SetProperty(ref _amountAll, value); }

        public DelegateCommand SubmitCommand => _SubmitCommand ?? (_SubmitCommand = new DelegateCommand(ExecuteSubmitCommand));

        /// <summary>
        /// Loads the signed-in account's transactions between the two dates; AmountAll is their total.
        /// </summary>
        async void ExecuteSubmitCommand()
        {
            UserDialogs.Instance.ShowLoading("Loading", MaskType.Black);
            // Both dates go as yyyy-MM-dd with invariant digits whatever the device culture, and
            // the time of day is dropped.
            string from = FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string to = ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Only the exact string "1" picks the promoter report. Any other value, including ""
            // when AccountType was never set, asks for the retail store's report.
            var data = Settings.AccountType == "1" ? await service.GetReportPromoter(from, to) : await service.GetReportPharmacist(from, to);
            // A null reply becomes an empty list, so AmountAll comes out as 0 instead of throwing.
            LstData = data ?? new List<ReportCommon>();
            AmountAll = LstData.Sum(r => r.Amount);
            Expanded = false;
            UserDialogs.Instance.HideLoading();
        }
    }
}
