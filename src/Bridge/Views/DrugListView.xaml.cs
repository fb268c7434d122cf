/*
 * Code-behind for a Xamarin.Forms page whose layout comes from XAML.
 */
namespace Bridge.Views
{
    public partial class DrugListView : global::Xamarin.Forms.ContentPage
    {
        public DrugListView()
        {
            // Builds the XAML-declared controls; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
