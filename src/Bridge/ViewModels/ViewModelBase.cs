/*
 * Gives every view model Prism's change notification, the navigation service passed to its
 * constructor, a bindable IsBusy flag, and empty navigation hooks that subclasses may override.
 */
using Prism.Mvvm;
using Prism.Navigation;

namespace Bridge.ViewModels
{
    public class ViewModelBase : BindableBase, INavigationAware
    {
        bool _isBusy;

        protected INavigationService NavigationService { get; private set; }

        public ViewModelBase(INavigationService navigationService)
        {
            NavigationService = navigationService;
        }

        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
        }
    }
}
