using Xamarin.Forms;

namespace Bridge.Views
{
	public partial class ResetPassword : ContentPage
	{
		public ResetPassword ()
		{
			// Loads the XAML; Prism attaches the view model during this call.
			InitializeComponent ();
		}
	}
}
