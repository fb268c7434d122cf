/*
 * Passes the navigation service to ViewModelBase and adds no state or commands of its own.
 */
using Prism.Navigation;

namespace Bridge.ViewModels
{
   public class NotConnectedViewModel: ViewModelBase
    {
       
        public NotConnectedViewModel(INavigationService navigationService) : base(navigationService)
        {
           
        }

    }
}
