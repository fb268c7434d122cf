using Xamarin.Forms;

namespace Bridge.Custom
{
    /// <summary>
    /// A Button that the platform renderer draws translucent.
    /// </summary>
    public class GlassButton : Button
    {
    }
}
