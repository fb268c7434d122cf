/*
 * Code-behind for a Xamarin.Forms page whose content is defined entirely in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bridge.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Distributors : ContentPage
    {
        public Distributors()
        {
            // Builds the controls declared in XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
