/*
 * Displays one drug and, depending on how it was reached, offers either sharing a promoter link or
 * scanning a drug QR against a promoter code. OnNavigatedTo takes the drug from "model", then
 * checks "ph". A value of "1" shows a purchase alert, and "2" stores the passed "code" as
 * PromoterCode and shows the scan control. With no "ph", a promoter account gets the share
 * control. Sharing asks CodeService for a code for this drug and shares a link built from it,
 * while scanning sends PromoterCode with the scanned text to CodeService.
 */
using Acr.UserDialogs;
using Bridge.Helpers;
using Bridge.Models;
using Bridge.Services;
using Microsoft.AppCenter.Crashes;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Collections.Generic;

using Xamarin.Essentials;

using ZXing.Mobile;

namespace Bridge.ViewModels
{
    public class DrugViewViewModel : ViewModelBase
    {
        DrugsModel _model;
        bool _shareVisible;
        bool _scanVisible;
        string _PromoterCode;
        bool active;
        DelegateCommand _ShareCode;
        DelegateCommand _scanQR;
        public DrugsModel ModelDrug
        {
            get => _model; set => SetProperty(ref _model, value);

        }

        public bool ShareVisible { get => _shareVisible; set => SetProperty(ref _shareVisible, value); }
        public bool ScanVisible { get => _scanVisible; set => SetProperty(ref _scanVisible, value); }

        public string PromoterCode { get => _PromoterCode; set => SetProperty(ref _PromoterCode, value); }
        public bool isActive { get => active; set => SetProperty(ref active, value); }
        CodeService service = new CodeService();
        /// <summary>
        /// Everything starts hidden with isActive false, so a page opened without parameters shows
        /// only the drug.
        /// </summary>
        public DrugViewViewModel(INavigationService navigationService) : base(navigationService)
        {
            ScanVisible = false;
            ShareVisible = false;
            isActive = false;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters.ContainsKey("model"))
            {

                DrugsModel data = parameters["model"] as DrugsModel;
                ModelDrug = data;
            }
            // MainViewModel sends "1" after a drug scan and "2" with "code" after a promoter scan.
            // Any other value changes nothing.
            if (parameters.ContainsKey("ph"))
            {
                string ph = parameters["ph"].ToString();
                if (ph == "1")
                {
                    UserDialogs.Instance.Alert("your purchase was successful.");
                }
                if (ph == "2")
                {
                    string data = parameters["code"].ToString();
                    PromoterCode = data;

                    ScanVisible = true;
                }
            }
            else
            {
                // Reached only when "ph" is absent. The account type comes from ApplicationData,
                // which LoginViewModel.GetAccountInfo fills at login.
                if (ApplicationData.Instance.AccountTyp == AccountType.Promoters)
                {
                    ShareVisible = true;
                }

            }
        }

        public DelegateCommand ShareCode => _ShareCode ?? (_ShareCode = new DelegateCommand(ExecuteShareCode));

        async void ExecuteShareCode()
        {
            try
            {
                string generatedCode = await service.GenerateCodeForPromoters(ModelDrug.ID);

                // The shared link is the base URL, a slash and the generated code; for a code "X1"
                // it is BASE_URL + "/X1".
                await Share.RequestAsync(new ShareTextRequest
                {
                    Uri = Globals.BASE_URL + "/" + generatedCode,
                });
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

        }

        public DelegateCommand ScanQR => _scanQR ?? (_scanQR = new DelegateCommand(ExecuteScanQR));

        private async void ExecuteScanQR()
        {
            try
            {
                var options = new MobileBarcodeScanningOptions { PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE } };
                var scanner = new MobileBarcodeScanner
                {
                    UseCustomOverlay = false
                };
                var result = await scanner.Scan(options);
               
                string MyDrugCode = result.Text;
               
                // True means the service accepted the scanned drug code with this promoter code,
                // and false is reported as an already used QR. Any exception ends the command with
                // no alert.
                var response = await service.SendCodePromoters(PromoterCode, MyDrugCode);
                if (response)
                {
                    
                    UserDialogs.Instance.Alert("Your purchase was successful.");
                }
                else
                {
                    UserDialogs.Instance.Alert("The QR is already used.");
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Pops to the root page only when isActive is true, and otherwise does nothing.
        /// </summary>
        public void PopToRootIfActive()
        {
            if (isActive)
            {
                NavigationService.PopToRoot();
            }
        }
    }
}
