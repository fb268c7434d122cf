/*
 * Code-behind for a XAML page that only loads its markup.
 */
namespace Bridge.Views
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public partial class PharmacistInfo: Xamarin.Forms.ContentPage {
        public PharmacistInfo() {
            // Builds the page's XAML-declared controls; run before touching them.
            this.InitializeComponent();
        }
    }
}
