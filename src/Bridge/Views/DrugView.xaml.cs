/*
 * Code-behind for a drug-details page whose binding context must be a DrugViewViewModel. When the
 * page appears, it calls the view model's PopToRootIfActive and then sets isActive. Most tap
 * handlers show an alert that uses the tapped element's Detail as the message and its Text as the
 * title. The dosage-form handler builds its message from the view model's ModelDrug instead, and
 * the URL handler opens a browser.
 */
using System;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter.Analytics;

namespace Bridge.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DrugView
    {

        public DrugView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The cast throws if BindingContext is not a DrugViewViewModel. Because isActive is set
        /// only after PopToRootIfActive returns, that call sees the flag's earlier value, which is
        /// false on a first appearance unless something else set it.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((ViewModels.DrugViewViewModel)BindingContext).PopToRootIfActive();
            ((ViewModels.DrugViewViewModel)BindingContext).isActive = true;
        }

        void ActiveIngredient_Tapped(object sender, EventArgs e)
        {
            Acr.UserDialogs.UserDialogs.Instance.Alert(ActiveIngredient.Detail, ActiveIngredient.Text, null);
        }

        void SpecialInstructions_Tapped(object sender, EventArgs e)
        {
            Acr.UserDialogs.UserDialogs.Instance.Alert(SpecialInstructions.Detail, SpecialInstructions.Text, null);
        }

        void DosageForm_Tapped(object sender, EventArgs e)
        {
            var drug = ((ViewModels.DrugViewViewModel)BindingContext).ModelDrug;
            // Joins eight ModelDrug fields with seven newlines, one per line. A null field adds
            // nothing, so its line is left empty.
            string strMessage = drug.Indication + "\n" +
                  drug.DosageRegimen + "\n" +
                  drug.PregnancyCategory + "\n" +
                  drug.Lactation + "\n" +
                  drug.MajorDrugDrugInteraction + "\n" +
                  drug.MajorAdverseEffect + "\n" +
                  drug.Strength + "\n" +
                  drug.DosageForm;
            Acr.UserDialogs.UserDialogs.Instance.Alert(strMessage, DosageForm.Text, null);
        }
        void NameDrug_Tapped(object sender, EventArgs e)
        {

            Acr.UserDialogs.UserDialogs.Instance.Alert(NameDrug.Detail, NameDrug.Text, null);
        }

        void PriceDrug_Tapped(object sender, EventArgs e)
        {
            Acr.UserDialogs.UserDialogs.Instance.Alert(PriceDrug.Detail, PriceDrug.Text, null);
        }

        void DistributorID_Tapped(object sender, EventArgs e)
        {
            Acr.UserDialogs.UserDialogs.Instance.Alert(DistributorID.Detail, DistributorID.Text, null);
        }

        void StatusDrug_Tapped(object sender, EventArgs e)
        {
            Acr.UserDialogs.UserDialogs.Instance.Alert(StatusDrug.Detail, StatusDrug.Text, null);
        }

        void PriceBeforeDiscount_Tapped(object sender, EventArgs e)
        {
            Acr.UserDialogs.UserDialogs.Instance.Alert(PriceBeforeDiscount.Detail, PriceBeforeDiscount.Text, null);
        }

        void URL_Tapped(object sender, EventArgs e)
        {
            Uri uri;
            // A relative or malformed Detail, such as "example.com" without a scheme, fails
            // TryCreate, and the tap does nothing.
            if (!Uri.TryCreate(URL.Detail, UriKind.Absolute, out uri))
                return;
            Xamarin.Essentials.Browser.OpenAsync(uri, Xamarin.Essentials.BrowserLaunchMode.SystemPreferred);
        }
    }
}
