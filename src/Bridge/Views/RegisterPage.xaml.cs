/*
 * Code-behind for a registration page that writes registration choices into its
 * RegisterPageViewModel binding context. The constructor sets defaults, and each radio-button
 * handler overwrites either Type or the PaymentMethod/PayChar pair. A handler acts only when its
 * button becomes checked, so uncheck events leave the values alone.
 */
using Bridge.ViewModels;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TextInputLayout;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bridge.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterPage : ContentPage
    {
        public RegisterPage()
        {
            // Must run before the casts below, which expect BindingContext to already be a
            // RegisterPageViewModel; otherwise the cast throws.
            InitializeComponent();
           
            ((RegisterPageViewModel)BindingContext).Type = 1;
            ((RegisterPageViewModel)BindingContext).Promoters.PaymentMethod = "ZainCash";
            ((RegisterPageViewModel)BindingContext).Promoters.PayChar = "10";
        }

        
        /// <summary>
        /// Type 1 repeats the constructor default, so this button matches the initial state.
        /// </summary>
        void SfRadioButton_StateChanged(object sender, Syncfusion.XForms.Buttons.StateChangedEventArgs e)
        {
            if (e.IsChecked == true)
            {
                ((RegisterPageViewModel)BindingContext).Type = 1;
            }
        }

        void SfRadioButton_StateChanged_1(object sender, Syncfusion.XForms.Buttons.StateChangedEventArgs e)
        {
            if (e.IsChecked == true)
            {
                ((RegisterPageViewModel)BindingContext).Type = 2;
            }
        }

        /// <summary>
        /// PaymentMethod and PayChar are always set together so they stay paired, here "IBAN" with
        /// "34".
        /// </summary>
        void SfRadioButton_StateChanged_2(object sender, Syncfusion.XForms.Buttons.StateChangedEventArgs e)
        {
            if (e.IsChecked == true)
            {
                ((RegisterPageViewModel)BindingContext).Promoters.PaymentMethod = "IBAN";
                ((RegisterPageViewModel)BindingContext).Promoters.PayChar = "34";
            }
        }

        /// <summary>
        /// Restores the constructor's defaults of "ZainCash" with "10".
        /// </summary>
        void SfRadioButton_StateChanged_3(object sender, Syncfusion.XForms.Buttons.StateChangedEventArgs e)
        {
            if (e.IsChecked == true)
            {
                ((RegisterPageViewModel)BindingContext).Promoters.PaymentMethod = "ZainCash";
                ((RegisterPageViewModel)BindingContext).Promoters.PayChar = "10";
            }
        }
    }
}
