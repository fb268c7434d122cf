// Stand-in for Xamarin.Forms.PancakeView (not served): a content view with rounded corners and a
// shadow; off the device only its content and properties matter.
namespace Xamarin.Forms.PancakeView
{
    public class PancakeView : ContentView
    {
        public CornerRadius CornerRadius { get; set; }
        public bool HasShadow { get; set; }
    }
}
