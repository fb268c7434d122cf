/*
 * A tabbed page whose constructor only builds the tabs declared in its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bridge.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainTabPharmacist : TabbedPage
    {
        public MainTabPharmacist()
        {
            InitializeComponent();
        }
    }
}
