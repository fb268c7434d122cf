/*
 * Code-behind for a Xamarin.Forms page whose layout is declared in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bridge.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Transaction : ContentPage
    {
        public Transaction()
        {
            // Builds the XAML-declared controls, which cannot be used before this call.
            InitializeComponent();
		}
	}
}
