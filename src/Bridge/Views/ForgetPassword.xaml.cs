/*
 * Xamarin.Forms page whose XAML layout is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bridge.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForgetPassword : ContentPage
    {
        public ForgetPassword ()
        {
            // Builds the XAML-defined content; named elements are null before this runs.
            InitializeComponent ();
        }
    }
}
