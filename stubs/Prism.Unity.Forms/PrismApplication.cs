// Stand-in for Prism.Unity.Forms (not served): the application base class that App.xaml names.
// The registrations and navigation it runs on are in the Prism.Forms stand-in.
using Prism.Ioc;

namespace Prism.Unity
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication(IPlatformInitializer initializer = null) : base(initializer) { }
    }
}
