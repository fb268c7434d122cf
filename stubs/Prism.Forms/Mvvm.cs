// Stand-in for Prism.Forms (not served): BindableBase, DelegateCommand, ViewModelLocator and
// navigation (see Navigation.cs), with the members this app calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Prism.Common;
using Prism.Navigation;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism.Mvvm")]

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>AutowireViewModel="True" on a view gives it its view model: the one registered
    /// for the view, else ViewModels.{View}ViewModel beside the view's Views namespace.</summary>
    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty = BindableProperty.CreateAttached(
            "AutowireViewModel", typeof(bool), typeof(ViewModelLocator), false, propertyChanged: (b, o, n) =>
            {
                if ((bool)n && b is Page page) Autowire(page);
            });

        public static bool GetAutowireViewModel(BindableObject bindable) => (bool)bindable.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject bindable, bool value) => bindable.SetValue(AutowireViewModelProperty, value);

        internal static Dictionary<Type, Type> ViewModels { get; } = new Dictionary<Type, Type>();

        internal static void Autowire(Page page)
        {
            var view = page.GetType();
            if (!ViewModels.TryGetValue(view, out var vmType))
                vmType = view.Assembly.GetType(view.FullName.Replace(".Views.", ".ViewModels.") + "ViewModel");
            if (vmType == null) return;
            // Only a constructor taking just an INavigationService, or one with no arguments, is
            // used; Prism's container fills any registered constructor argument.
            var ctor = vmType.GetConstructor(new[] { typeof(INavigationService) });
            page.BindingContext = ctor != null
                ? ctor.Invoke(new object[] { new PageNavigationService { Page = page } })
                : Activator.CreateInstance(vmType);
        }
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        readonly Action _execute;
        readonly Func<bool> _canExecute;

        /// <summary>
        /// A null canExecute means the command can always execute here, while Prism's two-argument
        /// constructor throws ArgumentNullException on a null argument.
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute() => _canExecute?.Invoke() ?? true;

        public void Execute() => _execute();

        bool ICommand.CanExecute(object parameter) => CanExecute();

        void ICommand.Execute(object parameter) => Execute();

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace Prism.Common
{
    public interface IPageAware
    {
        Page Page { get; set; }
    }
}
