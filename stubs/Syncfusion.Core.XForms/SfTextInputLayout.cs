// Stand-in for Syncfusion.Core.XForms (not served, and paid): SfTextInputLayout, a container that
// decorates its input view with a hint, helper and error text; and the licence registration.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.TextInputLayout
{
    public enum ContainerType { Filled, Outlined, None }

    public class SfTextInputLayout : ContentView
    {
        public string Hint { get; set; }
        public string HelperText { get; set; }
        public string ErrorText { get; set; }
        public Color UnfocusedColor { get; set; }
        public ContainerType ContainerType { get; set; }
        public int CharMaxLength { get; set; }
        public bool ShowCharCount { get; set; }
        public bool EnablePasswordVisibilityToggle { get; set; }
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        // A licence stand-in: no key is valid here, every registration is refused.
        public static void RegisterLicense(string licenseKey) =>
            Console.Error.WriteLine("[licence] Syncfusion licence refused: this is a stand-in with no licence server");
    }
}
