/*
 * Code-behind for a Xamarin.Forms page whose layout comes from XAML.
 */
using Xamarin.Forms;

namespace Bridge.Views
{
    public partial class Login : ContentPage
    {
        public Login()
        {
            // Builds the XAML-defined controls.
            InitializeComponent();
        }
    }
}
