/*
 * A content page whose constructor only loads its XAML content.
 */
using Xamarin.Forms;

namespace Bridge.Views
{
    public partial class NotConnected : ContentPage
    {
        public NotConnected()
        {
            InitializeComponent();
        }
    }
}
