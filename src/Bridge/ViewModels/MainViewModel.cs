/*
 * Runs two QR scan flows that both end on DrugView. A drug scan looks the code up with
 * GetInfoByCode and passes "ph" as "1". A promoter scan reads the code with ReadCodePromoters and
 * passes "ph" as "2", along with the scanned text as "code". DrugView keeps that text as
 * PromoterCode for its own scan. Both flows swallow exceptions without any message.
 */
using Acr.UserDialogs;
using Bridge.Models;
using Bridge.Services;
using Prism.Commands;
using Prism.Navigation;
using ZXing.Mobile;
using System;
using System.Collections.Generic;
using ZXing;
using ZXing.QrCode;

namespace Bridge.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        DelegateCommand _cmdScan;
        DelegateCommand _cmdScanProm;

        CodeService service = new CodeService();
        public MainViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        public DelegateCommand cmdScan => _cmdScan ?? (_cmdScan = new DelegateCommand(ExecutecmdScan));

        private async void ExecutecmdScan()
        {
            try
            {
                // Limiting the formats to QR_CODE stops other barcode types from being decoded.
                var options = new MobileBarcodeScanningOptions { PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE } };
                var scanner = new MobileBarcodeScanner
                {
                    UseCustomOverlay = false
                };
                var result = await scanner.Scan(options);
                string MyDrugCode = result.Text;
                DrugsModel DrugData = await service.GetInfoByCode(MyDrugCode);
                // A non-null ID marks a recognised drug; otherwise only an alert is shown and
                // nothing navigates.
                if (DrugData.ID!=null)
                {
                    

                    var param = new NavigationParameters
                    {
                        { "model", DrugData },
                        { "ph","1"}

                    };
                    // A "ph" of "1" makes DrugView show the purchase alert when it opens.
                    await NavigationService.NavigateAsync("DrugView", param);
                }
                else
                {
                    UserDialogs.Instance.Alert("The QR is not valid.");
                }

            }
            catch { }

        }

        public DelegateCommand cmdScanProm => _cmdScanProm ?? (_cmdScanProm = new DelegateCommand(ExecutecmdScanProm));

        private async void ExecutecmdScanProm()
        {
            try
            {
                var options = new MobileBarcodeScanningOptions { PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE } };
                var scanner = new MobileBarcodeScanner
                {
                    UseCustomOverlay = false
                };
                var result = await scanner.Scan(options);
                string MyCode = result.Text;
                DrugsModel DrugData = await service.ReadCodePromoters(MyCode);


                // Same rule as the drug scan: a null ID means the code was not recognised.
                if (DrugData.ID != null)
                {

                   
                    var param = new NavigationParameters
                    {
                        { "model", DrugData },
                        {"ph","2"},
                        {"code", MyCode }

                    };
                    await NavigationService.NavigateAsync("DrugView", param);
                  
                }
                else
                {
                    UserDialogs.Instance.Alert("Invalid code.");
                }
            }
            catch { }

        }
    }
}
