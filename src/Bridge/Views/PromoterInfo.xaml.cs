/*
 * Backs a XAML page compiled at build time and adds no logic of its own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bridge.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PromoterInfo : ContentPage
    {
        public PromoterInfo()
        {
            // Must run before any named XAML element is used.
            InitializeComponent();
        }
    }
}
