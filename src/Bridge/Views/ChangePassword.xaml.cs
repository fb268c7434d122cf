using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bridge.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePassword : ContentPage
    {
        public ChangePassword()
        {
            // Loads the XAML; Prism's ViewModelLocator supplies the CurrentPassword, NewPassword,
            // ConfirmPassword and ChangePassCmd bindings.
            InitializeComponent();
        }
    }
}
