// Stand-in for Refractored.XamForms.PullToRefresh (not served): hands on to Xamarin.Forms'
// RefreshView, under the property names this package uses.
using System.Windows.Input;
using Xamarin.Forms;

namespace Refractored.XamForms.PullToRefresh
{
    public class PullToRefreshLayout : RefreshView
    {
        public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(PullToRefreshLayout),
            propertyChanged: (b, o, n) => ((RefreshView)b).Command = (ICommand)n);

        public ICommand RefreshCommand
        {
            get => (ICommand)GetValue(RefreshCommandProperty);
            set => SetValue(RefreshCommandProperty, value);
        }

        public bool IsPullToRefreshEnabled
        {
            get => IsEnabled;
            set => IsEnabled = value;
        }
    }
}
